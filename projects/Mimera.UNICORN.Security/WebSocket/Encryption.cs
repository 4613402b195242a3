using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Mimera.UNICORN.Security.WebSocket
{
    /// <summary>
    /// Utility class providing some methods that might be useful when working with
    /// passwords and some encryption-related task.
    /// </summary>
    public class Encryption
    {
        /// <summary>
        /// Size in bytes of the random salt that leads each encrypted string.
        /// </summary>
        private const int SaltSize = 16;

        /// <summary>
        /// PBKDF2 (SHA-256) iteration count of the key derivation.
        /// </summary>
        private const int Iterations = 100000;

        /// <summary>
        /// Encryption class should not be instantiated.
        /// </summary>
        private Encryption()
        {
        }

        /// <summary>
        /// Method that receives a userid, password and realm for a user and returns
        /// the hash.
        /// </summary>
        /// <param name="userId">the userid</param>
        /// <param name="realm">the realm</param>
        /// <param name="password">the password</param>
        /// <returns>The SHA-256 code for the userid:realm:password string.</returns>
        public static string CreateHashedPassword(string userId, string realm, string password)
        {
            // The fields are joined as userId:realm:password in this order. WsClientSupport builds
            // the same string with the same encoding and hex format, so changing the order,
            // separator or encoding makes this value differ from the one the client computes.
            return HashSHA256(userId + ":" + realm + ":" + password);
        }

        /// <summary>
        /// Returns the SHA-256 hash of the supplied string, encoded as ISO-8859-1.
        /// </summary>
        /// <param name="stringToHash">the string to return the hash for</param>
        /// <returns>the SHA-256 code for the supplied string as upper case hex</returns>
        public static string HashSHA256(string stringToHash)
        {
            SHA256 sha256 = SHA256.Create();
            // ISO-8859-1 gives one byte per character, and characters above U+00FF have no byte of
            // their own. Both sides of any comparison must hash with this same encoding.
            byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(stringToHash);
            byte[] hash = sha256.ComputeHash(bytes);

            StringBuilder stringBuilder = new StringBuilder();
            foreach (byte b in hash)
            {
                // X2 writes two upper-case hex digits per byte, so the 32-byte digest becomes a
                // 64-character string. A comparison with lower-case hex from elsewhere fails
                // unless it ignores case.
                stringBuilder.AppendFormat("{0:X2}", b);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Method that takes a string as input and encodes it as BASE64.
        /// </summary>
        /// <param name="stringToEncode">the string to be encoded using BASE64</param>
        /// <returns>a BASE64 encoded string</returns>
        public static string EncodeBase64(string stringToEncode)
        {
            // This round-trips with DecodeBase64 only for text whose characters all lie in
            // ISO-8859-1.
            return Convert.ToBase64String(Encoding.GetEncoding("iso-8859-1").GetBytes(stringToEncode));
        }

        /// <summary>
        /// Method that takes a BASE64 string as input and decodes it.
        /// </summary>
        /// <param name="stringToDecode">the string to be decoded using BASE64</param>
        /// <returns>a BASE64 decoded string</returns>
        public static string DecodeBase64(string stringToDecode)
        {
            Encoding encoding = Encoding.GetEncoding("iso-8859-1");
            // Input that is not valid Base64 throws FormatException, and null throws
            // ArgumentNullException.
            byte[] bytes = Convert.FromBase64String(stringToDecode);
            return encoding.GetString(bytes);
        }

        /// <summary>
        /// Convert a string to an byte[] using ISO-8859-1 encoding
        /// </summary>
        public static byte[] StringToByteArray(string stringToConvert)
        {
            // There is one byte per character, so the array length equals the string length.
            // ByteArrayToString reverses this for characters up to U+00FF.
            return Encoding.GetEncoding("iso-8859-1").GetBytes(stringToConvert);
        }

        /// <summary>
        /// Convert byte[] to a string using ISO-8859-1 encoding
        /// </summary>
        public static string ByteArrayToString(byte[] byteArrayToConvert)
        {
            return Encoding.GetEncoding("iso-8859-1").GetString(byteArrayToConvert);
        }

        /// <summary>
        /// Encrypt the provided string using the AES standard and RFC 2898.
        /// </summary>
        /// <param name="stringToEncrypt">The string to encrypt.</param>
        /// <returns>The encrypted string or NULL in case of error.</returns>
        public static string EncryptRfc2898(string stringToEncrypt)
        {
            // This uses a built-in key. Text encrypted here can be read back only by the
            // one-argument DecryptRfc2898, or by the two-argument form given the same key.
            return EncryptRfc2898("ENCRYPTION_KEY_PLACEHOLDER", stringToEncrypt);
        }

        /// <summary>
        /// Encrypt the provided string using the AES standard and RFC 2898.
        /// </summary>
        /// <param name="encryptionKey">The encryption key in clear text.</param>
        /// <param name="stringToEncrypt">The string to encrypt.</param>
        /// <returns>The encrypted string or NULL in case of error.</returns>
        public static string EncryptRfc2898(string encryptionKey, string stringToEncrypt)
        {
            try
            {
                // Convert the stringToEncrypt to a byte array.
                byte[] cleartextBytes = Encoding.Unicode.GetBytes(stringToEncrypt);

                // A new random salt and IV for each encryption; both lead the encrypted bytes.
                byte[] salt = new byte[SaltSize];
                // Because the salt and IV are random, encrypting the same text twice gives
                // different output. Comparing ciphertexts cannot tell whether two plaintexts are
                // equal.
                using (RandomNumberGenerator randomNumberGenerator = RandomNumberGenerator.Create())
                {
                    randomNumberGenerator.GetBytes(salt);
                }

                using (Aes aesAlg = Aes.Create())
                {
                    using (Rfc2898DeriveBytes rfc2898DeriveBytes =
                           new Rfc2898DeriveBytes(encryptionKey, salt, Iterations, HashAlgorithmName.SHA256))
                    {
                        // Asking for 32 bytes selects AES-256. Decryption must derive with the
                        // same length, iteration count and SHA-256, or it gets a different key.
                        aesAlg.Key = rfc2898DeriveBytes.GetBytes(32);
                        // Aes.Create defaults to CBC with PKCS7 padding, so the ciphertext length
                        // is the cleartext length rounded up to the next multiple of 16.
                        aesAlg.GenerateIV();

                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            // The output layout is a 16-byte salt, then a 16-byte IV, then the
                            // ciphertext, and DecryptRfc2898 reads at these offsets. For example,
                            // "abcde" is 10 bytes in UTF-16 and pads to 16, giving 48 bytes and 64
                            // Base64 characters.
                            memoryStream.Write(salt, 0, salt.Length);
                            memoryStream.Write(aesAlg.IV, 0, aesAlg.IV.Length);
                            using (CryptoStream cryptoStream =
                                   new CryptoStream(memoryStream, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(cleartextBytes, 0, cleartextBytes.Length);
                                // Closing writes the final padded block, so reading memoryStream
                                // before this would lose it. ToArray still works after the
                                // CryptoStream has closed the MemoryStream.
                                cryptoStream.Close();
                            }

                            return Convert.ToBase64String(memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Every failure, including a null input or key, returns null instead of throwing,
                // so callers must check for null.
                return null;
            }
        }

        /// <summary>
        /// Decrypt the provided string using the AES standard and RFC 2898.
        /// </summary>
        /// <param name="stringToDecrypt">The string to decrypt.</param>
        /// <returns>The decrypted string or NULL in case of error.</returns>
        public static string DecryptRfc2898(string stringToDecrypt)
        {
            return DecryptRfc2898("ENCRYPTION_KEY_PLACEHOLDER", stringToDecrypt);
        }

        /// <summary>
        /// Decrypt the provided string using the AES standard and RFC 2898.
        /// </summary>
        /// <param name="encryptionKey">The encryption key in clear text.</param>
        /// <param name="stringToDecrypt">The string to decrypt.</param>
        /// <returns>The decrypted string or NULL in case of error.</returns>
        public static string DecryptRfc2898(string encryptionKey, string stringToDecrypt)
        {
            try
            {
                // Convert the stringToDecrypt from base 64 to byte array.
                byte[] cipherTextBytes = Convert.FromBase64String(stringToDecrypt);

                using (Aes aesAlg = Aes.Create())
                {
                    // The first SaltSize bytes are the salt written by EncryptRfc2898.
                    using (Rfc2898DeriveBytes rfc2898DeriveBytes =
                           new Rfc2898DeriveBytes(encryptionKey, cipherTextBytes.Take(SaltSize).ToArray(), Iterations, HashAlgorithmName.SHA256))
                    {
                        aesAlg.Key = rfc2898DeriveBytes.GetBytes(32);
                        // Bytes 16 to 31 are the IV, and 16 is the AES block size.
                        aesAlg.IV = cipherTextBytes.Skip(SaltSize).Take(16).ToArray();

                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            using (CryptoStream cryptoStream =
                                   new CryptoStream(memoryStream, aesAlg.CreateDecryptor(), CryptoStreamMode.Write))
                            {
                                // The ciphertext starts at byte 32. Input shorter than 32 bytes
                                // throws here or earlier and ends as null.
                                cryptoStream.Write(cipherTextBytes, SaltSize + 16, cipherTextBytes.Length - SaltSize - 16);
                                cryptoStream.Close();
                            }

                            // The bytes are decoded as UTF-16 to mirror the Encoding.Unicode used
                            // in EncryptRfc2898.
                            return Encoding.Unicode.GetString(memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, such as from bad Base64 or a failed padding check, ends here as
                // null.
                return null;
            }
        }
    }
}
