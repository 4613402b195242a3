/*
 * Creates RSA X.509 certificates with BouncyCastle, turns them into .NET X509Certificate2 objects,
 * and moves them between files and X509Store certificate stores. Each of the three creation paths
 * (issued, CA, self-signed) draws one SecureRandom, generates a key pair and a serial number, and
 * passes them with the issuer data to GenerateCertificate. GenerateCertificate adds the standard
 * extensions and signs with the issuer's private key. ConvertCertificate then round-trips the
 * result through an in-memory PKCS#12 blob, so the returned object carries its private key. Export
 * methods write PEM, DER or PFX to paths taken from ICertificateInput, and LoadCertificate reads
 * the PFX back with that input's password and storage flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace Mimera.Certificate.CertificateUtilities
{
    public static class CertificateUtils
    {
        #region PEM file

        /// <summary>
        /// Exports the public key of a certificate in PEM format.
        /// </summary>
        /// <param name="aCert"></param>
        /// <param name="aCertificateInput"></param>
        public static void ExportPemFile(X509Certificate2 aCert, ICertificateInput aCertificateInput)
        {
            // The PEM text holds only the public certificate and never the private key;
            // File.WriteAllText overwrites any existing file at the PEM path.
            string szPemFile = ConvertCertificateToPem(aCert);
            File.WriteAllText(aCertificateInput.PublicCertificateFileNamePem, szPemFile);
        }

        /// <summary>
        /// Coverts a certificate into a string suitable for use in a HTTPS message body.
        /// </summary>
        /// <param name="aCert"></param>
        /// <returns></returns>
        private static string ConvertCertificateToPem(X509Certificate2 aCert)
        {
            var builder = new StringBuilder();
            builder.AppendLine("-----BEGIN CERTIFICATE-----");
            // Export(Cert) yields the DER bytes, and InsertLineBreaks wraps the Base64 text at 76
            // characters; the marker lines around it let PEM readers find the block.
            builder.AppendLine(Convert.ToBase64String(aCert.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
            builder.AppendLine("-----END CERTIFICATE-----");
            return builder.ToString();
        }


        #endregion
        #region DER file

        /// <summary>
        /// Exports the public key of a certificate in DER format.
        /// </summary>
        /// <param name="aCert"></param>
        /// <param name="aCertificateInput"></param>
        public static void ExportDerFile(X509Certificate2 aCert, ICertificateInput aCertificateInput)
        {
            byte[] der = aCert.Export(X509ContentType.Cert);
            // FileMode.Create replaces an existing file, so an earlier DER export at the same path
            // is truncated rather than appended to.
            using (FileStream fs = new FileStream(aCertificateInput.PublicCertificateFileNameDer, FileMode.Create, FileAccess.ReadWrite))
            {
                fs.Write(der, 0, der.Length);
            }
        }


        #endregion

        #region PFX file

        /// <summary>
        /// Export a certificate and private key in pfx format.
        /// </summary>
        /// <param name="aCert"></param>
        /// <param name="aCertificateInput"></param>
        public static void ExportPfxFile(X509Certificate2 aCert, ICertificateInput aCertificateInput)
        {
            // The PFX is encrypted with PrivateKeyPassword; certificates returned by
            // ConvertCertificate are loaded Exportable, so their private key can be written out
            // here.
            byte[] pfx = aCert.Export(X509ContentType.Pfx, aCertificateInput.PrivateKeyPassword);
            File.WriteAllBytes(aCertificateInput.PublicCertificateFileNamePfx, pfx);
        }

        #endregion

        #region Key store

        /// <summary>
        /// Load an exported private key and public certificate from file.
        /// Should be loaded with the MachineKeySet flag to persist the private key.
        /// </summary>
        /// <param name="aCertificateInput"></param>
        /// <returns></returns>
        public static X509Certificate2 LoadCertificate(ICertificateInput aCertificateInput)
        {
            // Reads the PFX written by ExportPfxFile, so PrivateKeyPassword must match the one
            // used at export; KeyStorageFlags decides where the private key is kept.
            return new X509Certificate2(aCertificateInput.PublicCertificateFileNamePfx, aCertificateInput.PrivateKeyPassword, aCertificateInput.KeyStorageFlags);
        }

        /// <summary>
        /// Stores a certificate into the specified certificate store.
        /// </summary>
        /// <param name="aCert"></param>
        /// <param name="storeName"></param>
        /// <param name="storeLocation"></param>
        /// <param name="includePrivateKey"></param>
        public static void StoreCertificate(X509Certificate2 aCert, StoreName storeName, StoreLocation storeLocation, bool includePrivateKey)
        {
            X509Certificate2 certificate = aCert;

            if (!includePrivateKey)
            {
                // Round-tripping through a public-only DER export yields a new object without the
                // private key, so only the public certificate reaches the store.
                certificate = new X509Certificate2(aCert.Export(X509ContentType.Cert));
            }

            X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
        }

        /// <summary>
        /// Finds a certificate in the given store.  Thumbprint search is case insensitive.
        /// </summary>
        /// <param name="aThumbprint"></param>
        /// <param name="storeName"></param>
        /// <param name="storeLocation"></param>
        /// <param name="includePrivateKey"></param>
        /// <returns></returns>
        public static X509Certificate2? FindCertificateInStore(string aThumbprint, StoreName storeName, StoreLocation storeLocation, bool includePrivateKey)
        {
            X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);

            foreach (X509Certificate2 certificate in store.Certificates)
            {
                // Invariant culture with IgnoreCase lets a thumbprint given in lower case match
                // the upper-case hex that the Thumbprint property returns.
                if (string.Compare(certificate.Thumbprint, aThumbprint, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.IgnoreCase) == 0)
                {
                    // The first match is returned; further copies with the same thumbprint are
                    // ignored.
                    return certificate;
                }
            }
            store.Close();
            // null means no certificate in the store had that thumbprint.
            return null;
        }

        /// <summary>
        /// Removes an existing certificate from a given store.
        /// </summary>
        /// <param name="aThumbprint"></param>
        /// <param name="storeName"></param>
        /// <param name="storeLocation"></param>
        public static void RemoveCertificateFromStore(string aThumbprint, StoreName storeName, StoreLocation storeLocation)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);

            X509Certificate2? toRemove = null;
            foreach (X509Certificate2 certificate in store.Certificates)
            {
                // Only the first certificate whose thumbprint matches is removed; a later
                // duplicate stays in the store.
                if (string.Compare(certificate.Thumbprint, aThumbprint, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.IgnoreCase) == 0)
                {
                    toRemove = certificate;
                    break;
                }
            }

            // An unknown thumbprint is not an error; the store is simply left unchanged.
            if (toRemove != null)
            {
                store.Remove(toRemove);
            }
        }

        #endregion

        #region Certificate

        /// <summary>
        /// Issues a certificate using the supplied issuer certificate.
        /// </summary>
        /// <param name="aIssuerCertificate"></param>
        /// <param name="aCertificateInput"></param>
        /// <returns></returns>
        public static X509Certificate2 IssueCertificate(X509Certificate2 aIssuerCertificate, ICertificateInput aCertificateInput)
        {
            // One SecureRandom feeds key generation, the serial number, signing and the PKCS#12
            // encryption for this certificate.
            var random = GetSecureRandom();
            var subjectKeyPair = GenerateKeyPair(random, aCertificateInput.Strength);
            // The issuer certificate must carry its private key, for example one loaded from a
            // PFX, because that key signs the new certificate.
            var issuerKeyPair = DotNetUtilities.GetKeyPair(aIssuerCertificate.PrivateKey);
            var subjectSerialNumber = GenerateSerialNumber(random);
            // .NET returns serial bytes least significant first, while BouncyCastle's BigInteger
            // reads most significant first, so the array is reversed; for example, bytes {0x34,
            // 0x12} become {0x12, 0x34}, the value 0x1234.
            var issuerSerialNumber = new BigInteger(aIssuerCertificate.GetSerialNumber().Reverse().ToArray());
            // Using the issuer's subject DN as the new issuer name is what links the new
            // certificate to its issuer in a chain.
            string issuerName = DotNetUtilities.FromX509Certificate(aIssuerCertificate).SubjectDN.ToString();

            // false marks the new certificate as an end entity rather than a CA in its basic
            // constraints.
            var certificate = GenerateCertificate(random, 
                aCertificateInput.Subject, 
                subjectKeyPair,
                subjectSerialNumber, 
                aCertificateInput.SubjectAlternativeNames.ToArray(),
                aCertificateInput.SubjectAlternativeIps.ToArray(),
                issuerName,
                issuerKeyPair,
                issuerSerialNumber,
                false, 
                aCertificateInput.CertExtendedKeyUsage,
                aCertificateInput.ValidYears);
            return ConvertCertificate(certificate, aCertificateInput.FriendlyName, subjectKeyPair, random, aCertificateInput.PrivateKeyPassword);
        }

        /// <summary>
        /// Generates a new CA certificate.
        /// </summary>
        /// <param name="friendlyName"></param>
        /// <param name="subjectName"></param>
        /// <param name="subjectAlternativeNames"></param>
        /// <param name="subjectAlternativeIps"></param>
        /// <param name="password"></param>
        /// <param name="validYears"></param>
        public static X509Certificate2 CreateCertificateAuthorityCertificate(string friendlyName, string subjectName, string[] subjectAlternativeNames, string[] subjectAlternativeIps, string password, int validYears)
        {
            // Passing null usages makes GenerateCertificate leave out the extended key usage
            // extension entirely.
            return CreateCertificateAuthorityCertificate(friendlyName, subjectName, subjectAlternativeNames, subjectAlternativeIps, null, password, validYears);
        }

        /// <summary>
        /// Generates a new CA certificate.
        /// </summary>
        /// <param name="friendlyName"></param>
        /// <param name="subjectName"></param>
        /// <param name="subjectAlternativeNames"></param>
        /// <param name="subjectAlternativeIps"></param>
        /// <param name="usages"></param>
        /// <param name="password"></param>
        /// <param name="validYears"></param>
        public static X509Certificate2 CreateCertificateAuthorityCertificate(string friendlyName, string subjectName, string[] subjectAlternativeNames, string[] subjectAlternativeIps, KeyPurposeID[] usages, string password, int validYears)
        {
            // Issuer name, key pair and serial all equal the subject's, so the certificate is
            // signed with its own private key and its authority key identifier points at itself;
            // the key size is fixed at 2048 bits.
            string issuerName = subjectName;
            var random = GetSecureRandom();
            var subjectKeyPair = GenerateKeyPair(random, 2048);
            var issuerKeyPair = subjectKeyPair;
            var subjectSerialNumber = GenerateSerialNumber(random);
            var issuerSerialNumber = subjectSerialNumber;

            // true sets the critical basic constraint that marks this certificate as a certificate
            // authority.
            var certificate = GenerateCertificate(random, subjectName, subjectKeyPair, subjectSerialNumber, subjectAlternativeNames, subjectAlternativeIps, issuerName, issuerKeyPair, issuerSerialNumber, true, usages, validYears);
            return ConvertCertificate(certificate, friendlyName, subjectKeyPair, random, password);
        }

        /// <summary>
        /// Generates a new self-signed certificate.
        /// </summary>
        /// <param name="friendlyName"></param>
        /// <param name="subjectName"></param>
        /// <param name="subjectAlternativeNames"></param>
        /// <param name="subjectAlternativeIps"></param>
        /// <param name="usages"></param>
        /// <param name="password"></param>
        /// <param name="validYears"></param>
        public static X509Certificate2 CreateSelfSignedCertificate(string friendlyName, string subjectName, string[] subjectAlternativeNames, string[] subjectAlternativeIps, KeyPurposeID[] usages, string password, int validYears)
        {
            // Built like the CA certificate above except that it is flagged as not a CA, so
            // validators will not accept it as the issuer of other certificates.
            string issuerName = subjectName;
            var random = GetSecureRandom();
            var subjectKeyPair = GenerateKeyPair(random, 2048);
            var issuerKeyPair = subjectKeyPair;
            var subjectSerialNumber = GenerateSerialNumber(random);
            var issuerSerialNumber = subjectSerialNumber;

            var certificate = GenerateCertificate(random, subjectName, subjectKeyPair, subjectSerialNumber, subjectAlternativeNames, subjectAlternativeIps, issuerName, issuerKeyPair, issuerSerialNumber, false, usages, validYears);
            return ConvertCertificate(certificate, friendlyName, subjectKeyPair, random, password);
        }

        private static Org.BouncyCastle.X509.X509Certificate GenerateCertificate(SecureRandom random, string subjectName, AsymmetricCipherKeyPair subjectKeyPair, BigInteger subjectSerialNumber, string[] subjectAlternativeNames, string[] subjectAlternativeIps, string issuerName, AsymmetricCipherKeyPair issuerKeyPair, BigInteger issuerSerialNumber, bool isCertificateAuthority, KeyPurposeID[] usages, int validYears)
        {
            // Every certificate gets an authority key identifier, a subject key identifier and
            // basic constraints; extended key usage and subject alternative names are added only
            // when their inputs are non-empty.
            var certificateGenerator = new X509V3CertificateGenerator();

            certificateGenerator.SetSerialNumber(subjectSerialNumber);

            // Signature Algorithm
            certificateGenerator.SetSignatureAlgorithm("SHA256WithRSA");

            // X509Name parses a comma-separated DN string such as "CN=host, O=Example" into its
            // attribute sequence.
            var issuerDN = new X509Name(issuerName);
            certificateGenerator.SetIssuerDN(issuerDN);

            // Issuer and Subject Name
            var subjectDN = new X509Name(subjectName);
            certificateGenerator.SetSubjectDN(subjectDN);

            // Valid For
            var notBefore = DateTime.UtcNow.Date;
            // For example, validYears 2 gives a notAfter at midnight on the same calendar day two
            // years later; AddYears moves a leap day to the 28th when the target year has none.
            var notAfter = notBefore.AddYears(validYears);

            certificateGenerator.SetNotBefore(notBefore);
            certificateGenerator.SetNotAfter(notAfter);

            // Subject Public Key
            certificateGenerator.SetPublicKey(subjectKeyPair.Public);

            // The authority key identifier is built from the issuer's key, name and serial, which
            // for self-signed and CA certificates are the subject's own.
            AddAuthorityKeyIdentifier(certificateGenerator, issuerDN, issuerKeyPair, issuerSerialNumber);
            AddSubjectKeyIdentifier(certificateGenerator, subjectKeyPair);
            AddBasicConstraints(certificateGenerator, isCertificateAuthority);

            if (usages != null && usages.Any())
            {
                AddExtendedKeyUsage(certificateGenerator, usages);
            }
            // Either list alone is enough, because AddSubjectAlternativeNames skips whichever one
            // is null.
            if((subjectAlternativeNames != null && subjectAlternativeNames.Any())
                || (subjectAlternativeIps != null && subjectAlternativeIps.Any()))
            {
                AddSubjectAlternativeNames(certificateGenerator, subjectAlternativeNames, subjectAlternativeIps);
            }

            // Generating Certificate
            return certificateGenerator.Generate(issuerKeyPair.Private, random);
        }

        #endregion

        #region Utilities/Shortcuts

        public static string GetFullyQualifiedDomainName()
        {
            // Workaround for FQDN usage: the Uri parser converts the hostname to lowercase
            string hostName = Dns.GetHostName().ToLower();
            // DomainName is the machine's DNS suffix; when it is empty, the result ends in a bare
            // dot, for example "host.".
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            return hostName + "." + domain;
        }

        /// <summary>
        /// Return the host name in a windows/dns compatible way, i.e. lower case
        /// </summary>
        /// <returns></returns>
        public static string GetHostName()
        {
            return Dns.GetHostName().ToLower();
        }

        public static List<string> GetHostIpAddresses()
        {
            List<string> ipList = new List<string>();
            // Resolves the machine's own name through DNS and keeps only IPv4 addresses, in the
            // order the resolver returns them; IPv6 entries are dropped.
            foreach(var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if( ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipList.Add(ip.ToString());
                }
            }
            return ipList;
        }

        public static string GetDomainWildcard()
        {
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            // For example, domain "corp.example" gives "*.corp.example", a name that covers one
            // label below the domain.
            return "*." + domain;
        }

        /// <summary>
        /// CryptoApiRandomGenerator draws its bytes from the .NET cryptographic generator, and each
        /// call creates a separate instance.
        /// </summary>
        public static SecureRandom GetSecureRandom() => new SecureRandom(new CryptoApiRandomGenerator());

        public static BigInteger GenerateSerialNumber(SecureRandom random)
        {
            // Both bounds are inclusive, so the serial lies in 1 to 2^63−1: it is never zero or
            // negative and fits in eight bytes.
            return BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(Int64.MaxValue), random);
        }

        public static AsymmetricCipherKeyPair GenerateKeyPair(SecureRandom random, int strength)
        {
            // strength is the RSA modulus size in bits, for example 2048; BouncyCastle's default
            // public exponent is used.
            KeyGenerationParameters keyGenerationParameters = new KeyGenerationParameters(random, strength);
            var keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(keyGenerationParameters);
            return keyPairGenerator.GenerateKeyPair();
        }

        private static void AddAuthorityKeyIdentifier(X509V3CertificateGenerator certificateGenerator, X509Name issuerDN, AsymmetricCipherKeyPair issuerKeyPair, BigInteger issuerSerialNumber)
        {
            // The key identifier comes from the issuer's public key info, and the issuer name and
            // serial are added so the extension names the signer in both forms; it is marked
            // non-critical.
            var authorityKeyIdentifierExtension =
                new AuthorityKeyIdentifier(
                    SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(issuerKeyPair.Public),
                    new GeneralNames(new GeneralName(issuerDN)),
                    issuerSerialNumber);
            certificateGenerator.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id,
                false, authorityKeyIdentifierExtension);
        }
        private static void AddSubjectAlternativeNames(X509V3CertificateGenerator certificateGenerator, IEnumerable<string> subjectAlternativeNames, IEnumerable<string> subjectAlternativeIps)
        {
            // DNS names are added before IP addresses, and each group keeps its input order in the
            // extension.
            var subjectAlternativeNamesExtension = new List<Asn1Encodable>();
            if(subjectAlternativeNames != null)
            {
                foreach (var subjectAlternativeName in subjectAlternativeNames)
                {
                    subjectAlternativeNamesExtension.Add(new GeneralName(GeneralName.DnsName, subjectAlternativeName));
                }
            }
            if (subjectAlternativeIps != null)
            {
                foreach (var subjectAlternativeIp in subjectAlternativeIps)
                {
                    subjectAlternativeNamesExtension.Add(new GeneralName(GeneralName.IPAddress, subjectAlternativeIp));
                }
            }
            var subjectAlternativeNamesSequence = new DerSequence(subjectAlternativeNamesExtension.ToArray());
            // The extension is non-critical, and GenerateCertificate calls this only when at least
            // one name or address exists, so the sequence is never empty.
            certificateGenerator.AddExtension(X509Extensions.SubjectAlternativeName.Id, false, subjectAlternativeNamesSequence);
        }
        private static void AddExtendedKeyUsage(X509V3CertificateGenerator certificateGenerator, KeyPurposeID[] usages)
        {
            // The given purposes, for example KeyPurposeID.IdKPServerAuth, go into a non-critical
            // extension.
            certificateGenerator.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, new ExtendedKeyUsage(usages));
        }

        private static void AddBasicConstraints(X509V3CertificateGenerator certificateGenerator, bool isCertificateAuthority)
        {
            // Basic constraints is marked critical, so verifiers that do not understand it must
            // reject the certificate; no path length limit is set.
            certificateGenerator.AddExtension(X509Extensions.BasicConstraints.Id, true, new BasicConstraints(isCertificateAuthority));
        }

        private static void AddSubjectKeyIdentifier(X509V3CertificateGenerator certificateGenerator, AsymmetricCipherKeyPair subjectKeyPair)
        {
            var subjectKeyIdentifierExtension = new SubjectKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(subjectKeyPair.Public));
            certificateGenerator.AddExtension(X509Extensions.SubjectKeyIdentifier.Id, false, subjectKeyIdentifierExtension);
        }

        private static X509Certificate2 ConvertCertificate(Org.BouncyCastle.X509.X509Certificate certificate, string friendlyName, AsymmetricCipherKeyPair subjectKeyPair, SecureRandom random, string password)
        {
            // Routing the BouncyCastle certificate and key through a PKCS#12 store yields an
            // X509Certificate2 that carries the private key; friendlyName becomes the alias of
            // both entries.
            var store = new Pkcs12Store();

            var certificateEntry = new X509CertificateEntry(certificate);

            store.SetCertificateEntry(friendlyName, certificateEntry);

            // The key entry's chain holds only the new certificate, so issuer certificates are not
            // included in the blob.
            store.SetKeyEntry(friendlyName, new AsymmetricKeyEntry(subjectKeyPair.Private),
                new[] { certificateEntry });

            var stream = new MemoryStream();
            // password must not be null because ToCharArray is called on it; the same password
            // decrypts the blob below.
            store.Save(stream, password.ToCharArray(), random);

            // Exportable lets ExportPfxFile write the key out later, and PersistKeySet keeps the
            // imported key in the key store rather than deleting it when the object is disposed.
            return new X509Certificate2(stream.ToArray(),
                                    password,
                                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }

        #endregion
    }
}
