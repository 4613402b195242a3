using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Mimera.GatewayCoreConfiguration.Validate.Security;
using Mimera.GatewayCoreConfiguration.Validate.Security.SecurityWinTrust;

namespace Mimera.GatewayCoreConfiguration.Validate.Signing
{
    /// <summary>Handling of certificates attached to [signed] files</summary>
    public class FileSignatureHandler : IFileSignatureHandler
    {
        /// <summary>Compiled Regular Expression for fetching signature/certificate information</summary>
#pragma warning disable S4823
        readonly static Regex mRegexSignInfo = new Regex(@"(?<key>[^=]+)=(?:""(?<value>[^""]+)""|(?<value>[^,]+))(?:,\s+)?", RegexOptions.Compiled | RegexOptions.ExplicitCapture);
#pragma warning restore S4823

        /// <summary>File to be checked for signatures</summary>
        public string File { get; private set; }

        /// <summary>Filter to signed libraries only</summary>
        public bool IsSigned { get; private set; }

        /// <summary>Filter to signed libraries only</summary>
        public bool IsSignedWithTimestamp { get; private set; }

        /// <summary>Common Name - signature property</summary>
        public string CommonName { get; private set; }

        /// <summary>Organization Unit - signature property</summary>
        public string OrganizationUnit { get; private set; }

        /// <summary>Organization - signature property</summary>
        public string Organization { get; private set; }

        /// <summary>Locality - signature property</summary>
        public string Locality { get; private set; }

        /// <summary>state - signature property</summary>
        public string State { get; private set; }

        /// <summary>Country Code - signature property</summary>
        public string CountryCode { get; private set; }

        /// <summary>Issuer</summary>
        public string Issuer { get; private set; }

        /// <summary>Product - signature property</summary>
        public string Product { get; private set; }

        /// <summary>Creation date - signature property</summary>
        public DateTime CreationDate { get; private set; }

        /// <summary>Expiration date - signature property</summary>
        public DateTime ExpirationDate { get; private set; }

        /// <summary>Timestamp - signature property</summary>
        public string Timestamp { get; private set; }

        /// <summary>Collection of certificate thumbprints</summary>
        public List<string> CertificationPath { get; private set; }

        /// <summary>Constructor with all default properties reset</summary>
        [SuppressMessage("Mimera - Ignore", "S3217", Justification = "Rules not applicable for constructor.")]
        public FileSignatureHandler(string file)
        {
            // File is set before the try block, so it survives when a CryptographicException
            // resets every other property.
            File = file;
            IsSigned = false;
            IsSignedWithTimestamp = false;
            X509Certificate x509 = null;
            X509Certificate2 cert = null;
            try
            {
                string error;
                // Is the file signed by a valid source
                IsSigned = CheckIfSigned(file, out error);
                if (IsSigned)
                {
                    // This throws CryptographicException when the file has no embedded
                    // certificate. The catch below handles that.
                    x509 = X509Certificate.CreateFromSignedFile(file);
                    cert = new X509Certificate2(x509.Handle);
                    ParseCertificate(cert);
                    // GetTimeStamp returns an empty string on any failure, so a missing or
                    // unreadable timestamp never fails construction.
                    Timestamp = GetTimeStamp(file);
                    // If we have a string, it is timestamped
                    if (!string.IsNullOrEmpty(Timestamp))
                    {
                        IsSignedWithTimestamp = true;
                    }
                }
                return;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // we must make sure none of the signature properties are set
                ResetProperties();
                return;
            }
            finally
            {
                // Both certificate objects are disposed on every path, including the return inside
                // the catch.
                x509?.Dispose();
                cert?.Dispose();
            }
        }

        /// <summary>Reset all properties to default properties</summary>
        private void ResetProperties()
        {
            IsSigned = false;
            IsSignedWithTimestamp = false;
            CommonName = string.Empty;
            OrganizationUnit = string.Empty;
            Organization = string.Empty;
            Locality = string.Empty;
            State = string.Empty;
            CountryCode = string.Empty;
            Issuer = string.Empty;
            Product = string.Empty;
            CreationDate = DateTime.Now;
            ExpirationDate = DateTime.Now;
            Timestamp = string.Empty;
            CertificationPath = new List<string>();
        }

