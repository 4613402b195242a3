namespace Mimera.GatewayCore.Api.Queue
{
    using System;

    /// <summary>
    /// Provides data for QueueApi2.HookedQueueMessage event.
    /// </summary>
    public class HookedQueueMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HookedQueueMessageEventArgs"/> class.
        /// </summary>
        /// <param name="queueIdentifier">
        /// The unique queue identifier.
        /// </param>
        /// <param name="message">
        /// The message put into or removed from the queue.
        /// </param>
        public HookedQueueMessageEventArgs(string queueIdentifier, object message)
        {
            // Stored exactly as given; neither argument is checked for null.
            this.QueueIdentifier = queueIdentifier;
            // Local wall-clock time, taken once when the event data is built rather than when a
            // handler reads it. Local time can jump at daylight-saving changes, so ordering events
            // by this value may not match arrival order.
            this.Timestamp = DateTime.Now;
            this.Message = message;
        }

        /// <summary>
        /// Gets the unique queue identifier.
        /// </summary>
        public string QueueIdentifier { get; private set; }

        /// <summary>
        /// Gets the timestamp for message activity on the queue.
        /// </summary>
        public DateTime Timestamp { get; private set; }

        /// <summary>
        /// Gets the message put into or removed from the queue.
        /// </summary>
        public object Message { get; private set; }
    }
}
