namespace Mimera.GatewayCore.Api.Queue
{
    /// <summary>
    /// Enumerated type containing queue type identifiers.
    /// </summary>
    public enum QueueType
    {
        /// <summary>
        /// The queue is of an unknown type.
        /// </summary>
        Unknown,

        /// <summary>
        /// The queue is a deposit queue.
        /// </summary>
        Deposit,

        /// <summary>
        /// The queue is a supplier queue.
        /// </summary>
        Supplier
    }
}
