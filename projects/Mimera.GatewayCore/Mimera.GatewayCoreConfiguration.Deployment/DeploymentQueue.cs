/*
 * Settable record for a deployment queue: owner, name, identifiers, type, channel, routed message
 * names, subscriptions keyed by string, and monitoring and routing flags.
 */
using System.Collections.Generic;
using Mimera.GatewayCore.Api.Configuration;

namespace Mimera.GatewayCoreConfiguration.Deployment
{
    public class DeploymentQueue : IDeploymentQueue
    {
        public string Owner { get; set; }
        public string Name { get; set; }
        public string GUID { get; set; }
        public string GUID2 { get; set; }
        public string Type { get; set; }
        public string Channel { get; set; }

        public IList<string> RoutedMessages { get; set; }
        public IDictionary<string, IList<string>> Subscriptions { get; set; }
        public bool Monitoring { get; set; }
        public bool Routing { get; set; }
        /// <summary>
        /// Capacity and both levels stay unparsed strings, like the RouteSink attributes of the
        /// same names.
        /// </summary>
        public string Capacity { get; set; }
        public string WarningLevel { get; set; }
        public string ErrorLevel { get; set; }
    }
}
