using System;
using System.Collections.Generic;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCoreConfiguration.Deployment;
using Mimera.GatewayCoreConfiguration.DocumentManager;
using Mimera.GatewayCoreConfiguration.Validate;
using Mimera.GatewayCore.PDC.Exceptions;
using GatewayDeploymentException = Mimera.GatewayCore.PDC.Exceptions.GatewayConfigurationException; // the deployment exception joined to the PDC configuration exception
using Microsoft.Extensions.Logging;
using Mimera.GatewayCore.GatewayLogger;

namespace Mimera.GatewayCoreConfiguration
{
    /// <summary>Mimera Gateway Core Configurator.
    /// <para>Main entry point to the configurator</para></summary>
    public class GatewayCoreConfigurator : IGatewayCoreConfigurator, IDisposable
    {
        /// <summary>Mimera Gateway Core Log appender</summary>
        private ILogger mCoreLog = Logger.CreateCoreLogger(typeof(GatewayCoreConfigurator));

    /// <summary>Mimera Gateway Document Manager</summary>
        private IDocumentManager mDocumentManager;

        /// <summary>Mimera Gateway Deployment Configuration Validator</summary>
        private IValidator mValidator;

        /// <summary>True if developer should generate certificate else false</summary>
        private readonly bool mGrantDeveloperCertificate;

        /// <summary>If True, the instance has been disposed</summary>
        private bool mDisposed;

        /// <summary>Gateway Deployment Utility</summary>
        public IDeploymentUtility GatewayDeploymentUtility { get; private set; } = null;

        /// <summary>Synchronization object for dispose request</summary>
        protected object DisposeLock { get; } = new object();

        /// <summary>Mimera Gateway Core Constructor</summary>
        /// <param name="grantDeveloperCertificate">True, if required to grant developer certificate, else false</param>
        public GatewayCoreConfigurator(bool grantDeveloperCertificate)
        {
            // After this constructor the document manager, validator and deployment utility stay
            // null until Initialize runs. Until then ValidateCoreCompatibility and Deploy do
            // nothing.
            mGrantDeveloperCertificate = grantDeveloperCertificate;
        }

        /// <summary>Mimera Gateway Core Constructor</summary>
        /// <param name="coreLog">Mimera Gateway Core Log appender</param>
        /// <param name="validator">Mimera Gateway Deployment Configuration Validator</param>
        /// <param name="documentManager">Mimera Gateway Document Manager</param>
        public GatewayCoreConfigurator(ILogger coreLog, IValidator validator, IDocumentManager documentManager)
        {
            // This constructor is ready to use at once. Calling Initialize afterwards replaces the
            // injected validator and document manager with newly built ones.
            mCoreLog = coreLog;
            mDocumentManager = documentManager;
            mValidator = validator;
            GatewayDeploymentUtility = new DeploymentUtility(mCoreLog, mValidator, mDocumentManager);
        }

        /// <summary>GatewayCoreConfigurator initialization</summary>
        public void Initialize()
        {
            if (IsDisposed) { throw new ObjectDisposedException($"{nameof(GatewayCoreConfigurator)}.{nameof(Initialize)}()"); }
            // The order is required: the validator and the utility both take the document manager,
            // and the utility also takes the validator.
            mDocumentManager = new DocumentManager.DocumentManager(mCoreLog);
            mValidator = new Validator(mDocumentManager, mCoreLog, mGrantDeveloperCertificate);
            GatewayDeploymentUtility = new DeploymentUtility(mCoreLog, mValidator, mDocumentManager);
        }

        /// <summary>Validates that the installed Gateway Core is compatible and able to be configured</summary>
        /// <para>Provides details of the core requirements such as product name, acceptable version and location.</para>
        /// <param name="coreRequirement">Required configuration parameters</param>
        public void ValidateCoreCompatibility(IList<IDictionary<DeploymentDocument, string>> coreRequirement)
        {
            if (IsDisposed) { throw new ObjectDisposedException($"{nameof(GatewayCoreConfigurator)}.{nameof(ValidateCoreCompatibility)}()"); }
            // With no utility yet, the call returns without doing anything or throwing.
            GatewayDeploymentUtility?.ValidateCoreCompatibility(coreRequirement);
        }

        /// <summary>Deploy Gateway Core to specific instance</summary>
        /// <param name="configurationSettings">Required core configuration parameters.</param>
        /// <exception cref="ArgumentNullException">Thrown when configurationSettings is null, missing or empty.</exception>
        /// <exception cref="GatewayFatalErrorException">Thrown when configurationSettings is missing required parameters.</exception>
        /// <exception cref="GatewayDeploymentException">Thrown when full deployment didn't succeed. As with current limitation is a critical and fatal error.</exception>
        /// <seealso href="Readme.md#configuration">Deployment configuration settings</seealso>
        public void Deploy(IDictionary<DeploymentSetting, string> configurationSettings)
        {
            if (IsDisposed) { throw new ObjectDisposedException($"{nameof(GatewayCoreConfigurator)}.{nameof(Deploy)}()"); }
            // With no utility yet, no deployment happens and nothing is thrown.
            GatewayDeploymentUtility?.Deploy(configurationSettings);
        }

        /// <summary>Has this instance been disposed</summary>
        protected bool IsDisposed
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
            GC.SuppressFinalize(this);
        }

        /// <summary>Protected implementation of Dispose pattern.</summary>
        ~GatewayCoreConfigurator()
        {
            Dispose(false);
        }

        /// <summary>Protected implementation of Dispose pattern callable by consumers.</summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (DisposeLock)
            {
                // IsDisposed re-enters the lock held here. Monitor locks are re-entrant, so this
                // does not deadlock.
                if (IsDisposed) return;

                // On the finalizer path the members are left alone, since they may already have
                // been finalized. Only the flag is set.
                if (disposing)
                {
                    // Free any other managed objects here.
                    if (GatewayDeploymentUtility != null)
                    {
                        // Disposal runs from the outermost holder inward: the utility holds the
                        // validator and document manager, and the validator holds the document
                        // manager.
                        GatewayDeploymentUtility.Dispose();
                    }
                    if (mValidator != null)
                    {
                        mValidator.Dispose();
                    }
                    if (mDocumentManager != null)
                    {
                        mDocumentManager.Dispose();
                    }
                }

                // The flag is set last. If a member's Dispose throws, the flag stays false and a
                // later Dispose call runs through all members again.
                mDisposed = true;
            }
        }
    }
}
