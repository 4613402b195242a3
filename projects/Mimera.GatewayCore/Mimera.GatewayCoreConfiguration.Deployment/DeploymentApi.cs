/*
 * Settable record for a deployment API: name, distribution, descriptor library and lists of
 * factories and queues; it holds no logic.
 */
using System.Collections.Generic;
using Mimera.GatewayCore.Api.Configuration;

namespace Mimera.GatewayCoreConfiguration.Deployment
{
    public class DeploymentApi : IDeploymentApi
    {
        public string Name { get; set; }
        public string Distribution { get; set; }
        public IDeploymentLibrary ApiDescriptor { get; set; }
        public IList<IDeploymentFactory> Factories { get; set; }
        public IList<IDeploymentQueue> Queues { get; set; }
    }
}
