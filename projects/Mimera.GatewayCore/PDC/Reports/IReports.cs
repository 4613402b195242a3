namespace Mimera.GatewayCore.PDC.Reports
{
    /// <summary>
    /// Marker of the gateway's report service (state and notification reports).
    /// </summary>
    public interface IReports
    {
    }
}
