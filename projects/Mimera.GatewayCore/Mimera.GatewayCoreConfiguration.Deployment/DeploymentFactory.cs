/*
 * Settable record pairing a deployment factory's name with its GUID string.
 */
using Mimera.GatewayCore.Api.Configuration;

namespace Mimera.GatewayCoreConfiguration.Deployment
{
    public class DeploymentFactory : IDeploymentFactory
    {
        public string Name { get; set; }
        public string GUID { get; set; }
    }
}
