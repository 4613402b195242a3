/*
 * Logs a client in through a two-step challenge handshake and keeps the resulting session id.
 * Connect sends a digest request and turns the returned nonce and realm into a SHA-256 answer
 * built from the user id, realm and password. It sends that answer in an authentication request
 * and stores the session id on success. Disconnect sends that id in a kill-session request and
 * clears it on success. Every message is JSON encoded as ISO-8859-1 bytes and sent through the
 * injected requester.
 */
using Mimera.UNICORN.Security.AuditLogging;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Mimera.UNICORN.Security.WebSocket
{
    public class WsClientSupport : IWsClientSupport
    {
        private readonly string mUserId;
        private readonly string mPassword;
        private readonly IClientRequester mRequester;
        private readonly IAuditLogger mLogger;

        /// <summary>
        /// Null until Connect succeeds, and null again after a successful Disconnect; a failed
        /// Disconnect leaves it set.
        /// </summary>
        private string mSessionId;

        /// <summary>
        /// One hash object and one encoding are created per client and reused by every Hash call.
        /// </summary>
        private readonly SHA256 mSHA256 = SHA256.Create();
        private readonly Encoding mEncoding = Encoding.GetEncoding("iso-8859-1");

        public WsClientSupport(string userId, string password, IClientRequester requester, IAuditLogger logger)
        {
            mUserId = userId;
            mPassword = password;
            mRequester = requester;
            mLogger = logger;
        }

        #region IWsClientSupport Members

        public void Connect()
        {
            // Records the handshake stage reached, so the log entry shows whether the digest step
            // or the authentication step failed.
            string progressInfo = "";
            try
            {
                progressInfo = "fetching digest";
                byte[] data = Encryption.StringToByteArray(JsonConvert.SerializeObject(new DigestRequest(mUserId)));
                IMessage message = new Message(Message.DIGEST_TYPE, data);
                DigestResponse theDigestResponse =
                    JsonConvert.DeserializeObject<DigestResponse>(Encryption.ByteArrayToString(mRequester.Request(message).Data));
                // A status-false reply aborts with WsException before any password-derived hash is
                // computed or sent.
                if (!theDigestResponse.Status)
                {
                    throw new WsException("Digest request failed");
                }

                // Compute the authentication response
                progressInfo = "authenticating";
                string authenticationResponse = GetAuthenticationResponse(theDigestResponse);

                // Send authentication request
                byte[] authenticationData = Encryption.StringToByteArray(
                    JsonConvert.SerializeObject(new AuthenticationRequest(mUserId, authenticationResponse)));
                IMessage authenticationMessage = new Message(Message.AUTHENTICATION_TYPE, authenticationData);
                AuthenticationResponse theAuthenticationResponse =
                    JsonConvert.DeserializeObject<AuthenticationResponse>(Encryption.ByteArrayToString(
                        mRequester.Request(authenticationMessage).Data));
                if (!theAuthenticationResponse.Status)
                {
                    throw new WsException("Authentication request failed");
                }

                mSessionId = theAuthenticationResponse.SessionId;
            }
            catch (Exception e)
            {
                string additional = "Failed to authenticate, State: " + progressInfo + " Details: " + e.Message;
                mLogger.Log("CONN", additional);
                // Logs under CONN and rethrows the original exception so callers still see the
                // failure; mSessionId keeps its earlier value.
                throw;
            }
        }

        public void Disconnect()
        {
            try
            {
                byte[] data = Encryption.StringToByteArray(JsonConvert.SerializeObject(new KillSessionRequest(mSessionId)));
                IMessage message = new Message(Message.KILL_SESSION_TYPE, data);
                KillSessionResponse killSessionResponse =
                    JsonConvert.DeserializeObject<KillSessionResponse>(Encryption.ByteArrayToString(mRequester.Request(message).Data));
                if (!killSessionResponse.Status)
                {
                    throw new WsException("Kill session request failed");
                }

                mSessionId = null;
            }
            catch (Exception e)
            {
                // Unlike Connect, failures here are only logged under DISC and not rethrown, so
                // callers cannot tell from this call whether the session was ended.
                string additional = "Failed to disconnect, Details: " + e.Message;
                mLogger.Log("DISC", additional);
            }
        }

        public string GetSessionId()
        {
            return mSessionId;
        }

        #endregion

        #region local methods

        /// <summary>
        /// For user u, realm R and password p, the inner value is H("u:R:p"), the same string
        /// Encryption.CreateHashedPassword returns. The answer is H("u:R:" + inner + ":" +
        /// H(nonce)), and every H is 64 upper-case hex characters.
        /// </summary>
        private string GetAuthenticationResponse(DigestResponse digestResponse)
        {
            string userPasswordRealmHash = Hash(mUserId + ":" + digestResponse.Realm + ":" + mPassword);
            return Hash(mUserId + ":" + digestResponse.Realm + ":" + userPasswordRealmHash + ":" + Hash(digestResponse.Nonce));
        }

        /// <summary>
        /// Works the same way as Encryption.HashSHA256: it takes the ISO-8859-1 bytes, computes
        /// SHA-256 and writes each of the 32 bytes as two upper-case hex digits. Characters outside
        /// ISO-8859-1 become '?' before hashing.
        /// </summary>
        private string Hash(string stringToHash)
        {
            byte[] bytes = mEncoding.GetBytes(stringToHash);
            byte[] hash = mSHA256.ComputeHash(bytes);

            StringBuilder stringBuilder = new StringBuilder();
            foreach (byte b in hash)
            {
                stringBuilder.AppendFormat("{0:X2}", b);
            }

            return stringBuilder.ToString();
        }

        #endregion
    }
}
