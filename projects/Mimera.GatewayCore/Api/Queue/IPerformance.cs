namespace Mimera.GatewayCore.Api.Queue
{
    /// <summary>
    /// Specifies a common interface for <see cref="Performance"/> instances.
    /// </summary>
    public interface IPerformance
    {
        /******************** Public Properties ********************/

        /// <summary>
        /// Gets or sets the value of the Performance Timestamp Identity Counter.
        /// </summary>
        int? TimestampIdentity { get; set; }

        /// <summary>
        /// Gets or sets the first indexed timestamp time.
        /// </summary>
        long? TimestampStart { get; set; }

        /// <summary>
        /// Gets or sets the last indexed timestamp time.
        /// </summary>
        long? TimestampLast { get; set; }

        /// <summary>
        /// Gets or sets the count of the number of indexed timestamp registrations.
        /// </summary>
        long TimestampCount { get; set; }

        /// <summary>
        /// Gets or sets the modulus value for controlling the number of current timestamps.
        /// </summary>
        long TimestampModulus { get; set; }

        /// <summary>
        /// Gets or sets the value of the message logged most recently.
        /// </summary>
        int TimestampValue { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the number of timestamps to measure for average throughput calculations.
        /// </summary>
        int TimestampPeekValue { get; set; }
    }
}
