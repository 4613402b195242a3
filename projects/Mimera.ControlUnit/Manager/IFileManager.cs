using Mimera.GatewayCore.Api.Configuration;
using System.Collections.Generic;

namespace Mimera.ExecutableHelper.Manager
{
    /// <summary>
    /// Locations of the manifest, data and log folders, plus deployment settings keyed by
    /// DeploymentSetting.
    /// </summary>
    public interface IFileManager
    {
        /// <summary>
        /// This method is to get control unit manifest file in the control unit data folder.
        /// </summary>
        void GetControlUnitManifest();

        /// <summary>
        /// Control unit xml file absolute directory path.
        ///</summary>
        string ManifestPath { get; }
        void SetCustomDataPath();
        string CustomDataPath { get; }

        void SetCustomLogPath();

        string CustomLogPath { get; }
        string ProductInformation { get; }

        IDictionary<DeploymentSetting, string> ConfigurationSettings { get; }
    }
}
