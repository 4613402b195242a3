namespace Mimera.GatewayCore.Api.Adapter
{
    /// <summary>
    /// An adapter that brings data into the gateway; exported by its library and loaded by the gateway (MEF).
    /// </summary>
    public interface IDataSourceAdapter : IAdapter
    {
    }

    /// <summary>
    /// An adapter that serves the gateway's data to clients; exported by its library and loaded by the gateway (MEF).
    /// </summary>
    public interface IClientAdapter : IAdapter
    {
    }

    /// <summary>
    /// An adapter that administers the gateway; exported by its library and loaded by the gateway (MEF).
    /// </summary>
    public interface IAdminAdapter : IAdapter
    {
    }
}
