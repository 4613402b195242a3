/*
 * Declares three exception types that carry only a message and an optional inner exception. Each
 * has the usual set of constructors, including the serialization one, and none adds state or
 * behaviour beyond the base Exception.
 */
using System;
using System.Runtime.Serialization;

namespace DashboardExtension.Code
{
    internal class InstrumentNotEnabledException : Exception
    {
        /// <summary>
        /// Private, so each instance has to be created with a message.
        /// </summary>
        private InstrumentNotEnabledException()
        {
        }

        public InstrumentNotEnabledException(string message)
            : base(message)
        {
        }

        public InstrumentNotEnabledException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that rebuilds the exception from SerializationInfo.
        /// </summary>
        protected InstrumentNotEnabledException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    internal class MissingCredentialsException : Exception
    {
        private MissingCredentialsException()
        {
        }

        public MissingCredentialsException(string message)
            : base(message)
        {
        }

        public MissingCredentialsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected MissingCredentialsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    internal class NoMatchingConfigurationException : Exception
    {
        private NoMatchingConfigurationException()
        {
        }

        public NoMatchingConfigurationException(string message)
            : base(message)
        {
        }

        public NoMatchingConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected NoMatchingConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
