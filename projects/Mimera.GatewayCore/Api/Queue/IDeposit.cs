namespace Mimera.GatewayCore.Api.Queue
{
    /// <summary>
    /// Specifies a common interface for <see cref=" DepositQueue"/> instances.
    /// </summary>
    public interface IDeposit
    {
        /******************** Public Properties ********************/

        /// <summary>
        /// Gets the owner of the queue.
        /// </summary>
        string Owner { get; }

        /// <summary>
        /// Gets the name of the queue.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the unique queue identifier.
        /// </summary>
        string GUID { get; }

        /// <summary>
        /// Gets the type of the queue.
        /// </summary>
        QueueType Type { get; }

        /// <summary>
        /// Gets the communications channel interface type.
        /// </summary>
        string Channel { get; }

        /// <summary>
        /// Gets the maximum number of items that can be in the queue.
        /// </summary>
        string Capacity { get; }

        /// <summary>
        /// Gets the number of peeks made before an item is removed from the queue.
        /// </summary>
        int PeekCount { get; }

        /// <summary>
        /// Gets the item count that triggers a warning.
        /// </summary>
        string WarningLevel { get; }

        /// <summary>
        /// Gets the item count that triggers an error.
        /// </summary>
        string ErrorLevel { get; }

        /// <summary>
        /// Gets the indicator describing any specific routing applied to the supplier messages.
        /// </summary>
        RoutingType Routing { get; }

        /******************** Public Methods ********************/

        /// <summary>
        /// Puts a new message onto the queue.
        /// </summary>
        /// <param name="data">
        /// The message to be put onto the queue.
        /// </param>
        void PutToQueue(object data);
    }
}
