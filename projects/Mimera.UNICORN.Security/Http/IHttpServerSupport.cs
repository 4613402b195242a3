/*
 * Server side of the handshake: issues digests, grants sessions, then validates and ends them.
 */
using Mimera.UNICORN.Security.AccessControl;
using Nancy;

namespace Mimera.UNICORN.Security.Http
{
    public interface IHttpServerSupport
    {
        IAccessControl AccessControl { get; }

        /// <summary>
        /// Returns a JSON string or an HttpStatusCode, hence object.
        /// </summary>
        object GetDigestRequest(Request request);

        object GetAuthenticateRequest(Request request);

        bool ValidateRequest(Request request, string requiredRole, string requiredPrivilege);

        void KillSession(Request request);
    }
}
