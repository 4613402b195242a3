/*
 * Carries the settings that IssueCertificate, the export methods and LoadCertificate read: key
 * size, validity, names, extended key usages, PFX password, storage flags and output paths.
 */
using Org.BouncyCastle.Asn1.X509;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Mimera.Certificate.CertificateUtilities
{
    public interface ICertificateInput
    {
        X509KeyStorageFlags KeyStorageFlags { get; set; }
        string Algorithm { get; set; }
        /// <summary>
        /// The RSA modulus size in bits, which IssueCertificate passes to GenerateKeyPair.
        /// </summary>
        int Strength { get; set; }
        int ValidYears { get; set; }
        string FriendlyName { get; set; }
        string Issuer { get; set; }
        string Subject { get; set; }
        List<string> SubjectAlternativeNames { get; set; }
        List<string> SubjectAlternativeIps { get; set; }
        string PrivateKeyPassword { get; set; }
        string PrivateKeyFileName { get; set; }
        string PublicCertificateFileNamePem { get; set; }
        string PublicCertificateFileNameDer { get; set; }
        string PublicCertificateFileNamePfx { get; set; }
        KeyPurposeID[] CertExtendedKeyUsage { get; set; }
    }
}
