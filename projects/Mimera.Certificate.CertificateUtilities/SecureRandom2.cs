/*
 * Turns bytes from a new RNGCryptoServiceProvider into random values, reading eight bytes as a
 * double or four as an unsigned integer, with a new provider on each call.
 */
using System;
using System.Security.Cryptography;

namespace Mimera.Certificate.CertificateUtilities
{
    internal class SecureRandom2
    {
        private static Double GetSecureRandomDouble()
        {
            var rng = new RNGCryptoServiceProvider();
            var buffer = new byte[8];
            rng.GetBytes(buffer);
            return BitConverter.ToDouble(buffer, 0);
        }

        private static uint GetSecureRandomUInt()
        {
            var rng = new RNGCryptoServiceProvider();
            var buffer = new byte[4];
            rng.GetBytes(buffer);
            return BitConverter.ToUInt32(buffer, 0);
        }
    }
}
