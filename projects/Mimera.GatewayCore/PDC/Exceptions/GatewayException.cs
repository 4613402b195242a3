using System;

using Microsoft.Extensions.Logging;

using Mimera.GatewayCore.GatewayLogger;
namespace Mimera.GatewayCore.PDC.Exceptions
{
    /// <summary>
    /// Base Class of all custom <see cref="Exception"/>s thrown in the Gateway
    /// </summary>
    public abstract class GatewayException : Exception
    {
        /// <summary>
        /// Stores the logger
        /// </summary>
        private ILogger mLogger;

        /// <summary>
        /// Stores the log level
        /// </summary>
        private LogLevel mLogLevel;

        /// <summary>
        /// Stores the message to be logged.
        /// </summary>
        private string mLogMessage;

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayException"/> class.
        /// </summary>
        protected GatewayException()
            : this("GatewayException occured")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayException"/> class.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        protected GatewayException(string logMessage) : this(logMessage, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayException"/> class.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        /// <param name="innerException">The <see cref="GatewayException"/> that is the cause of the current exception.</param>
        protected GatewayException(string logMessage, Exception innerException) : base(logMessage, innerException)
        {
            // An already logged inner GatewayException carries its flag over, so wrapping it does
            // not log the same failure again.
            if (innerException is GatewayException gatewayException)
            {
                IsLogged = gatewayException.IsLogged;
            }

            if (!IsLogged)
            {
                mLogMessage = logMessage;
                // The logger is created for the base type, so every entry logged by this
                // constructor falls under the GatewayException category, whatever the derived
                // type.
                mLogger = GatewayLogger.Logger.CreateCoreLogger(typeof(GatewayException));
                mLogLevel = LogLevel.Error;

                LogException();
            }

            // The logger is dropped after construction; a later LogException call with a different
            // message then adopts the logger it is given.
            mLogger = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayException"/> class.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        /// <param name="logger">The <see cref="ILogger"/> used for logging.</param>
        /// <param name="logLevel">The LogLevel used for logging.</param>
        protected GatewayException(string logMessage, ILogger logger, LogLevel logLevel) : this(logMessage, logger, logLevel, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayException"/> class.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        /// <param name="logger">The <see cref="ILogger"/> used for logging.</param>
        /// <param name="logLevel">The LogLevel used for logging.</param>
        /// <param name="innerException">The <see cref="GatewayException"/> that is the cause of the current exception.</param>
        protected GatewayException(string logMessage, ILogger logger, LogLevel logLevel, Exception innerException) : base(logMessage, innerException)
        {
            if (innerException is GatewayException gatewayException)
            {
                IsLogged = gatewayException.IsLogged;
            }

            // Unlike the constructor without a logger, this one keeps the supplied logger. When it
            // is null, nothing is logged and IsLogged stays false.
            mLogger = logger;
            mLogLevel = logLevel;
            mLogMessage = logMessage;

            LogException();
        }

        /// <summary>
        /// Properties indicates whether the exception is already logged.
        /// It always is true in case the inner exception is a logged GatewayException.
        /// </summary>
        public bool IsLogged { get; set; }

        /// <summary>
        /// Logs the exception and exception message to the specified logger and log level.
        /// </summary>
        /// <param name="logger">The <see cref="ILogger"/> used for logging. If the original logger was null, or used LogLevel.</param>
        /// <param name="logLevel">The LogLevel used for logging..</param>
        /// <param name="logMessage">The message to be logged.</param>
        public virtual void LogException(ILogger logger, LogLevel logLevel, string logMessage)
        {
            // Only the first logging of an exception not yet logged records the exception itself.
            if (!IsLogged && logger != null)
            {
                mLogger = logger;
                mLogLevel = logLevel;
                mLogMessage = logMessage;

                LogException();
            }
            else if (!String.Equals(mLogMessage, logMessage, StringComparison.InvariantCulture))
            {
                // Already logged, or given no logger: a new message is written as text only. An
                // existing logger and level are kept, and the supplied ones are ignored.
                if (mLogger == null)
                {
                    mLogger = logger;
                    mLogLevel = logLevel;
                }

                LogMessage(logMessage);
            }
        }

        /// <summary>
        /// Logs the message to the specified logger and log level.
        /// </summary>
        /// <param name="logMessage">The message to be logged.</param>
        private void LogMessage(string logMessage)
        {
            if (mLogger != null)
            {
                // No exception object is passed, so this entry holds only the message.
                mLogger.Log(mLogLevel, default(EventId), logMessage, null, null);
                IsLogged = true;
            }
        }

        /// <summary>
        /// Logs the message to the specified logger and log level, if not already logged.
        /// </summary>
        private void LogException()
        {
            if (!IsLogged && mLogger != null)
            {
                // The exception is passed with an empty state string. IsLogged is set once Log
                // returns, whether or not the provider writes the entry.
                mLogger.Log(mLogLevel, default(EventId), "", this, null);
                IsLogged = true;
            }
        }
    }
}
