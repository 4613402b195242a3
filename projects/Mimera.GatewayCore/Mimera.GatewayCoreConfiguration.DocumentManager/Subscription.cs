/*
 * Holds one routing subscription: route and sink identifiers, the sink's channel and the list of
 * source identities it takes.
 */
using System.Collections.Generic;

namespace Mimera.GatewayCoreConfiguration.DocumentManager
{
    public class Subscription : ISubscription
    {
        public string RouteIdentifier { get; set; }
        public string SinkIdentifier { get; set; }
        public string SinkChannel { get; set; }
        public IList<string> SourceIdentities { get; set; }

        public Subscription(string routeIdentifier, string sinkIdentifier)
        {
            RouteIdentifier = routeIdentifier;
            SinkIdentifier = sinkIdentifier;
            // Both constructors start with the channel set to "Any".
            SinkChannel = "Any";
            SourceIdentities = new List<string>();
        }

        public Subscription(string routeIdentifier, string sinkIdentifier, IList<string> sourceIdentities)
        {
            RouteIdentifier = routeIdentifier;
            SinkIdentifier = sinkIdentifier;
            SinkChannel = "Any";
            // A null list becomes an empty one, so SourceIdentities is not null right after
            // construction; a given list is stored by reference, so later changes to it show here.
            SourceIdentities = sourceIdentities ?? new List<string>();
        }
    }
}
