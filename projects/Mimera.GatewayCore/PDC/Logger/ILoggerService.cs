namespace Mimera.GatewayCore.PDC.Logger
{
    /// <summary>
    /// The gateway's logger service: the logger API of the plug-ins, served from the gateway logger.
    /// </summary>
    public interface ILoggerService : Api.Logger.ILoggerProvider, IService
    {
    }
}
