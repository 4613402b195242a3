using Mimera.GatewayCore.GatewayLogger;
using Microsoft.Extensions.Logging;
using System;

namespace Mimera.ExecutableHelper.Exceptions
{
    /// <summary>
    /// The base exception class for all ControlUnit exceptions.
    /// </summary>
    public abstract class ControlUnitException : Exception
    {
        #region public properties

        /// <summary>
        /// Gets or sets a value indicating whether an exception has been logged or not.
        /// </summary>
        public bool IsLogged { get; set; }

        #endregion public properties

        #region protected constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ControlUnitException" /> class.
        /// </summary>
        /// <param name="logMessage">The message that will be written in the log.</param>
        protected ControlUnitException(string logMessage) :
            this(logMessage, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ControlUnitException" /> class.
        /// </summary>
        /// <param name="logMessage">The message that will be written in the log.</param>
        /// <param name="innerException">The inner exception to be wrapped.</param>
        protected ControlUnitException(string logMessage, Exception innerException) : base(logMessage, innerException)
        {
            // Copying IsLogged from a wrapped ControlUnitException keeps a chain of wrappers from
            // logging the same failure again.
            if (innerException is ControlUnitException nestedException)
            {
                IsLogged = nestedException.IsLogged;
            }

            // Without a designated logger, an unlogged exception is logged once through the core
            // logger at Error level.
            if (!IsLogged)
            {
                /* Log this as an error, defined as a system failure, but ControlUnit is still functional overall. */
                mLogMessage = logMessage;
                mLogger = Logger.CreateCoreLogger(typeof(ControlUnitException));
                mLogLevel = LogLevel.Error;

                // The exception itself is passed to the logger with an empty message, so the log
                // entry carries its Message and stack.
                LogException();
            }

            // null the ILogger to prevent logging twice
            mLogger = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ControlUnitException" /> class.
        /// </summary>
        /// <param name="logMessage">The message that will be written in the log.</param>
        /// <param name="logger">The designate logger.</param>
        /// <param name="logLevel">The log level that the message will be written.</param>
        protected ControlUnitException(string logMessage, ILogger logger, LogLevel logLevel) :
            this(logMessage, logger, logLevel, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ControlUnitException" /> class.
        /// </summary>
        /// <param name="logMessage">The message that will be written in the log.</param>
        /// <param name="logger">The designate logger.</param>
        /// <param name="logLevel">The log level that the message will be written.</param>
        /// <param name="innerException">The inner exception to be wrapped.</param>
        protected ControlUnitException(string logMessage, ILogger logger, LogLevel logLevel, Exception innerException) :
            base(logMessage, innerException)
        {
            // A null logger logs nothing here and leaves IsLogged false, so a later
            // LogException(logger, ...) call can still log it.
            if (innerException is ControlUnitException nestedException)
            {
                IsLogged = nestedException.IsLogged;
            }

            mLogger = logger;
            mLogLevel = logLevel;
            mLogMessage = logMessage;

            /* Log this with the designated logger and log level, unless it was already logged. */
            LogException();
        }

        #endregion protected constructors

        #region private fields

        private ILogger mLogger;
        private LogLevel mLogLevel;
        private string mLogMessage;

        #endregion private fields

        #region public methods

        /// <summary>
        /// Log the message with specified logger and LogLevel if this is the first log. (IsLogged = false)
        /// </summary>
        /// <param name="logger">A Microsoft logger reference.</param>
        /// <param name="logLevel">LogLevel for the log.</param>
        /// <param name="logMessage">Message that will be written in log.</param>
        public virtual void LogException(ILogger logger, LogLevel logLevel, string logMessage)
        {
            // With a null logger, control falls to the else branch. There, nothing is written
            // unless a logger was already stored.
            if (!IsLogged && logger != null)
            {
                mLogger = logger;
                mLogLevel = logLevel;
                mLogMessage = logMessage;

                LogException();
            }
            else
            {
                /* IsLogged == true, it means that a nested exception was already logged.
                 * So they should have at least the same logMessage.
                 * The log message of this exception may contain more detailed information, in that case we'll log it.
                 */
                if (!string.Equals(mLogMessage, logMessage, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (mLogger == null)
                    {
                        mLogger = logger;
                        mLogLevel = logLevel;
                    }

                    LogMessage(logMessage);
                }
            }
        }

        #endregion public methods

        #region private methods

        private void LogMessage(string logMessage)
        {
            if (mLogger != null)
            {
                // This is a message-only entry. By contrast, LogException attaches this exception
                // to the entry.
                mLogger.Log(mLogLevel, default(EventId), logMessage, null, null);
                IsLogged = true;
            }
        }

        private void LogException()
        {
            if (!IsLogged && mLogger != null)
            {
                mLogger.Log(mLogLevel, default(EventId), string.Empty, this, null);
                IsLogged = true;
            }
        }

        #endregion private methods
    }
}
