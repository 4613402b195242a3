using System;

namespace Mimera.UNICORN.Security.Authentication
{
    /// <summary>
    /// Thrown when a user, digest or session fails authentication.
    /// </summary>
    [Serializable]
    public class AuthenticationFailedException : Exception
    {
        /// <summary>
        /// The message ends up in the service's audit lines after "Reason:".
        /// </summary>
        public AuthenticationFailedException(string message) : base(message)
        {
        }
    }
}
