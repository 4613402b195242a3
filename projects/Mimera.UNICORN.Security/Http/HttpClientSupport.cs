using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Mimera.UNICORN.Security.AuditLogging;
using Newtonsoft.Json;

namespace Mimera.UNICORN.Security.Http
{
    /// <summary>
    /// Features that are public APIs
    /// </summary>
    public class HttpClientSupport : IHttpClientSupport
    {
        // header strings
        private const string AUTHORIZATION_HEADER = "Authorization";

        // request members
        private readonly string mUserId;
        private readonly string mPassword;
        private readonly string mDigestUrl;
        private readonly string mAuthenticateUrl;
        private readonly string mKillSessionUrl;
        private readonly IAuditLogger mLogger;

        // return values
        private string mSessionId;

        // cryptography
        private readonly SHA256 mSHA256 = SHA256.Create();
        /// <summary>
        /// Hash inputs are encoded as ISO-8859-1, so both sides must hash the same bytes for the
        /// responses to match.
        /// </summary>
        private readonly Encoding mEncoding = Encoding.GetEncoding("iso-8859-1");

        /// <summary>
        /// Creates an HTTP wrapper
        /// </summary>
        public HttpClientSupport(string userId, string password, string digestUrl, string authenticateUrl, string killSessionUrl, IAuditLogger logger)
        {
            mUserId = userId;
            mPassword = password;
            mDigestUrl = digestUrl;
            mAuthenticateUrl = authenticateUrl;
            mKillSessionUrl = killSessionUrl;
            mLogger = logger;
        }

        /// <summary>
        /// Adds custom session header to request message
        /// </summary>
        public void AddSessionHeader(WebRequest request)
        {
            // session header
            request.Headers.Add(Session.SESSION_ID_HEADER, mSessionId);
        }

        /// <summary>
        /// Adds custom session header to request message
        /// </summary>
        public void AddSessionHeader(HttpRequestMessage request)
        {
            // session header
            request.Headers.Add(Session.SESSION_ID_HEADER, mSessionId);
        }

        /// <summary>
        /// Runs the authentication handshake to establish a session
        /// </summary>
        public void Connect()
        {
            // These record the step that was running, so the log shows whether the digest fetch or
            // the authentication failed.
            string state = "";
            string url = "";

            // authenticate
            try
            {
                // retrieve the digest
                state = "fetching digest";
                url = mDigestUrl;
                Digest digest = GetDigest();

                // authenticate with digest
                state = "authenticating";
                url = mAuthenticateUrl;
                Session response = Authenticate(digest);
                // This is set only after both requests succeed. On any failure, mSessionId keeps
                // its previous value.
                mSessionId = response.SessionId;
            }
            catch (WebException e)
            {
                // WebException.Status separates timeouts, name resolution and protocol errors, so
                // it is logged in addition to the message.
                string details = "Failed to authenticate, URL:" + url + " State: " + state + " Status:" + e.Status.ToString() + " Details:" + e.Message;
                mLogger.Log("CONN", details);
                // The exception is rethrown after logging, so callers still see the failure with
                // its original stack trace.
                throw;
            }
            catch (Exception e)
            {
                string details = "Failed to authenticate, URL:" + url + " State: " + state + " Details:" + e.Message;
                mLogger.Log("CONN", details);
                throw;
            }
        }

        /// <summary>
        /// Terminates the connection to the device
        /// </summary>
        public void Disconnect()
        {
            // Failures here are logged but never rethrown, so Disconnect is usable during cleanup.
            string state = "";
            string url = "";

            // disconnect
            try
            {
                state = "killing session";
                url = mKillSessionUrl;
                KillSession();
            }
            catch (WebException e)
            {
                string details = "Failed to disconnect, URL:" + url + " State: " + state + " Status:" + e.Status.ToString() + " Details:" + e.Message;
                mLogger.Log("DISC", details);
            }
            catch (Exception e)
            {
                string details = "Failed to disconnect, URL:" + url + " State: " + state + " Details:" + e.Message;
                mLogger.Log("DISC", details);
            }

            // session is closed, whether it worked or not
            mSessionId = null;
        }

        /// <summary>
        /// Retrieves the digest from the device
        /// </summary>
        private Digest GetDigest()
        {
            // The header is "Digest username=<user>". The server splits it on ' ' and '=', so the
            // user id must contain neither.
            WebRequest request = WebRequest.Create(mDigestUrl);
            request.Method = "GET";
            request.ContentType = "application/json";

            // authorization header
            request.Headers.Add(AUTHORIZATION_HEADER, Digest.DIGEST_KEY + " " + Digest.USERNAME_KEY + "=" + mUserId);

            // issue GET request to URL
            string response;
            using (WebResponse webResponse = request.GetResponse())
            {
                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    // The body is read fully before the response and stream are disposed.
                    response = reader.ReadToEnd();
                }
            }

            // response content is a JSON string
            return JsonConvert.DeserializeObject<Digest>(response);
        }

        /// <summary>
        /// Authenticates with digest, extracts token, returns as session Id
        /// </summary>
        private Session Authenticate(Digest digest)
        {
            // The header becomes "Digest <user>:<64 hex chars>". The server splits on ':', so the
            // user id must not contain one.
            string authenticationResponse = GetAuthenticationResponse(digest);

            // url for authenticating
            WebRequest request = WebRequest.Create(mAuthenticateUrl);
            request.Method = "GET";
            request.ContentType = "application/json";

            // create header with authentication response
            request.Headers.Add(AUTHORIZATION_HEADER, Digest.DIGEST_KEY + " " + mUserId + ":" + authenticationResponse);

            // issue GET request to URL
            string response;
            using (WebResponse webResponse = request.GetResponse())
            {
                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                }
            }

            // response content is a Session ID
            return JsonConvert.DeserializeObject<Session>(response);
        }

        /// <summary>
        /// Kills a session by Id
        /// </summary>
        private void KillSession()
        {
            // url for killing the session
            WebRequest request = WebRequest.Create(mKillSessionUrl);
            // This sends mSessionId, so it must run before Disconnect clears it.
            request.Method = "GET";
            request.ContentType = "application/json";

            // session header
            AddSessionHeader(request);

            // issue GET request to URL
            using (WebResponse webResponse = request.GetResponse())
            {
                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    // The body is drained and discarded. Only success or a thrown exception
                    // matters.
                    reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Computes the response to the digest challenge
        /// </summary>
        private string GetAuthenticationResponse(Digest digest)
        {
            // HA1 = SHA256(user:realm:password)
            string h1 = Hash(mUserId + ":" + digest.Realm + ":" + mPassword);

            // HA2 = SHA256(user:realm:HA1:SHA256(nonce))
            string h2 = Hash(mUserId + ":" + digest.Realm + ":" + h1 + ":" + Hash(digest.Nonce));

            // Only this 64-character hex value is sent. The password itself never leaves the
            // client.
            return h2;
        }

        /// <summary>
        /// Compute SHA256 hash, convert to hexadecimal string representation
        /// </summary>
        private string Hash(string stringToHash)
        {
            // A null input, such as a digest without a nonce, throws here.
            byte[] toBeHashed = mEncoding.GetBytes(stringToHash);
            byte[] hash = mSHA256.ComputeHash(toBeHashed);

            StringBuilder sb = new StringBuilder();
            foreach (byte character in hash)
            {
                // X2 gives two uppercase digits per byte, e.g. 10 -> "0A". SHA256's 32 bytes
                // therefore always yield 64 characters.
                sb.AppendFormat("{0:X2}", character);
            }

            return sb.ToString();
        }
    }
}
