using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCoreConfiguration.Deployment;
using System;
using System.Collections.Generic;

namespace Mimera.GatewayCoreConfiguration
{
    /// <summary>
    /// Interface for the configuration component in the Gateway core.
    /// </summary>
    public interface IGatewayCoreConfigurator : IDisposable
    {
        /// <summary>
        /// Gets the <see cref="IDeploymentUtility"/>.
        /// </summary>
        IDeploymentUtility GatewayDeploymentUtility { get; }

        /// <summary>
        /// Initializes the document deployment APIs.
        /// </summary>
        /// <exception cref="System.IO.DirectoryNotFoundException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        /// <exception cref="GatewayWarningException"></exception>
        void Initialize();

        /// <summary>
        /// The current core version requirement.
        /// <para>
        /// Minimum required and latest supported core version.
        /// </para>
        /// </summary>
        /// <param name="coreRequirement">The core requirements for the current setup</param>
        void ValidateCoreCompatibility(IList<IDictionary<DeploymentDocument, string>> coreRequirement);

        /// <summary>
        /// Deploys elements and modules.
        /// </summary>
        /// <param name="configurationSettings">Sets up environment variables.</param>
        /// <exception cref="GatewayFatalErrorException"></exception>
        void Deploy(IDictionary<DeploymentSetting, string> configurationSettings);
    }
}
