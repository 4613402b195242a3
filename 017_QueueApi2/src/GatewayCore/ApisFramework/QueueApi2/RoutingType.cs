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
        FullRouting
    }
}
