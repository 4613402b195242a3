using System.Security.Cryptography;
using System.Text;

namespace Mimera.UNICORN.Security.Authentication
{
    /// <summary>
    /// The response hashes UserId, Realm and HashedPassword, joined by colons, together with the
    /// hex hash of the nonce.
    /// </summary>
    public class AuthenticationClient
    {
        #region Fields

        /// <summary>
        /// One hash instance is reused for every call, so calls to Hash on the same client must not
        /// overlap.
        /// </summary>
        private readonly SHA256 mSHA256 = SHA256.Create();
        /// <summary>
        /// Each character becomes one byte. The other side must hash with the same encoding, or the
        /// responses will not match.
        /// </summary>
        private readonly Encoding mEncoding = Encoding.GetEncoding("iso-8859-1");

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticationClient"/> class.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <param name="realm">The realm.</param>
        /// <param name="hashedPassword">The hashed password.</param>
        public AuthenticationClient(string userId, string realm, string hashedPassword)
        {
            UserId = userId;
            Realm = realm;
            HashedPassword = hashedPassword;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the session id.
        /// </summary>
        /// <value>The session id.</value>
        public string SessionId { get; set; }

        /// <summary>
        /// Gets the user id.
        /// </summary>
        /// <value>The user id.</value>
        public string UserId { get; }

        /// <summary>
        /// Gets the realm.
        /// </summary>
        /// <value>The realm.</value>
        public string Realm { get; }

        /// <summary>
        /// Gets the hashed password.
        /// </summary>
        /// <value>The hashed password.</value>
        public string HashedPassword { get; }


        #endregion

        #region Public methods

        /// <summary>
        /// Gets the authentication response.
        /// </summary>
        /// <param name="nonceValue">Value of the nonce.</param>
        /// <returns>
        /// The authentication response.
        /// </returns>
        public string GetAuthenticationResponse(string nonceValue)
            => Hash(UserId + ":" + Realm + ":" + HashedPassword + ":" + Hash(nonceValue));

        #endregion

        #region Helper methods

        /// <summary>
        /// Hashes the message.
        /// </summary>
        /// <param name="stringToHash">The message to hash.</param>
        /// <returns>The hashed message.</returns>
        private string Hash(string stringToHash)
        {
            var bytes = mEncoding.GetBytes(stringToHash);

            var hashedBytes = mSHA256.ComputeHash(bytes);

            var builder = new StringBuilder();
            foreach (var hashedByte in hashedBytes)
            {
                // This writes two uppercase hex digits per byte, so the 32-byte SHA-256 digest
                // always gives a 64-character string.
                builder.AppendFormat("{0:X2}", hashedByte);
            }

            return builder.ToString();
        }

        #endregion
    }
}