        /// <summary>Get the properties of the signing certificate</summary>
        /// <param name="x509"></param>
        private void ParseCertificate(X509Certificate2 x509)
        {
            //note that there can be fake extended x509 properties associated with a "dll", those are not valid
            var subjectInfo = ParseSubjectAndIssuerInfo(x509.Subject);

            // TryGetValue leaves the variable null when the key is missing. An absent field
            // therefore becomes null, not string.Empty as after ResetProperties.
            subjectInfo.TryGetValue("CN", out string commonName);
            subjectInfo.TryGetValue("OU", out string organizationUnit);
            subjectInfo.TryGetValue("O", out string organization);
            subjectInfo.TryGetValue("L", out string locality);
            subjectInfo.TryGetValue("S", out string state);
            subjectInfo.TryGetValue("C", out string countryCode);

            CommonName = commonName;
            OrganizationUnit = organizationUnit;
            Organization = organization;
            Locality = locality;
            State = state;
            CountryCode = countryCode;

            // Issuer is read from the issuer's O and Product from the issuer's CN, not from the
            // subject.
            var issuerInfo = ParseSubjectAndIssuerInfo(x509.Issuer);
            issuerInfo.TryGetValue("O", out string issuer);
            issuerInfo.TryGetValue("CN", out string product);

            Issuer = issuer;
            Product = product;
            CreationDate = x509.NotBefore;
            ExpirationDate = x509.NotAfter;
            CertificationPath = new List<string>();

            using (var chain = X509Chain.Create())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // An unknown root is accepted, so a chain ending in a private root still lists its
                // thumbprints. When Build returns false, CertificationPath stays empty.
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                if (chain.Build(x509))
                {
                    // Null or empty thumbprints are dropped, and the rest keep the chain's order,
                    // starting with the signing certificate.
                    CertificationPath.AddRange(chain.ChainElements.OfType<X509ChainElement>().Select(x => x.Certificate?.Thumbprint).Where(x => !string.IsNullOrEmpty(x)));
                }
            }
        }

        /// <summary>Parse X509 subject properties</summary>
        /// <param name="subject"></param>
        private static Dictionary<string, string> ParseSubjectAndIssuerInfo(string subject)
        {
            var result = new Dictionary<string, string>();
            // Example: CN=Build Signer, O="Example, Inc", C=SE gives CN "Build Signer", O
            // "Example, Inc" and C "SE". A quoted value may contain commas. An empty string gives
            // an empty dictionary.
            var match = mRegexSignInfo.Match(subject);
            while (match.Success)
            {
                // For a repeated key such as several OU entries, the first one wins.
                if (!result.ContainsKey(match.Groups["key"].Value))
                {
                    result.Add(match.Groups["key"].Value, match.Groups["value"].Value);
                }
                match = match.NextMatch();
            }
            return result;
        }

        /// <summary>Check for properties local to the signing certificate</summary>
        /// <param name="file">Target file to check</param>
        /// <returns>Returns the timestamp if it was found, else string.empty.</returns>
        private string GetTimeStamp(string file)
        {
            var timestamp = string.Empty;
            try
            {
                // IsTimestamped wraps every failure in Win32Exception, so this catch covers any
                // error while reading the timestamp.
                if (IsTimestamped(file, out timestamp))
                {
                    return timestamp;
                }
            }
            catch (Win32Exception)
            {
                Timestamp = string.Empty;
            }
            return timestamp;
        }

