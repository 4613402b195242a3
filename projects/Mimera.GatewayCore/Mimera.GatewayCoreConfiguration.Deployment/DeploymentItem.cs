/*
 * Settable record for one deployment item: identity, gateway item kind, contract, flags and state,
 * plus links to its source library and to its published and dependency APIs; it has no logic, so
 * nothing here keeps these fields consistent.
 */
using Mimera.GatewayCore.Api.Configuration;

namespace Mimera.GatewayCoreConfiguration.Deployment
{
    public class DeploymentItem : IDeploymentItem
    {
        public string Name { get; set; }
        public bool IsTerminating { get; set; }
        public DeployItemState State { get; set; }
        public string GUID { get; set; }
        public GatewayItem Item { get; set; }
        public string Contract { get; set; }
        public bool ConnectRequired { get; set; }
        public bool Imported { get; set; }

        public IDeploymentLibrary SourceDescriptor { get; set; }
        public IDeploymentApi PublishedApi { get; set; }
        public IDeploymentApi DependencyApi { get; set; }
    }
}
