namespace Mimera.GatewayCore.Api.Component
{
    /// <summary>
    /// A component that the gateway loads from its deployment (MEF) and manages.
    /// </summary>
    public interface IManagedComponent : IComponentBase
    {
    }
}
