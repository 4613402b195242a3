using Mimera.UNICORN.Security.AuditLogging;
using System;


namespace Mimera.UNICORN.Security.Authentication
{
    /// <summary>
    /// This Is A Service Class That Manages Nonce/Session
    /// </summary>
    public class DigestAuthenticationService : IAuthenticationService, IDisposable
    {
        #region Fields

        private readonly UserManager mUserManager;
        private readonly SessionManager mSessionManager;
        private readonly DigestManager mDigestManager;

        private readonly IAuditLogger mLog;

        /// <summary>
        /// One lock serialises every public call, so the user, digest and session steps of one
        /// request never interleave with those of another.
        /// </summary>
        private readonly object mRequestLock = new object();

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance Of the <see cref="DigestAuthenticationService"/> class.
        /// </summary>
        /// <param name="auditLogger">An audit logger to be used by the service.</param>
        /// <param name="sessionKeepAliveTime">The time after which an idle session will timeout.</param>
        public DigestAuthenticationService(IAuditLogger auditLogger, int sessionKeepAliveTime)
        {
            // The managers are created and owned here. Dispose releases the session and digest
            // managers.
            mLog = auditLogger;

            mUserManager = new UserManager();
            // sessionKeepAliveTime is in seconds. SessionManager turns it into milliseconds.
            mSessionManager = new SessionManager(sessionKeepAliveTime);
            mDigestManager = new DigestManager();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a User To The User Store
        /// </summary>
        /// <param name="userId">User Identifier</param>
        /// <param name="realm">The Realm</param>
        /// <param name="hashedPassword">The Hashed Password</param>
        public void AddUser(string userId, string realm, string hashedPassword)
        {
            // Logging inside the lock keeps log lines in the same order as the changes they
            // report.
            lock (mRequestLock)
            {
                // Adds a user
                mUserManager.AddUser(userId, realm, hashedPassword);

                // Logs
                Log("User added: " + userId);
            }
        }

        /// <summary>
        /// Removes a User From The User Store
        /// </summary>
        /// <param name="userId">The User Id To Remove</param>
        public void RemoveUser(string userId)
        {
            lock (mRequestLock)
            {
                // Removes a user
                mUserManager.RemoveUser(userId);

                // Logs
                Log("User removed: " + userId);
            }
        }

        /// <summary>
        /// Gets The Realm For The User
        /// </summary>
        /// <param name="userId">The Id Of The User</param>
        /// <returns>The Realm Of The User</returns>
        public string GetRealm(string userId)
        {
            lock (mRequestLock)
            {
                return mUserManager.GetRealm(userId);
            }
        }

        /// <summary>
        /// Gets The Nonce 
        /// </summary>
        /// <param name="userId">The User Id</param>
        /// <returns>The Generated Nonce</returns>
        /// <exception cref="AuthenticationFailedException">Thrown When Authentication Fails</exception>
        public string GetNonceValue(string userId, string clientId)
        {
            lock (mRequestLock)
            {
                // The user is validated before AddDigest, so no nonce is stored for a user that
                // ValidateUser rejects. Only AuthenticationFailedException is logged. Other
                // exceptions pass through without a log line.
                try
                {
                    // Validate the user
                    var user = mUserManager.ValidateUser(userId);

                    // Add new Digest
                    var digest = mDigestManager.AddDigest(user, clientId);

                    // Logs
                    Log("Nonce created for user: " + userId);

                    return digest.NonceValue;
                }
                catch (AuthenticationFailedException e)
                {
                    // Logs
                    Log("Failed to create nonce for user: " + userId + " Reason: " + e.Message);
                    // A bare throw keeps the original stack trace for the caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets The Session Id
        /// </summary>
        /// <param name="userId">The User Id</param>        
        /// <param name="authenticationResponse">The Authentication Response</param>
        /// <returns>The Session Id</returns>
        /// <exception cref="AuthenticationFailedException">Thrown When Authentication Fails</exception>
        public string GetSession(string userId, string clientId, string authenticationResponse)
        {
            lock (mRequestLock)
            {
                try
                {
                    // Validate the user
                    var user = mUserManager.ValidateUser(userId);

                    // Validate the digest
                    mDigestManager.ValidateDigest(user, clientId, authenticationResponse);

                    // This is reached only after ValidateDigest succeeded, which also removed the
                    // digest. One nonce can therefore open at most one session.
                    var session = mSessionManager.AddSession(user, clientId);

                    // Logs
                    Log("Session created for user: " + userId);

                    return session.SessionId;
                }
                catch (AuthenticationFailedException e)
                {
                    // Logs
                    Log("Failed to create session for user: " + userId + " Reason: " + e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Validates The Session
        /// </summary>
        /// <param name="sessionId">The Session Id</param>
        /// <returns>The User Id For The Session Id</returns>
        public string ValidateSession(string sessionId, string clientId)
        {
            lock (mRequestLock)
            {
                try
                {
                    // A successful lookup has already moved the session's deadline forward before
                    // the user check below runs.
                    var session = mSessionManager.ValidateSession(sessionId, clientId);
                    // The user is checked on every call, so a rejection by ValidateUser also fails
                    // validation of an existing session.
                    mUserManager.ValidateUser(session.User.UserId);
                    return session.User.UserId;
                }
                catch (AuthenticationFailedException e)
                {
                    // Logs
                    Log("Failed to validate session, Reason: " + e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Checks To See If The Session Is Still Alive
        /// </summary>
        /// <param name="sessionId">The Session Id</param>
        /// <returns>True If The Session Is Still Alive</returns>
        public bool IsSessionAlive(string sessionId)
        {
            lock (mRequestLock)
            {
                // True only means the session is still stored. The client id is not checked and
                // the keep-alive is not extended.
                return mSessionManager.IsSessionAlive(sessionId);
            }
        }

        /// <summary>
        /// Subscribes the specified session event handler.
        /// </summary>
        /// <param name="sessionEventHandler">The session event handler.</param>
        public void SubscribeForSessionEvents(ISessionEvents sessionEventHandler)
        {
            lock (mRequestLock)
            {
                // Handlers are called later on separate threads, not under this lock.
                mSessionManager.SubscribeForSessionEvents(sessionEventHandler);
            }
        }

        /// <summary>
        /// Unsubscribes the specified session event handler.
        /// </summary>
        /// <param name="sessionEventHandler">The session event handler.</param>
        public void UnsubscribeForSessionEvents(ISessionEvents sessionEventHandler)
        {
            lock (mRequestLock)
            {
                mSessionManager.UnsubscribeForSessionEvents(sessionEventHandler);
            }
        }

        /// <summary>
        /// Kills a session.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="clientId">The client id.</param>
        public void KillSession(string sessionId, string clientId)
        {
            lock (mRequestLock)
            {
                // Throws AuthenticationFailedException if the id is unknown or belongs to another
                // client. This path writes no log line.
                mSessionManager.RemoveSession(sessionId, clientId);
            }
        }

        #endregion

        #region Helper methods

        private void Log(string message)
        {
            // Every entry from this service uses the prefix "Authentication".
            mLog.Log("Authentication", message);
        }

        #endregion

        #region IDisposable members

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // This class has no finalizer, so only Dispose() calls this, always with true.
            if (disposing)
            {
                mSessionManager.Dispose();
                mDigestManager.Dispose();
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
