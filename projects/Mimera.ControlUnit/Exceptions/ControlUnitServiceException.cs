/*
 * Concrete ControlUnitException subclass whose constructors all forward to the base and so log on
 * construction; FileManager.GetControlUnitManifest catches this type and falls back to an empty
 * manifest.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Mimera.ExecutableHelper.Exceptions
{
    /// <summary>
    /// Exception subclass related to ControlUnit services.
    /// </summary>
    public class ControlUnitServiceException : ControlUnitException
    {
        public ControlUnitServiceException() :
            base("")
        {
        }

        public ControlUnitServiceException(string logMessage) :
            base(logMessage)
        {
        }

        /// <summary>
        /// If innerException is an already logged ControlUnitException, its IsLogged flag is copied
        /// and no second log entry is written.
        /// </summary>
        public ControlUnitServiceException(string logMessage, Exception innerException) :
            base(logMessage, innerException)
        {
        }

        public ControlUnitServiceException(string logMessage, ILogger logger, LogLevel logLevel) :
            base(logMessage, logger, logLevel)
        {
        }

        public ControlUnitServiceException(string logMessage, ILogger logger, LogLevel logLevel, Exception innerException) :
            base(logMessage, logger, logLevel, innerException)
        {
        }
    }
}
