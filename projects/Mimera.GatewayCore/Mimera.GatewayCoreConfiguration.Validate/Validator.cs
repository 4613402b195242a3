using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.PDC.Exceptions;
using GatewayDeploymentException = Mimera.GatewayCore.PDC.Exceptions.GatewayConfigurationException; // the deployment exception joined to the PDC configuration exception
using Mimera.GatewayCoreConfiguration.DocumentManager;
using Mimera.GatewayCoreConfiguration.Validate.Signing;

namespace Mimera.GatewayCoreConfiguration.Validate
{
    /// <summary>Mimera Gateway Core file signature checker and version validator</summary>
    public sealed class Validator : IValidator, IDisposable
    {
        /// <summary>Mimera Gateway Core Log appender</summary>
        private readonly ILogger mCoreLog;

        /// <summary>Mimera Gateway Document Manager</summary>
        private readonly IDocumentManager mDocumentManager;

        /// <summary>True if developer should generate certificate else false</summary>
        private readonly bool mGrantDeveloperCertificate;

        /// <summary>If True, the instance has been disposed</summary>
        private bool mDisposed;

        /// <summary>Synchronization object for dispose request</summary>
        private object DisposeLock { get; } = new object();

        /// <summary>Validator Constructor</summary>
        /// <param name="documentManager">Mimera Gateway Document Manager</param>
        /// <param name="coreLog">Mimera Gateway Core Log appender</param>
        /// <param name="grantDeveloperCertificate">True if developer should have developer certificate granted else false.</param>
        public Validator(IDocumentManager documentManager, ILogger coreLog, bool grantDeveloperCertificate)
        {
            mDocumentManager = documentManager;
            mCoreLog = coreLog;
            mGrantDeveloperCertificate = grantDeveloperCertificate;
        }

        /// <summary>Validates that the libraryFile exists, is the expected version, and was signed by Mimera</summary>
        /// <param name="item">Gateway Deployment Configuration item</param>
        /// <param name="libraryFiles">List of library files to validate</param>
        /// <para>Returns True if the file is found, is the expected version, and the signature is valid, else False</para>
        public bool Validate(GatewayItem item, IList<string> libraryFiles)
        {
            // Any exception raised in this block leaves the method as a GatewayFatalErrorException
            // logged at Critical. That includes the ObjectDisposedException and the missing-items
            // exception below, so callers never see those types directly.
            try
            {
                if (IsDisposed) { throw new ObjectDisposedException($"{nameof(Validator)}.{nameof(Validate)}()"); }

                // A null list is a plain failure. An empty list passes: no file fails the
                // signature check and the version loop has nothing to compare.
                if (libraryFiles == null)
                {
                    return false;
                }
                // This check runs before any signature is read, so a missing item list fails the
                // call even when every file is signed.
                if (mDocumentManager.DeploymentItems == null)
                {
                    throw new GatewayDeploymentException("No deployment items configured.");
                }

                // reset SignatureHelper.IsSignedValidationResult property in order to track failures or successes 
                SignatureHelper.IsSignedValidationResult = new List<string>();

                // Signatures are checked for the whole list before any version is read. One
                // unsigned file rejects all of them.
                if (!IsSigned(libraryFiles, mGrantDeveloperCertificate))
                {
                    return false;
                }
                mCoreLog.LogDebug($"{nameof(Validate)} - {item} is signed.");
                // Make sure the configured versions match the actual file versions. We don't want to deploy anything that wasn't (re)tested
                if (mDocumentManager.HasDeploymentItems)
                {
                    // Without deployment items, signed files pass and no version is compared.
                    foreach (var file in libraryFiles)
                    {
                        var fileInfo = new FileInfo(file);
                        var versionInfo = FileVersionInfo.GetVersionInfo(file);
                        // The match uses the file name only, so the directory part of the path
                        // plays no role. Example: "C:\a\X.dll" and "D:\b\X.dll" both match a
                        // descriptor named "X.dll".
                        var descriptor = mDocumentManager.DeploymentItems
                            .Where(x => x.Item == item)
                            .Where(x => x.SourceDescriptor.Name == fileInfo.Name).ToList();
                        // Only exactly one match is version-checked. Zero matches, or two or more,
                        // skip the comparison and fall through to the name check.
                        if (descriptor.Count == 1)
                        {
                            mCoreLog.LogInformation($"{nameof(Validate)} - Required version for {fileInfo.Name} is {descriptor[0].SourceDescriptor.RequiredVersion}, actual version is {versionInfo.FileVersion}.");
                            // Only a result of 0 passes. A file with a higher version fails just
                            // like one with a lower version.
                            if (mDocumentManager.VersionCompare(versionInfo.FileVersion, descriptor[0].SourceDescriptor.RequiredVersion) == 0)
                            {
                                continue;
                            }
                            mCoreLog.LogError($"Validation of library file {file} failed. Cause: The file version is {versionInfo.FileVersion} - but deployment requires {descriptor[0].SourceDescriptor.RequiredVersion}.");
                            // The first mismatch ends the call, so files later in the list are not
                            // version-checked.
                            return false;
                        }

                        // The match ignores case: "Gw.Api.dll" becomes "GW.API.DLL", which
                        // contains "API", so no warning is logged. Either way the file is
                        // accepted.
                        if (!fileInfo.Name.ToUpperInvariant().Contains("API"))
                        {
                            mCoreLog.LogWarning($"{nameof(Validate)} - Unsupported library {fileInfo.Name}.");
                        }
                    }
                }
                return true;
            }
            catch (System.Exception e)
            {
                throw new GatewayFatalErrorException($"{nameof(Exception)} occurred in method {nameof(Validate)}.", mCoreLog, LogLevel.Critical, e);
            }
        }

