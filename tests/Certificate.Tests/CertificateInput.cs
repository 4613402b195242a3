/*
 * Plain settable properties implementing ICertificateInput, which the tests fill to describe a
 * certificate to issue and where to export it; Algorithm, Issuer and PrivateKeyFileName are left
 * unset by every test shown.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Mimera.Certificate.CertificateUtilities;
using Org.BouncyCastle.Asn1.X509;

namespace Certificate.Tests
{
    /// <summary>The inputs the library reads (the callers in CADashboard fill such a class).</summary>
    public class CertificateInput : ICertificateInput
    {
        /// <summary>
        /// Left unset it is DefaultKeySet (zero); IssuedPair asks for Exportable.
        /// </summary>
        public X509KeyStorageFlags KeyStorageFlags { get; set; }
        public string Algorithm { get; set; }
        public int Strength { get; set; }
        public int ValidYears { get; set; }
        public string FriendlyName { get; set; }
        public string Issuer { get; set; }
        public string Subject { get; set; }
        public List<string> SubjectAlternativeNames { get; set; }
        public List<string> SubjectAlternativeIps { get; set; }
        public string PrivateKeyPassword { get; set; }
        public string PrivateKeyFileName { get; set; }
        public string PublicCertificateFileNamePem { get; set; }
        public string PublicCertificateFileNameDer { get; set; }
        public string PublicCertificateFileNamePfx { get; set; }
        public KeyPurposeID[] CertExtendedKeyUsage { get; set; }
    }
}
