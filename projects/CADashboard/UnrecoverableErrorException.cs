using System;
using System.Runtime.Serialization;

namespace CADashboard
{
  /// <summary>
  /// Exception type used when we want to terminate all processing with an OK status code,
  /// and no secondary agent failures in the Gateway creating stack traces.
  /// </summary>
  [Serializable]
  public class UnrecoverableErrorException : Exception
  {
    /// <summary>
    /// Initializes a new instance of the UnrecoverableErrorException class.
    /// </summary>
    public UnrecoverableErrorException()
        : base()
    {
    }
    /// <summary>
    /// Initializes a new instance of the UnrecoverableErrorException class with a specified message.
    /// </summary>
    /// <param name="message">A message.</param>
    public UnrecoverableErrorException(string message)
        : base(message)
    {
    }
    /// <summary>
    /// Initializes a new instance of the UnrecoverableErrorException class.
    /// </summary>
    /// <param name="message">A message.</param>
    /// <param name="innerException">An inner exception.</param>
    public UnrecoverableErrorException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
    /// <summary>
    /// Initializes a new instance of the UnrecoverableErrorException class.
    /// </summary>
    /// <param name="info">Serialized data.</param>
    /// <param name="context">The context for the exception.</param>
    protected UnrecoverableErrorException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
    }
  }
}
