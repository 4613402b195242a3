/*
 * Answers the handshake messages that clients send and checks later requests against the
 * access-control store. AccessControlRequest picks a handler by message type. Each handler decodes
 * the ISO-8859-1 JSON body and calls the store with the user or session and the caller's client
 * id. It replies with a message of the same type whose JSON status tells the client whether the
 * step worked. ValidateRequest turns the store's exception-based check into a bool.
 */
using Mimera.UNICORN.Security.AccessControl;
using Mimera.UNICORN.Security.Authentication;
using Newtonsoft.Json;
using System;

namespace Mimera.UNICORN.Security.WebSocket
{
    public class WsServerSupport : IWsServerSupport
    {
        private readonly IAccessControl mAccessControl;

        public WsServerSupport(IAccessControl accessControl)
        {
            this.mAccessControl = accessControl;
        }

        #region IWsServerSupport Members
        
        public IAccessControl AccessControl
        {
            get { return mAccessControl; }
        }

        public IMessage AccessControlRequest(IMessage request, string clientId)
        {
            // Type codes are compared one by one; any other code throws WsException to the caller
            // instead of producing a reply.
            if (request.Type == Message.DIGEST_TYPE)
            {
                return GetDigestRequest(request, clientId);
            }
            if (request.Type == Message.AUTHENTICATION_TYPE)
            {
                return GetAuthenticationRequest(request, clientId);
            }
            if (request.Type == Message.KILL_SESSION_TYPE)
            {
                return KillSession(request, clientId);
            }
            throw new WsException("Bad request type: " + request.Type);
        }

        /// <summary>
        /// The realm is looked up before a nonce is issued for this user and client id. Only
        /// AuthenticationFailedException becomes a status-false reply with an empty nonce and
        /// realm; malformed JSON and other errors propagate.
        /// </summary>
        private IMessage GetDigestRequest(IMessage request, string clientId)
        {
            try
            {
                DigestRequest digestRequest = JsonConvert.DeserializeObject<DigestRequest>(Encryption.ByteArrayToString(request.Data));
                string realm = mAccessControl.GetRealm(digestRequest.Username);
                byte[] data = Encryption.StringToByteArray(JsonConvert.SerializeObject(new DigestResponse(mAccessControl.GetNonceValue(digestRequest.Username, clientId), realm)));
                return new Message(Message.DIGEST_TYPE, data);
            }
            catch (AuthenticationFailedException)
            {
                byte[] data = Encryption.StringToByteArray(JsonConvert.SerializeObject(new DigestResponse(false)));
                return new Message(Message.DIGEST_TYPE, data);
            }
        }

        /// <summary>
        /// The user name, client id and computed answer go to GetSession, whose result is passed
        /// straight to the AuthenticationResponse constructor. As with digests, only
        /// AuthenticationFailedException becomes a status-false reply.
        /// </summary>
        private IMessage GetAuthenticationRequest(IMessage request, string clientId)
        {
            try
            {
                AuthenticationRequest authenticationRequest = JsonConvert.DeserializeObject<AuthenticationRequest>(Encryption.ByteArrayToString(request.Data));
                byte[] data = Encryption.StringToByteArray(JsonConvert.SerializeObject(new AuthenticationResponse(mAccessControl.GetSession(authenticationRequest.Username, clientId, authenticationRequest.AuthenticationResponse))));
                return new Message(Message.AUTHENTICATION_TYPE, data);
            }
            catch (AuthenticationFailedException)
            {
                byte[] data = Encryption.StringToByteArray(JsonConvert.SerializeObject(new AuthenticationResponse(false)));
                return new Message(Message.AUTHENTICATION_TYPE, data);
            }
        }

        /// <summary>
        /// Returns true only when the store's check completes without throwing; any exception,
        /// whatever its cause, yields false.
        /// </summary>
        public bool ValidateRequest(string sessionId, string clientId, string requiredRole, string requiredPrivilege)
        {
            try
            {
                mAccessControl.ValidateRequest(sessionId, clientId, requiredRole, requiredPrivilege);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the digest and authentication handlers, this one turns every exception, including
        /// malformed JSON, into a status-false reply, so a bad kill-session body does not reach the
        /// caller as an exception.
        /// </summary>
        private IMessage KillSession(IMessage request, string clientId)
        {
            try
            {
                KillSessionRequest killSessionRequest = JsonConvert.DeserializeObject<KillSessionRequest>(
                    Encryption.ByteArrayToString(request.Data));
                mAccessControl.KillSession(killSessionRequest.SessionId, clientId);
                byte[] data = Encryption.StringToByteArray(JsonConvert.SerializeObject(new KillSessionResponse(true)));
                return new Message(Message.KILL_SESSION_TYPE, data);
            }
            catch (Exception)
            {
                byte[] data = Encryption.StringToByteArray(JsonConvert.SerializeObject(new KillSessionResponse(false)));
                return new Message(Message.KILL_SESSION_TYPE, data);
            }
        }

        #endregion
    }
}
