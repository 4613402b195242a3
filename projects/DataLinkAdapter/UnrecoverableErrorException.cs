/*
 * Marks failures treated as unrecoverable; it adds no members of its own.
 */
using System;
using System.Runtime.Serialization;

namespace DataLinkAdapter
{
    [Serializable]
    public class UnrecoverableErrorException : Exception
    {
        public UnrecoverableErrorException()
        {
        }

        public UnrecoverableErrorException(string message) : base(message)
        {
        }

        public UnrecoverableErrorException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Together with [Serializable], this constructor lets the exception be rebuilt from
        /// serialized data.
        /// </summary>
        protected UnrecoverableErrorException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
