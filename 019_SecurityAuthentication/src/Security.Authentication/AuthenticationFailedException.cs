using System;

namespace Mimera.UNICORN.Security.Authentication
{
    /// <summary>
    /// Thrown when a user, digest or session fails authentication.
    /// </summary>
    [Serializable]
    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException()
        {
        }

        public AuthenticationFailedException(string message) : base(message)
        {
        }

        public AuthenticationFailedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
