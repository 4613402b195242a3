using Mimera.GatewayCore.GatewayLogger;
using Microsoft.Extensions.Logging;
using System;

namespace Mimera.GatewayCore.DMC.Exceptions
{
    /// <summary>
    /// DMC exception base class.
    /// </summary>
    public abstract class DmcException : Exception
    {
        /// <summary>
        /// The logger, level and message last used are kept so that a later LogException call can
        /// compare its message with the one already logged.
        /// </summary>
        string mLogMessage;

        ILogger mLogger;

        LogLevel mLogLevel;

        /// <summary>
        /// Returns true if the exception is logged.
        /// </summary>
        public bool IsLogged { get; set; } = false;

        #region CONSTRUCTORS

        /// <summary>
        /// Creates an instance of the <see cref="DmcException"/> class.
        /// </summary>
        protected DmcException() : this("DmcException occured", null)
        {
        }

        /// <summary>
        /// Creates an instance of the <see cref="DmcException"/> class.
        /// </summary>
        /// <param name="logMessage">logMessage</param>
        protected DmcException(string logMessage) : this(logMessage, null)
        {
        }

        /// <summary>
        /// Creates an instance of the <see cref="DmcException"/> class.
        /// </summary>
        /// <param name="logMessage">logMessage</param>
        /// <param name="innerException">innerException</param>
        protected DmcException(string logMessage, Exception innerException) : base(logMessage, innerException)
        {
            // IsLogged is inherited from a wrapped DmcException, so a chain of wrapped exceptions
            // is logged once rather than once per level.
            var innerDmcException = innerException as DmcException;
            if (innerDmcException != null)
            {
                IsLogged = innerDmcException.IsLogged;
            }

            // Without a logger from the caller, the exception is logged once at Error level
            // through a core logger.
            if (!IsLogged)
            {
                //log with error level, since the exception happens at the central location.
                mLogMessage = logMessage;
                mLogger = Logger.CreateCoreLogger(typeof(DmcException));
                mLogLevel = LogLevel.Error;

                LogException();
            }

            // The logger is dropped after construction. A later LogException call with a new
            // message then uses the logger it is given.
            mLogger = null;
        }

        /// <summary>
        /// Creates an instance of the <see cref="DmcException"/> class.
        /// </summary>
        /// <param name="logMessage">logMessage</param>
        /// <param name="logger">logger</param>
        /// <param name="logLevel">logLevel</param>
        protected DmcException(string logMessage, ILogger logger, LogLevel logLevel) : this(logMessage, logger, logLevel, null)
        {
        }

        /// <summary>
        /// Creates an instance of the <see cref="DmcException"/> class.
        /// </summary>
        /// <param name="logMessage">logMessage</param>
        /// <param name="logger">logger</param>
        /// <param name="logLevel">logLevel</param>
        /// <param name="innerException">innerException</param>
        protected DmcException(string logMessage, ILogger logger, LogLevel logLevel, Exception innerException) : base(logMessage, innerException)
        {
            var innerDmcException = innerException as DmcException;
            if (innerDmcException != null)
            {
                IsLogged = innerDmcException.IsLogged;
            }

            // A null logger leaves IsLogged false, so a later LogException call with a logger
            // still writes the full exception.
            mLogger = logger;
            mLogLevel = logLevel;
            mLogMessage = logMessage;

            LogException();
        }

        #endregion

        /// <summary>
        /// Logs the exception with the given logger, level and message.
        /// </summary>
        public virtual void LogException(ILogger logger, LogLevel logLevel, string logMessage)
        {
            // The full exception is logged only once. After that, only a message that differs from
            // the last one is added as a plain line. Example: logged with "A", a call with "B"
            // adds "B", and a call with "A" adds nothing.
            if (!IsLogged && logger != null)
            {
                mLogger = logger;
                mLogLevel = logLevel;
                mLogMessage = logMessage;

                LogException();
            }
            else
            {
                if (!string.Equals(mLogMessage, logMessage, StringComparison.InvariantCulture))
                {
                    // A logger and level already held take precedence, and the level passed in is
                    // ignored. When both loggers are null, nothing is written.
                    if (mLogger == null)
                    {
                        mLogger = logger;
                        mLogLevel = logLevel;
                    }

                    LogMessage(logMessage);
                }
            }
        }

        #region private functions



        /// <summary>
        /// Logs the message and sets "IsLogged" to true.
        /// </summary>
        /// <param name="logMessage"></param>
        private void LogMessage(string logMessage)
        {
            if (mLogger != null)
            {
                // This writes the text alone, without the exception object. It also marks the
                // exception as logged.
                mLogger.Log(mLogLevel, default(EventId), logMessage, null, null);
                IsLogged = true;
            }
        }

        /// <summary>
        /// Logs the exception and sets "IsLogged" to true.
        /// </summary>
        private void LogException()
        {
            if (!IsLogged && mLogger != null)
            {
                // The state is empty because the exception object carries the details.
                mLogger.Log(mLogLevel, default(EventId), string.Empty, this, null);
                IsLogged = true;
            }
        }

        #endregion
    }
}
