namespace Mimera.GatewayCore.Api.Queue
{
    /// <summary>
    /// Enumerated type containing supplier message routing options.
    /// </summary>
    public enum RoutingType
    {
        /// <summary>
        /// No message routing for either the supplier or deposit channels.
        /// </summary>
        NoRouting,

        /// <summary>
        /// The message routing only applies to supplier messages.
        /// </summary>
        SupplierRoutingOnly,

        /// <summary>
        /// The message routing only applies to deposit messages.
        /// </summary>
        DepositRoutingOnly,

        /// <summary>
        /// Full message routing.
        /// </summary>
        FullRouting,

        /// <summary>QueueService: a queue without routing.</summary>
        Disabled = NoRouting,

        /// <summary>RouterTicket: the identifier is not routed on the channel.</summary>
        NotSupportedRoute = NoRouting,

        /// <summary>QueueService: the owner's supplier queue is routed.</summary>
        Enabled = SupplierRoutingOnly,

        /// <summary>RouterService: routed towards the consuming owner only.</summary>
        Downlink = SupplierRoutingOnly,

        /// <summary>RouterTicket: the ticket's owner receives on the channel itself.</summary>
        LoopbackRoute = SupplierRoutingOnly,

        /// <summary>QueueService: only a depositing client is routed.</summary>
        ReceivingClient = DepositRoutingOnly,

        /// <summary>RouterTicket: the ticket forwards to the channel's deposit queues.</summary>
        ForwardRoute = DepositRoutingOnly,

        /// <summary>QueueService: supplier and depositing client are routed.</summary>
        BothSides = FullRouting,

        /// <summary>RouterService: routed both ways.</summary>
        UplinkAndDownlink = FullRouting,

        /// <summary>RouterTicket: loopback and forward.</summary>
        BothRoutes = FullRouting
    }
}
