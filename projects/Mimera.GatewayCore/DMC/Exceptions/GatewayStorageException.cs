using System;
using Microsoft.Extensions.Logging;

namespace Mimera.GatewayCore.DMC.Exceptions
{

    /// <summary>
    /// Persistent storage exception
    /// </summary>
    public class GatewayStorageException : DmcException
    {

        #region CONSTRUCTORS

        /// <summary>
        /// Create an instance of the <see cref="GatewayStorageException"/>.
        /// </summary>
        public GatewayStorageException() : base("")
        {

        }

        /// <summary>
        /// Create an instance of the <see cref="GatewayStorageException"/>.
        /// </summary>
        public GatewayStorageException(string logMessage) : base(logMessage)
        {

        }

        /// <summary>
        /// Create an instance of the <see cref="GatewayStorageException"/>.
        /// </summary>
        /// <param name="logMessage">logMessage.</param>
        /// <param name="innerException">innerException.</param>
        public GatewayStorageException(string logMessage, Exception innerException) : base(logMessage, innerException)
        {
        }

        /// <summary>
        /// Create an instance of the <see cref="GatewayStorageException"/>.
        /// </summary>
        /// <param name="logMessage">logMessage</param>
        /// <param name="logger">logger</param>
        /// <param name="logLevel">logLevel</param>
        public GatewayStorageException(string logMessage, ILogger logger, LogLevel logLevel) : base(logMessage, logger, logLevel)
        {
        }

        /// <summary>
        /// Create an instance of the <see cref="GatewayStorageException"/>.
        /// </summary>
        /// <param name="logMessage">logMessage</param>
        /// <param name="logger">logger</param>
        /// <param name="logLevel">logLevel</param>
        /// <param name="innerException">innerException</param>
        public GatewayStorageException(string logMessage, ILogger logger, LogLevel logLevel, Exception innerException) : base(logMessage, logger, logLevel, innerException)
        {
        }

        #endregion

    }
}
