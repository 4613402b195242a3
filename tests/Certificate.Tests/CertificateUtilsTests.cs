/*
 * Exercises the certificate utilities against one CA and one issued localhost certificate that
 * xUnit builds once and shares. The tests parse the .NET certificates with BouncyCastle to check
 * signatures, issuer naming, key identifiers, basic constraints, extended key usage, alternative
 * names and validity, and they round-trip exports and store operations. Each test that writes to a
 * CurrentUser store removes what it added in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Mimera.Certificate.CertificateUtilities;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Xunit;

namespace Certificate.Tests
{
    /// <summary>One test CA and one localhost certificate issued by it (RSA key generation is slow).</summary>
    public class IssuedPair
    {
        public readonly X509Certificate2 Ca;
        public readonly X509Certificate2 Server;
        public readonly CertificateInput ServerInput;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "certificate-tests-" + Guid.NewGuid().ToString("N"));

        public IssuedPair()
        {
            Directory.CreateDirectory(Folder);
            Ca = CertificateUtils.CreateCertificateAuthorityCertificate("Test CA", "CN=Mimera Test CA", null, null, "ca-secret", 2);
            ServerInput = new CertificateInput
            {
                Strength = 2048, ValidYears = 1, FriendlyName = "localhost", Subject = "CN=localhost",
                SubjectAlternativeNames = new List<string> { "localhost" }, SubjectAlternativeIps = new List<string> { "127.0.0.1" },
                CertExtendedKeyUsage = new[] { KeyPurposeID.IdKPServerAuth },
                PrivateKeyPassword = "server-secret", KeyStorageFlags = X509KeyStorageFlags.Exportable,
                PublicCertificateFileNamePem = Path.Combine(Folder, "server.pem"),
                PublicCertificateFileNameDer = Path.Combine(Folder, "server.der"),
                PublicCertificateFileNamePfx = Path.Combine(Folder, "server.pfx"),
            };
            // The input also names the PEM, DER and PFX paths under Folder, which the export test
            // writes to.
            Server = CertificateUtils.IssueCertificate(Ca, ServerInput);
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one IssuedPair and pass it to every test of this class, so
    /// the slow key generation runs once.
    /// </summary>
    public class CertificateUtilsTests : IClassFixture<IssuedPair>
    {
        private readonly IssuedPair mPair;

        public CertificateUtilsTests(IssuedPair pair) => mPair = pair;

        /// <summary>
        /// Re-parses the DER bytes with BouncyCastle, whose certificate type exposes the extensions
        /// the checks read.
        /// </summary>
        private static Org.BouncyCastle.X509.X509Certificate Bc(X509Certificate2 cert) => new X509CertificateParser().ReadCertificate(cert.RawData);

        /// <summary>A3: CA and localhost certificate exported as PEM, DER and PFX, stored in, found in and removed from the stores.</summary>
        [Fact]
        public void A3_CaAndServerCertificate_ExportedStoredFoundRemoved()
        {
            CertificateUtils.ExportPemFile(mPair.Server, mPair.ServerInput);
            CertificateUtils.ExportDerFile(mPair.Server, mPair.ServerInput);
            CertificateUtils.ExportPfxFile(mPair.Server, mPair.ServerInput);
            string pem = File.ReadAllText(mPair.ServerInput.PublicCertificateFileNamePem);
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", pem);
            // Only the armor lines are stripped; Convert.FromBase64String skips the remaining line
            // breaks and whitespace.
            string body = pem.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "");
            Assert.Equal(mPair.Server.RawData, Convert.FromBase64String(body));
            Assert.Equal(mPair.Server.RawData, File.ReadAllBytes(mPair.ServerInput.PublicCertificateFileNameDer));
            // Loading from the same input must give back the certificate just exported, compared
            // by thumbprint.
            Assert.Equal(mPair.Server.Thumbprint, CertificateUtils.LoadCertificate(mPair.ServerInput).Thumbprint);

            try
            {
                CertificateUtils.StoreCertificate(mPair.Ca, StoreName.Root, StoreLocation.CurrentUser, false);
                CertificateUtils.StoreCertificate(mPair.Server, StoreName.My, StoreLocation.CurrentUser, true);
                Assert.Equal(mPair.Ca.RawData, CertificateUtils.FindCertificateInStore(mPair.Ca.Thumbprint.ToLowerInvariant(), StoreName.Root, StoreLocation.CurrentUser, false)?.RawData);
                Assert.Equal(mPair.Server.RawData, CertificateUtils.FindCertificateInStore(mPair.Server.Thumbprint, StoreName.My, StoreLocation.CurrentUser, true)?.RawData);
            }
            finally
            {
                CertificateUtils.RemoveCertificateFromStore(mPair.Ca.Thumbprint, StoreName.Root, StoreLocation.CurrentUser);
                CertificateUtils.RemoveCertificateFromStore(mPair.Server.Thumbprint.ToLowerInvariant(), StoreName.My, StoreLocation.CurrentUser);
            }
            Assert.Null(CertificateUtils.FindCertificateInStore(mPair.Ca.Thumbprint, StoreName.Root, StoreLocation.CurrentUser, false));
            Assert.Null(CertificateUtils.FindCertificateInStore(mPair.Server.Thumbprint, StoreName.My, StoreLocation.CurrentUser, true));
        }

        /// <summary>The issued certificate is signed by the CA and names it (DN, key id and serial) the way chain builders match it.</summary>
        [Fact]
        public void IssuedCertificate_ChainsToCa()
        {
            var ca = Bc(mPair.Ca);
            var server = Bc(mPair.Server);
            // BouncyCastle's Verify throws if the signature does not check out against the key, so
            // a bad signature fails the test.
            server.Verify(ca.GetPublicKey());
            ca.Verify(ca.GetPublicKey());
            Assert.Equal(ca.SubjectDN, server.IssuerDN);
            // The authority key id must equal the CA's subject key id, and its serial must equal
            // the CA's serial number.
            var aki = AuthorityKeyIdentifier.GetInstance(X509ExtensionUtilities.FromExtensionValue(server.GetExtensionValue(X509Extensions.AuthorityKeyIdentifier)));
            var ski = SubjectKeyIdentifier.GetInstance(X509ExtensionUtilities.FromExtensionValue(ca.GetExtensionValue(X509Extensions.SubjectKeyIdentifier)));
            Assert.Equal(ski.GetKeyIdentifier(), aki.GetKeyIdentifier());
            Assert.Equal(ca.SerialNumber, aki.AuthorityCertSerialNumber);
            // GetBasicConstraints is -1 for a certificate that is not a CA, and zero or more for
            // one that is.
            Assert.True(ca.GetBasicConstraints() >= 0);
            Assert.Equal(-1, server.GetBasicConstraints());
            Assert.Equal(new[] { KeyPurposeID.IdKPServerAuth.Id }, server.GetExtendedKeyUsage().Cast<string>());
            Assert.Null(ca.GetExtensionValue(X509Extensions.ExtendedKeyUsage));
            var names = server.GetSubjectAlternativeNames().Cast<System.Collections.IList>().Select(n => $"{n[0]}:{n[1]}");
            Assert.Equal(new[] { $"{GeneralName.DnsName}:localhost", $"{GeneralName.IPAddress}:#7f000001" }, names);
            // ValidYears = 1 gives a NotAfter exactly one year after NotBefore.
            Assert.Equal(server.NotBefore.AddYears(1), server.NotAfter);
        }

        /// <summary>A CA whose subject has more than a common name is named with its whole subject.</summary>
        [Fact]
        public void IssuedCertificate_NamesCaByItsWholeSubject()
        {
            // The subject has CN, O and C; the issued certificate's issuer must be all three, not
            // only the common name.
            var ca = CertificateUtils.CreateCertificateAuthorityCertificate("Test CA", "CN=Mimera Test CA, O=Mimera, C=SE", null, null, "ca-secret", 2);
            Assert.Equal(Bc(ca).SubjectDN, Bc(CertificateUtils.IssueCertificate(ca, mPair.ServerInput)).IssuerDN);
        }

        /// <summary>A self-signed certificate is its own issuer and no CA.</summary>
        [Fact]
        public void SelfSigned_IsOwnIssuerAndNotCa()
        {
            var cert = Bc(CertificateUtils.CreateSelfSignedCertificate("self", "CN=self.test", new[] { "self.test" }, null, null, "pw", 1));
            cert.Verify(cert.GetPublicKey());
            Assert.Equal(cert.SubjectDN, cert.IssuerDN);
            // -1 means the basic constraints do not mark it as a CA.
            Assert.Equal(-1, cert.GetBasicConstraints());
            Assert.Null(cert.GetExtensionValue(X509Extensions.ExtendedKeyUsage));
        }

        /// <summary>Removing or finding a certificate the store does not hold leaves the store as it was.</summary>
        [Fact]
        public void RemoveMissingCertificate_LeavesStore()
        {
            try
            {
                // The intermediate CA store is used here, apart from the Root and My stores the
                // export test writes to.
                CertificateUtils.StoreCertificate(mPair.Ca, StoreName.CertificateAuthority, StoreLocation.CurrentUser, false);
                // The server certificate was never stored here; removing it must not throw or
                // touch the CA.
                CertificateUtils.RemoveCertificateFromStore(mPair.Server.Thumbprint, StoreName.CertificateAuthority, StoreLocation.CurrentUser);
                Assert.Null(CertificateUtils.FindCertificateInStore(mPair.Server.Thumbprint, StoreName.CertificateAuthority, StoreLocation.CurrentUser, false));
                Assert.NotNull(CertificateUtils.FindCertificateInStore(mPair.Ca.Thumbprint, StoreName.CertificateAuthority, StoreLocation.CurrentUser, false));
            }
            finally
            {
                CertificateUtils.RemoveCertificateFromStore(mPair.Ca.Thumbprint, StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            }
        }
    }
}
