using Microsoft.Extensions.Logging;
using System;

namespace Mimera.GatewayCore.GatewayLogger
{
    /// <summary>
    /// Data describing one log entry.
    /// </summary>
    internal struct LogQueueEntry
    {
        /// <summary>
        /// Gets or sets log level.
        /// </summary>
        public LogLevel LogLevel { get; set; }

        /// <summary>
        /// Gets or sets log message.
        /// </summary>
        public string LogMessage { get; set; }

        /// <summary>
        /// Gets or sets log date and time.
        /// </summary>
        public DateTime LogDateTime { get; set; }

        /// <summary>
        /// Gets or sets exception and stackTrace.
        /// </summary>
        public Exception LogException { get; set; }
    }

}
