using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Mimera.GatewayCoreConfiguration.Validate.Signing
{
    /// <summary>Signature Helper Utility</summary>
    public static class SignatureHelper
    {
        /// <summary>Signature Helper and Certificate Utility constants</summary>
        private const string CertificateOrganization = "Mimera Sweden AB";
        private const string DevelopmentCertificateThumbprint = "e6023ae8ec46d4d6a2872d1a92afaec57d5a833a";

        /// <summary>Property to mark signed files as either success or fail</summary>
        public static IList<string> IsSignedValidationResult { get; set; }

        /// <summary> Determines if the passed file is signed by Mimera </summary>
        /// <param name="fileName"></param>
        /// <param name="grantDeveloperCertificate">True if developer should have developer certificate granted else false.</param>
        /// <returns>True if the file is signed by Mimera Sweden</returns>
        public static bool IsSignedByMimera(string fileName, bool grantDeveloperCertificate)
        {
            // SignatureHelper.IsSignedValidationResult gets reset in the Validator.Validate method.
            if (IsSignedValidationResult == null){ IsSignedValidationResult = new List<string>(); }

            // Distinguish the reason for rejection of the file. Because the validation might "fail" even if the file exists
            if (!File.Exists(fileName))
            {
                // A missing file gets its own message so it is not reported as unsigned.
                IsSignedValidationResult.Add($"REJECTED file: {fileName} does not exist.");
                return false;
            }
            var fileSignatureHandler = new FileSignatureHandler(fileName);
            // The organization must match ignoring case; a signed file from any other organization
            // falls through to the development-certificate check.
            if (fileSignatureHandler.IsSigned && String.Equals(fileSignatureHandler.Organization, CertificateOrganization, StringComparison.OrdinalIgnoreCase))
            {
                IsSignedValidationResult.Add($"APPROVED file: {fileSignatureHandler.File} from organization \"{fileSignatureHandler.Organization}\".");
                return true;
            }

            // The development certificate CAN be temporarily acceptable for test environments but NEVER for a production site even if set to true
            // as an apropriate CUT should always be generated for a production environment.
            if (fileSignatureHandler.IsSigned & grantDeveloperCertificate)
            {
                // Approval here needs only some certificate in the chain to match the development
                // thumbprint, ignoring case; the organization is not checked, and this is reached
                // only when the organization match above failed.
                if (fileSignatureHandler.CertificationPath.Any(thumbprint => String.Equals(thumbprint, DevelopmentCertificateThumbprint, StringComparison.OrdinalIgnoreCase)))
                {
                    IsSignedValidationResult.Add($"APPROVED file: {fileSignatureHandler.File} from organization \"{fileSignatureHandler.Organization}\" with DEVELOPMENT CERTIFICATE.");
                    return true;
                }
            }

            // Every call adds exactly one message, so the list grows by one entry per checked file
            // until it is reset elsewhere.
            IsSignedValidationResult.Add(fileSignatureHandler.IsSigned ?
                $"REJECTED file: {fileSignatureHandler.File} from organization \"{fileSignatureHandler.Organization}\" with certificate path {String.Join(", ", fileSignatureHandler.CertificationPath)}."
                : $"REJECTED file: {fileSignatureHandler.File} file wasn't signed or certificate validation failed.");
            return false;
        }

        /// <summary>Retrieves and builds a string builder from the details regarding the success or failure of Signature Validation</summary>
        /// <returns>Returns a string builder, if there is an error creating the string builder the result will be an empty string</returns>
        public static string GetIsSignedValidationResult()
        {
            // Any exception while building, such as the list changing during the foreach, is
            // swallowed and gives an empty string.
            try
            {
                // A null or empty list yields an empty string instead of an empty banner block.
                if (IsSignedValidationResult != null && IsSignedValidationResult.Count != 0)
                {
                    var isSignedValidationResult = new StringBuilder();
                    isSignedValidationResult.AppendLine();
                    isSignedValidationResult.AppendLine("########################  Mimera Gateway file signature/certificate info:");
                    foreach (var message in IsSignedValidationResult)
                    {
                        isSignedValidationResult.AppendLine(message);
                    }
                    // Append rather than AppendLine, so the result ends without a trailing
                    // newline.
                    isSignedValidationResult.Append("########################  === (end-of-info) ===");
                    return isSignedValidationResult.ToString();
                }
            }
            catch (Exception)
            {
                // if anything goes awry simply return an empty string, we don't want to error out
            }
            return string.Empty;
        }

    }
}
