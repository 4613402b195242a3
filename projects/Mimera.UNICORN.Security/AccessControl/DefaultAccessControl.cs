/*
 * Combines a digest-based authentication service and a string-keyed authorization service behind
 * one access-control object, both built in the constructor with the same audit logger. User, role,
 * privilege, nonce, session and request-validation calls run under one shared lock, so the two
 * services are changed and queried as a unit. A request is checked in two steps: the session is
 * first resolved to a user, and that user's role and privilege are then checked. Session-liveness
 * checks and event subscriptions go straight to the authentication service without the lock.
 * Dispose releases the authentication service.
 */
using Mimera.UNICORN;
using Mimera.UNICORN.Security;
using Mimera.UNICORN.Security.Authentication;
using Mimera.UNICORN.Security.Authorization;
using Mimera.UNICORN.Security.AuditLogging;

namespace Mimera.UNICORN.Security.AccessControl
{
    public class DefaultAccessControl : IAccessControl, System.IDisposable
    {
        readonly IAuthenticationService mAuthentication;
        readonly IAuthorizationService<string, string> mAuthorization;
        /// <summary>
        /// Guards every locked member below, so at most one of those calls runs at a time across
        /// both services.
        /// </summary>
        readonly object mRequestLock = new object();

        /// <summary>
        /// The keep-alive time is passed unchanged to the authentication service, which sets its
        /// unit and range.
        /// </summary>
        public DefaultAccessControl(IAuditLogger auditLogger, 
                                    int sessionKeepAliveTime)
        {
            mAuthentication = new DigestAuthenticationService(auditLogger, 
                                                              sessionKeepAliveTime);

            mAuthorization = new DefaultAuthorizationService<string, string>(auditLogger);
        }

        public void AddUser(string userId, 
                            string realm, 
                            string hashedPassword)
        {
            // Adding to both services inside one lock keeps other locked calls from seeing a user
            // who is known to authentication but not yet to authorization.
            lock (mRequestLock)
            {
                mAuthentication.AddUser(userId, realm, hashedPassword);
                mAuthorization.AddUser(userId);
            }
        }

        public void RemoveUser(string userId)
        {
            lock (mRequestLock)
            {
                // Removal runs in the reverse order of AddUser, with authorization first and
                // authentication second, all under the same lock.
                mAuthorization.RemoveUser(userId);
                mAuthentication.RemoveUser(userId);
            }
        }

        public string GetRealm(string userId)
        {
            lock (mRequestLock)
            {
                return mAuthentication.GetRealm(userId);
            }
        }

        public void AddRole(string userId, 
                            string role)
        {
            lock (mRequestLock)
            {
                mAuthorization.AddRole(userId, role);
            }
        }

        public void RemoveRole(string userId, 
                               string role)
        {
            lock (mRequestLock)
            {
                mAuthorization.RemoveRole(userId, role);
            }
        }

        public void AddPrivilege(string userId, 
                                 string privilege)
        {
            lock (mRequestLock)
            {
                mAuthorization.AddPrivilege(userId, privilege);
            }
        }

        public void RemovePrivilege(string userId, 
                                    string privilege)
        {
            lock (mRequestLock)
            {
                mAuthorization.RemovePrivilege(userId, privilege);
            }
        }

        public string GetNonceValue(string userId, 
                                    string clientId)
        {
            lock (mRequestLock)
            {
                return mAuthentication.GetNonceValue(userId, clientId);
            }
        }

        public string GetSession(string userId,  
                                 string clientId,
                                 string authenticationResponse)
        {
            lock (mRequestLock)
            {
                return mAuthentication.GetSession(userId, 
                                                  clientId, 
                                                  authenticationResponse);
            }
        }

        public void KillSession(string sessionId, 
                                string clientId)
        {
            lock (mRequestLock)
            {
                mAuthentication.KillSession(sessionId, 
                                            clientId);
            }
        }

        public void ValidateRequest(string sessionId, 
                                    string clientId,
                                    string requiredRole, 
                                    string requiredPrivilege)
        {
            lock (mRequestLock)
            {
                // The session lookup and the role and privilege check share one lock, so a
                // KillSession or RemoveUser call cannot run between resolving the session and
                // checking the user it maps to.
                string userId = mAuthentication.ValidateSession(sessionId, 
                                                                clientId);
                mAuthorization.ValidateUser(userId, 
                                            requiredRole, 
                                            requiredPrivilege);
            }
        }

        /// <summary>
        /// Unlike the members above, this takes no lock, so it can run at the same time as a locked
        /// call.
        /// </summary>
        public bool IsSessionAlive(string sessionId)
        {
            return mAuthentication.IsSessionAlive(sessionId);
        }

        public void SubscribeForSessionEvents(ISessionEvents sessionEventHandler)
        {
            mAuthentication.SubscribeForSessionEvents(sessionEventHandler);
        }

        public void UnsubscribeForSessionEvents(ISessionEvents sessionEventHandler)
        {
            mAuthentication.UnsubscribeForSessionEvents(sessionEventHandler);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path does any work, and the authorization service is never
        /// disposed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The cast back to the concrete type succeeds because the readonly field is assigned
            // only in the constructor, always with a DigestAuthenticationService.
            if (disposing is false)
                return; 

            ((DigestAuthenticationService)mAuthentication).Dispose();
        }
    }
}
