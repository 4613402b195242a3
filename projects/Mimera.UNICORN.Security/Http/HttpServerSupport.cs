using System;
using System.Linq;
using Mimera.UNICORN.Security.AccessControl;
using Mimera.UNICORN.Security.Authentication;
using Nancy;
using Newtonsoft.Json;

namespace Mimera.UNICORN.Security.Http
{
    /// <summary>
    /// Server side of the handshake. Handlers return a JSON string on success or an HttpStatusCode
    /// on rejection.
    /// </summary>
    public class HttpServerSupport : IHttpServerSupport
    {
        private readonly IAccessControl mAccessControl;

        public HttpServerSupport(IAccessControl accessControl)
        {
            this.mAccessControl = accessControl;
        }

        public IAccessControl AccessControl => this.mAccessControl;

        /// <summary>
        /// HTTP request that retrieves the digest
        /// </summary>
        public object GetDigestRequest(Request request)
        {
            try
            {
                // header is "Digest username=user"
                string[] headerParts = request.Headers.Authorization.Split(' ');
                // Exactly two space-separated parts are allowed, e.g. "Digest username=user". A
                // user id with a space gets 400.
                if (headerParts.Length != 2 || headerParts[0] != Digest.DIGEST_KEY)
                {
                    return HttpStatusCode.BadRequest;
                }

                string[] userIdParts = headerParts[1].Split('=');
                // Exactly one '=' is allowed, so a user id containing '=' is rejected.
                if (userIdParts.Length != 2 || userIdParts[0] != Digest.USERNAME_KEY)
                {
                    return HttpStatusCode.BadRequest;
                }

                // get the realm for the user
                string realm = this.mAccessControl.GetRealm(userIdParts[1]);

                // get a nonce for the user
                string nonce = this.mAccessControl.GetNonceValue(userIdParts[1], request.UserHostAddress);

                // digests are serialized in JSON for communication
                Digest digest = new Digest() { Realm = realm, Nonce = nonce };
                // The nonce is requested with the caller's address, and GetSession later receives
                // that address as well.
                return JsonConvert.SerializeObject(digest);
            }
            catch (AuthenticationFailedException)
            {
                // invalid user
                return HttpStatusCode.Unauthorized;
            }
        }

        /// <summary>
        /// Authenticates with response, extracts token, returns as session Id
        /// </summary>
        public object GetAuthenticateRequest(Request request)
        {
            try
            {
                // header is "Digest user:digest"
                string[] headerParts = request.Headers.Authorization.Split(' ');

                // Unlike the digest request, extra space-separated parts are tolerated here. Only
                // the second part is parsed.
                if (headerParts.Length < 2 || headerParts[0] != Digest.DIGEST_KEY)
                {
                    return HttpStatusCode.BadRequest;
                }

                string[] userIdParts = headerParts[1].Split(':');
                // The value must be "user:hash". A user id containing ':' gets 400.
                if (userIdParts.Length != 2)
                {
                    return HttpStatusCode.BadRequest;
                }

                // return the session for the user given the IP that provided the HTTP request
                string sessionId = this.mAccessControl.GetSession(userIdParts[0], request.UserHostAddress, userIdParts[1]);
                // JSON serialize the session for communication
                Session session = new Session() { SessionId = sessionId };
                return JsonConvert.SerializeObject(session);
            }
            catch (AuthenticationFailedException)
            {
                // Only authentication failures become 401. Other exceptions propagate to the
                // caller.
                return HttpStatusCode.Unauthorized;
            }
        }

        /// <summary>
        /// Validates HTTP request against role/privilege/session
        /// </summary>
        public bool ValidateRequest(Request request, string requiredRole, string requiredPrivilege)
        {
            // Any exception, not just a failed authentication, means the request is rejected. A
            // missing header gives a null session id.
            try
            {
                // headers
                string sessionId = request.Headers[Session.SESSION_ID_HEADER].FirstOrDefault();
                string ipAddress = request.UserHostAddress;

                // validate request against credentials
                this.mAccessControl.ValidateRequest(sessionId, ipAddress, requiredRole, requiredPrivilege);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Disconnects a session
        /// </summary>
        public void KillSession(Request request)
        {
            // This never throws, so a failed kill is invisible to the caller.
            try
            {
                // headers
                string sessionId = request.Headers[Session.SESSION_ID_HEADER].FirstOrDefault();
                string ipAddress = request.UserHostAddress;
                
                mAccessControl.KillSession(sessionId, ipAddress);
            }
            catch (Exception)
            {
                // if some error occurs killing the session it doesn't matter
                // if the client disconnects it no longer wants/needs the session
                // and if they are still connected then everything is fine anyway
            }
        }
    }
}
