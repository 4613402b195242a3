using System;

using Microsoft.Extensions.Logging;
namespace Mimera.GatewayCore.PDC.Exceptions
{
    /// <summary>
    /// Exception raised on configuration errors.
    /// </summary>
    public class GatewayConfigurationException : GatewayException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayConfigurationException"/> class.
        /// </summary>
        public GatewayConfigurationException() : base("")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayConfigurationException"/> class.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        public GatewayConfigurationException(string logMessage) : base(logMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayConfigurationException"/> class.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        /// <param name="innerException">The inner exception.</param>
        public GatewayConfigurationException(string logMessage, Exception innerException) : base(logMessage, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayConfigurationException"/> class.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="logLevel">The log level.</param>
        public GatewayConfigurationException(string logMessage, ILogger logger, LogLevel logLevel) : base(logMessage, logger, logLevel)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayConfigurationException"/> class.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="logLevel">The log level.</param>
        /// <param name="innerException">The inner exception.</param>
        public GatewayConfigurationException(string logMessage, ILogger logger, LogLevel logLevel, Exception innerException) : base(logMessage, logger, logLevel, innerException)
        {
        }
    }
}
