/*
 * Settable record describing a library to deploy: name, location, pattern and required version,
 * all kept as strings.
 */
using Mimera.GatewayCore.Api.Configuration;

namespace Mimera.GatewayCoreConfiguration.Deployment
{
    public class DeploymentLibrary : IDeploymentLibrary
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public string Pattern { get; set; }
        public string RequiredVersion { get; set; }
    }
}
