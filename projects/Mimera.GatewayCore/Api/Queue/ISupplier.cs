namespace Mimera.GatewayCore.Api.Queue
{
    /// <summary>
    /// Specifies a common interface for <see cref=" SupplierQueue"/> instances.
    /// </summary>
    public interface ISupplier : IPerformance
    {
        /// <summary>
        /// Gets a value indicating whether a performance run is enabled. ISupplier inherits
        /// IPerformance, so any holder of an ISupplier reference can set or reset the timestamp
        /// counters, unlike the read-only members below. Capacity, WarningLevel and ErrorLevel are
        /// strings here. IQueue.CreateQueue takes them as ints and IMonitor exposes the levels as
        /// ints, so callers comparing against Count() must parse these values and handle text that
        /// is not a number.
        /// </summary>
        bool IsPerformanceRunEnabled { get; }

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
        /// Gets a value indicating whether the queue is closed.
        /// </summary>
        bool IsClosed { get; }

        /// <summary>
        /// Removes all messages from the queue.
        /// </summary>
        void Clear();

        /// <summary>
        /// Checks to see if the queue is empty
        /// </summary>
        /// <returns>
        /// True if the queue has no items
        /// </returns>
        bool IsEmptyQueue();

        /// <summary>
        /// Gets a count of the number of items on the queue.
        /// </summary>
        /// <returns>
        /// Returns a count of the number of items on the queue.
        /// </returns>
        int Count();

        /// <summary>
        /// Gets a value indicating whether monitoring is enabled for the queue.
        /// </summary>
        bool Monitoring { get; }

        /// <summary>
        /// Gets the indicator describing any specific routing applied to the supplier messages.
        /// </summary>
        RoutingType Routing { get; }

        /// <summary>
        /// Gets the item at the top of the queue.
        /// </summary>
        /// <returns>
        /// Returns an instance of an object representing the dequeued item.
        /// </returns>
        object PeekFromQueue();

        /// <summary>
        /// Gets the first item in the queue.
        /// </summary>
        /// <returns>
        /// Returns an instance of an object representing the dequeued item.
        /// </returns>
        object GetFromQueue();

        /// <summary>
        /// Gets the first item in the queue.
        /// </summary>
        /// <param name="timeout">
        /// Timeout value in milliseconds.
        /// </param>
        /// <returns>
        /// Returns an instance of an object representing the dequeued item.
        /// </returns>
        object GetFromQueue(int timeout);
    }
}
