using System;

using Microsoft.Extensions.Logging;
namespace Mimera.GatewayCore.PDC.Exceptions
{
    /// <summary>
    /// Exception raised on queue full errors.
    /// </summary>
    public class GatewayQueueFullException : GatewayException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayQueueFullException"/> class.
        /// </summary>
        public GatewayQueueFullException() : base("")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayQueueFullException"/> class.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        public GatewayQueueFullException(string logMessage) : base(logMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayQueueFullException"/> class.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        /// <param name="innerException">The inner exception.</param>
        public GatewayQueueFullException(string logMessage, Exception innerException) : base(logMessage, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayQueueFullException"/> class.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="logLevel">The log level.</param>
        public GatewayQueueFullException(string logMessage, ILogger logger, LogLevel logLevel) : base(logMessage, logger, logLevel)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayQueueFullException"/> class.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="logLevel">The log level.</param>
        /// <param name="innerException">The inner exception.</param>
        public GatewayQueueFullException(string logMessage, ILogger logger, LogLevel logLevel, Exception innerException) : base(logMessage, logger, logLevel, innerException)
        {
        }
    }
}
