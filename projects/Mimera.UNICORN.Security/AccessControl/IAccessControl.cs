/*
 * Declares the operations of an access-control component. These cover users stored with a realm
 * and hashed password, granting and removing roles and privileges, and the exchange that produces
 * a session. They also cover ending sessions, validating a request against a required role and
 * privilege, and subscribing to session events. GetNonceValue and GetSession take the same user
 * and client ids, and GetSession also takes an authentication response. The session id it returns
 * is what KillSession, ValidateRequest and IsSessionAlive take.
 */
using Mimera.UNICORN;
using Mimera.UNICORN.Security;
using Mimera.UNICORN.Security.Authentication;

namespace Mimera.UNICORN.Security.AccessControl
{
    public interface IAccessControl
    {
        /// <summary>
        /// Only the hashed form of the password passes through here, together with the realm that
        /// GetRealm looks up by user id.
        /// </summary>
        void AddUser(string userId, 
                     string realm, 
                     string hashedPassword);

        void RemoveUser(string userId);

        string GetRealm(string userId);

        void AddRole(string userId, 
                     string role);

        void RemoveRole(string userId, 
                        string role);

        void AddPrivilege(string userId, 
                          string privilege);

        void RemovePrivilege(string userId, 
                             string privilege);

        string GetNonceValue(string userId, 
                             string clientId);

        string GetSession(string userId,  
                          string clientId,
                          string authenticationResponse);

        void KillSession(string sessionId, 
                         string clientId);
                       
        void ValidateRequest(string sessionId, 
                             string clientId,
                             string requiredRole, 
                             string requiredPrivilege);

        bool IsSessionAlive(string sessionId);
  
        void SubscribeForSessionEvents(ISessionEvents sessionEventHandler);

        void UnsubscribeForSessionEvents(ISessionEvents sessionEventHandler);
    }
}