        /// <summary>Validates that the libraryFiles are signed by Mimera</summary>
        /// <param name="libraryFiles">List of library files to validate</param>
        /// <param name="grantDeveloperCertificate">True if developer should have developer certificate granted else false.</param>
        /// <para>Returns True if the files are certified, else False</para>
        private bool IsSigned(IList<string> libraryFiles, bool grantDeveloperCertificate)
        {
            try
            {
                if (libraryFiles == null)
                {
                    return false;
                }
                // First, make sure all of the new files are signed and certified properly.

                // if you pass in SignatureHelper.IsSignedByMimera you will receive a message from Fortify telling you that you are
                // passing all the pointers on the heap to ArrayList.sort, which will leak sensitive data. Use lambda expression instead
                if (libraryFiles.Where(x => !SignatureHelper.IsSignedByMimera(x, grantDeveloperCertificate)).ToList().Count == 0)
                {
                    // ToList above runs the check on every file rather than stopping at the first
                    // unsigned one.
                    mCoreLog.LogInformation($"Validation of library files successful. {SignatureHelper.GetIsSignedValidationResult()}");
                    return true;
                }
                mCoreLog.LogError($"Validation of library files failed. {SignatureHelper.GetIsSignedValidationResult()}");
                return false;
            }
            catch (System.Exception e)
            {
                throw new GatewayFatalErrorException($"{nameof(Exception)} occurred in method {nameof(IsSigned)}.", mCoreLog, LogLevel.Critical, e);
            }
        }

        /// <summary>Has this instance been disposed</summary>
        private bool IsDisposed
        {
            get
            {
                lock (DisposeLock)
                {
                    return mDisposed;
                }
            }
        }

        /// <summary>Public implementation of Dispose pattern callable by consumers.</summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>Protected implementation of Dispose pattern.</summary>
        ~Validator()
        {
            Dispose(false);
        }

        /// <summary>Protected implementation of Dispose pattern callable by consumers.</summary>
        private void Dispose(bool disposing)
        {
            // This instance holds no resources; it only sets the flag. The document manager it
            // uses is disposed by GatewayCoreConfigurator, which created it.
            lock (DisposeLock)
            {
                // IsDisposed takes the same lock again. Monitor locks are re-entrant, so this does
                // not block.
                if (IsDisposed)
                {
                    return;
                }
                mDisposed = true;
            }
        }
    }
}
