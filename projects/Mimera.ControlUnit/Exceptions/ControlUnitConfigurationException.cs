/*
 * Concrete ControlUnitException subclass whose five constructors each forward unchanged to the
 * base, so creating one logs it at once: without a logger it goes through the core logger at Error
 * level, with one it goes through that logger at the given level.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Mimera.ExecutableHelper.Exceptions
{
    /// <summary>
    /// Exception subclass which relates to errors caused by inconsistencies in parsing configuration (XML) files.
    /// </summary>
    public class ControlUnitConfigurationException : ControlUnitException
    {
        /// <summary>
        /// Passes an empty message, so the base still logs this exception at Error level, just with
        /// no message text.
        /// </summary>
        public ControlUnitConfigurationException() :
            base("")
        {
        }

        public ControlUnitConfigurationException(string logMessage) :
            base(logMessage)
        {
        }

        public ControlUnitConfigurationException(string logMessage, Exception innerException) :
            base(logMessage, innerException)
        {
        }

        public ControlUnitConfigurationException(string logMessage, ILogger logger, LogLevel logLevel) :
            base(logMessage, logger, logLevel)
        {
        }

        public ControlUnitConfigurationException(string logMessage, ILogger logger, LogLevel logLevel, Exception innerException) :
            base(logMessage, logger, logLevel, innerException)
        {
        }
    }
}
