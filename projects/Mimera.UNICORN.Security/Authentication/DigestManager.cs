using System;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Caching;

namespace Mimera.UNICORN.Security.Authentication
{
    /// <summary>
    /// Managers digests.
    /// </summary>
    public class DigestManager : IDisposable
    {
        #region Fields

        /// <summary>
        /// A named cache keeps these entries apart from MemoryCache.Default. Keys are
        /// "userId:clientId".
        /// </summary>
        private readonly MemoryCache mDigests = new MemoryCache("Digests");

        /// <summary>
        /// The instance is shared and locked in Hash because concurrent ComputeHash calls on one
        /// HashAlgorithm are not supported.
        /// </summary>
        readonly SHA256 mSHA256 = SHA256.Create();
        /// <summary>
        /// ISO-8859-1 gives one byte per character. Characters outside Latin-1 become '?', so
        /// clients must encode the same way to get a matching hash.
        /// </summary>
        readonly Encoding mEncoding = Encoding.GetEncoding("iso-8859-1");

        #endregion

        #region Public methods

        /// <summary>
        /// Adds the digest.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="clientId">The client id.</param>
        /// <returns>The added digest</returns>
        public Digest AddDigest(User user, string clientId)
        {
            var digest = new Digest(user, clientId);

            var digestKey = getDigestKey(user, clientId);

            // Only one nonce is pending per user and client. Set replaces any earlier digest under
            // the key. After one minute the entry expires and ValidateDigest fails with
            // "Nonexistent digest".
            mDigests.Set(digestKey, digest, DateTimeOffset.Now.AddMinutes(1));

            return digest;
        }

        /// <summary>
        /// Removes a digest.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="clientId">The client id.</param>
        public void RemoveDigest(User user, string clientId)
        {
            var digestKey = getDigestKey(user, clientId);

            mDigests.Remove(digestKey);
        }

        /// <summary>
        /// Validates the digest.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="clientId">The client id</param>        
        /// <param name="hashedDigest">The hashed digest.</param>
        /// <exception cref="AuthenticationFailedException">Thrown in the event that the authentication failed</exception>
        public void ValidateDigest(User user, string clientId, string hashedDigest)
        {
            // Get digest
            var digestKey = getDigestKey(user, clientId);
            var digest = mDigests.Get(digestKey) as Digest;

            // Check if digest exists
            if (digest == null || clientId != digest.ClientId)
            {
                throw new AuthenticationFailedException("Nonexistent digest");
            }

            // Check if digest is valid
            var data = user.UserId + ":" + user.Realm + ":" + user.HashedPassword + ":" + Hash(digest.NonceValue);
            // Example: for user "u", realm "r" and hashed password "h", the input is "u:r:h:"
            // followed by the 64 hex characters of SHA-256(nonce). The client must send the result
            // as the same 64 upper case characters.
            var hashedData = Hash(data);
            // The comparison is ordinal and case-sensitive, so lower case hex fails.
            if (!hashedDigest.Equals(hashedData))
            {
                throw new AuthenticationFailedException("Invalid digest");
            }

            // Remove digest
            RemoveDigest(user, clientId);
        }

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

            byte[] hashedBytes;
            lock (mSHA256)
            {
                hashedBytes = mSHA256.ComputeHash(bytes);
            }

            var builder = new StringBuilder();

            foreach (var hashedByte in hashedBytes)
            {
                // X2 writes each byte as two upper case digits, e.g. 0x0A becomes "0A". SHA-256's
                // 32 bytes become 64 characters.
                builder.AppendFormat("{0:X2}", hashedByte);
            }            

            return builder.ToString();
        }


        /// <summary>        
        /// Gets the digest key.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="clientId">The client id.</param>
        /// <returns>The digest key.</returns>
        private static string getDigestKey(User user, string clientId) => user.UserId + ":" + clientId;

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
            if (disposing)
            {                
                mDigests.Dispose();
                mSHA256.Dispose();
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
