/*
 * Exposes the entire application configuration as one string.
 */
namespace Mimera.GatewayCore.PDC.Configuration
{
    public interface IConfigurationHandler
    {
        #region Operations (PDC)

        string EntireAppConfiguration { get; }

        #endregion
    }
}
