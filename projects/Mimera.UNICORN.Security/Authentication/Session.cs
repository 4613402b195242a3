using System.Security.Cryptography;
using System.Text;

namespace Mimera.UNICORN.Security.Authentication
{
    /// <summary>
    /// Represents a session of a logged-in user on one client.
    /// </summary>
    public class Session
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Session"/> class with a new, random session id.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="clientId">The client id.</param>
        /// <param name="aliveUntilTime">The session clock time (milliseconds) until which the session is alive.</param>
        public Session(User user, string clientId, ulong aliveUntilTime)
        {
            // AliveUntilTime is the only mutable property. SessionManager moves it forward on each
            // successful validation.
            User = user;
            ClientId = clientId;
            AliveUntilTime = aliveUntilTime;
            SessionId = CreateRandomValue();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the user.
        /// </summary>
        /// <value>The user.</value>
        public User User { get; }

        /// <summary>
        /// Gets the client id.
        /// </summary>
        /// <value>The client id.</value>
        public string ClientId { get; }

        /// <summary>
        /// Gets the session id.
        /// </summary>
        /// <value>The session id.</value>
        public string SessionId { get; }

        /// <summary>
        /// Gets or sets the session clock time (milliseconds) until which the session is alive.
        /// </summary>
        /// <value>The alive until time.</value>
        public ulong AliveUntilTime { get; set; }

        #endregion

        #region Helper methods

        /// <summary>
        /// Creates an unguessable value: 32 bytes from a cryptographic random number generator, as upper case hex.
        /// </summary>
        /// <returns>The random value.</returns>
        internal static string CreateRandomValue()
        {
            // 32 bytes become 64 upper case hex characters, e.g. byte 0x0A becomes "0A".
            var bytes = new byte[32];
            // A new generator is created and disposed on each call, so nothing is shared between
            // threads.
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            var builder = new StringBuilder();
            foreach (var randomByte in bytes)
            {
                builder.AppendFormat("{0:X2}", randomByte);
            }

            return builder.ToString();
        }

        #endregion
    }
}