        /// <summary>Check if file was timestamped</summary>
        /// <param name="filename">File name to validate</param>
        /// <param name="timeStamp">Output timestamp if any were found else string.empty</param>
        /// <returns>Returns true if file was timestamped else false.</returns>
        private static bool IsTimestamped(string filename, out string timeStamp)
        {
            timeStamp = string.Empty;
            try
            {
                var msgAndCertEncodingType = 0;
                var msgContentType = 0;
                var formatType = 0;
                var certStore = IntPtr.Zero;
                var msg = IntPtr.Zero;
                var context = IntPtr.Zero;
                // The path goes to the native API as an unmanaged UTF-16 string. On success, msg
                // holds the file's signed message.
                if (!WinCrypt.CryptQueryObject(1,
                    Marshal.StringToHGlobalUni(filename),
                    16382,
                    14,
                    0,
                    out msgAndCertEncodingType,
                    out msgContentType,
                    out formatType,
                    ref certStore,
                    ref msg,
                    ref context))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                var vSize = 0;
                // This first call passes no buffer and only reports the needed size in vSize. The
                // second call fills a buffer of that size.
                if (!WinCrypt.CryptMsgGetParam(msg, 29, 0, IntPtr.Zero, ref vSize))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                var pfBuffer = new byte[vSize];
                if (!WinCrypt.CryptMsgGetParam(msg, 29, 0, pfBuffer, ref vSize))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var signedCms = new SignedCms();
                // Decoding the raw message bytes lets the managed SignedCms walk the signers and
                // their counter-signers.
                signedCms.Decode(pfBuffer);

                foreach (var signerInfo in signedCms.SignerInfos)
                {
                    foreach (var attrib in signerInfo.UnsignedAttributes)
                    {
                        // if oid is that of a nested signature, this method searches
                        // for the countersignature containing a timestamp
                        if (attrib.Oid.Value == WinCrypt.szOID_RSA_counterSign)
                        {
                            foreach (var si in signerInfo.CounterSignerInfos)
                            {
                                foreach (var attribute in si.SignedAttributes)
                                {
                                    if (attribute.Oid.Value == WinCrypt.szOID_RSA_signingTime)
                                    {
                                        // The cast assumes the first value is a Pkcs9SigningTime.
                                        // Any other type throws InvalidCastException, which the
                                        // catch below wraps.
                                        var signingTime = (Pkcs9SigningTime)attribute.Values[0];
                                        // The invariant culture keeps the text the same whatever
                                        // the machine's locale.
                                        timeStamp = signingTime.SigningTime.ToString(CultureInfo.InvariantCulture);
                                    }
                                }
                            }
                            // This returns true at the first counter-signature attribute, even if
                            // no signing time was found. In that case timeStamp stays empty and
                            // IsSignedWithTimestamp stays false.
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure leaves this method as a Win32Exception, with the original
                // exception kept as the inner exception.
                throw new Win32Exception($"{nameof(FileSignatureHandler)} - an exception was caught in method {nameof(IsTimestamped)}", e);
            }
            // This is reached only when no signer carries a counter-signature attribute.
            return false;
        }

        /// <summary>Check the file signature</summary>
        /// <param name="filename">The name of the file to validate signature for</param>
        /// <param name="errorMessage">Error message returned by Win32 API</param>
        /// <returns>Returns true if the file could be validated as "trusted" else false.</returns>
        private static bool CheckIfSigned(string filename, out string errorMessage)
        {
            errorMessage = "";
            // The using block frees the unmanaged path copy once verification returns.
            using (var data = new WinTrustData(filename))
            {
                data.UIChoice = WinTrustDataUiChoice.None;
                data.UIContext = WinTrustDataUiContext.Execute;
                data.RevocationChecks = WinTrustDataRevocationChecks.WholeChain;
                data.StateAction = WinTrustDataStateAction.Verify;
                data.ProvFlags = WinTrustDataProvFlags.RevocationCheckNone;

                // The most typical way of signing any file is to use the Authenticode protocol, which tells us that we should use the WINTRUST_ACTION_GENERIC_VERIFY_V2
                var result = WinTrust.WinVerifyTrust(new IntPtr(-1), new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}"), data);
                // Only status 0 counts as signed. Any other status, such as an untrusted root or
                // an altered file, returns false.
                if ((uint)result == 0)
                {
                    errorMessage = null;
                    return true;
                }
            }
            return false;
        }
    }
}
