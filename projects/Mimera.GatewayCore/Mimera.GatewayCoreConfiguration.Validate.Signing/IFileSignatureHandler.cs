/*
 * Describes read-only signature details for one file: whether it is signed and timestamped, the
 * certificate's subject name fields, its issuer, its validity dates and its certification path.
 */
using System;
using System.Collections.Generic;

namespace Mimera.GatewayCoreConfiguration.Validate.Signing
{
    /// <summary>
    /// Interface for File Signature handling
    /// </summary>
    public interface IFileSignatureHandler
    {
        string File { get; }

        bool IsSigned { get; }

        bool IsSignedWithTimestamp { get; }

        string CommonName { get; }

        string OrganizationUnit { get; }

        string Organization { get; }

        string Locality { get; }

        string State { get; }

        string CountryCode { get; }

        string Issuer { get; }

        string Product { get; }

        /// <summary>
        /// CreationDate and ExpirationDate are DateTime values, while Timestamp below is a string.
        /// </summary>
        DateTime CreationDate { get; }

        DateTime ExpirationDate { get; }

        string Timestamp { get; }

        List<String> CertificationPath { get; }
    }
}
