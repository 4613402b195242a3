namespace Mimera.UNICORN.Security.Authentication
{
    /// <summary>
    /// Represents the digest (nonce) handed to a user on one client for one login.
    /// </summary>
    public class Digest
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Digest"/> class with a new, random nonce.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="clientId">The client id.</param>
        public Digest(User user, string clientId)
        {
            User = user;
            ClientId = clientId;
            // The nonce comes from the same generator as session ids: 32 random bytes written as
            // 64 upper case hex characters. Each Digest gets a fresh one.
            NonceValue = Session.CreateRandomValue();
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
        /// Gets the nonce value.
        /// </summary>
        /// <value>The nonce value.</value>
        public string NonceValue { get; }

        #endregion
    }
}
