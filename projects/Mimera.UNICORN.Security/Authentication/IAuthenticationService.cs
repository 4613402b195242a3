/*
 * Declares the digest login contract: a caller fetches a nonce, answers with a hash built from it
 * to open a session, then presents that session id with the same client id; ISessionEvents hears
 * of sessions opening or closing.
 */
namespace Mimera.UNICORN.Security.Authentication
{    
    public interface IAuthenticationService
    {
        void AddUser(string userId, string realm, string hashedPassword);        

        void RemoveUser(string userId);

        string GetRealm(string userId);

        string GetNonceValue(string userId, string clientId);

        string GetSession(string userId, string clientId, string authenticationResponse);

        string ValidateSession(string sessionId, string clientId);

        bool IsSessionAlive(string sessionId);

        void KillSession(string sessionId, string clientId);

        void SubscribeForSessionEvents(ISessionEvents sessionEventHandler);
        
        void UnsubscribeForSessionEvents(ISessionEvents sessionEventHandler);
    }

    public interface ISessionEvents
    {
        void SessionAdded(string userId, string clientId, string sessionId);

        /// <summary>
        /// Also raised for sessions dropped by idle timeout, on a separate thread.
        /// </summary>
        void SessionRemoved(string userId, string clientId, string sessionId);
    }
}
