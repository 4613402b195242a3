/*
 * Defines the exception thrown when a user id is unknown or a user lacks a required role or
 * privilege.
 */
using System;

namespace Mimera.UNICORN.Security.Authorization
{
    [Serializable]
    public class AuthorizationFailedException : Exception
    {
        public AuthorizationFailedException()
        {
        }

        public AuthorizationFailedException(string message) : base(message)
        {
        }

        public AuthorizationFailedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
