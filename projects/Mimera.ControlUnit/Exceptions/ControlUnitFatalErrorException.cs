/*
 * Concrete ControlUnitException subclass that GatewayManager throws for start-up, state and
 * missing-core errors; every constructor forwards to the base, which logs the exception on
 * construction unless a wrapped ControlUnitException was already logged.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Mimera.ExecutableHelper.Exceptions
{
    /// <summary>
    /// The base exception class related to ControlUnit's fatal errors.
    /// </summary>
    public class ControlUnitFatalErrorException : ControlUnitException
    {
        public ControlUnitFatalErrorException() :
            base("")
        {
        }

        public ControlUnitFatalErrorException(string logMessage) :
            base(logMessage)
        {
        }

        public ControlUnitFatalErrorException(string logMessage, Exception innerException) :
            base(logMessage, innerException)
        {
        }

        public ControlUnitFatalErrorException(string logMessage, ILogger logger, LogLevel logLevel) :
            base(logMessage, logger, logLevel)
        {
        }

        /// <summary>
        /// A null logger means nothing is logged here, and IsLogged keeps the value copied from the
        /// inner exception.
        /// </summary>
        public ControlUnitFatalErrorException(string logMessage, ILogger logger, LogLevel logLevel, Exception innerException) :
            base(logMessage, logger, logLevel, innerException)
        {
        }
    }
}
