using Mimera.ExecutableHelper.Configuration;
using Mimera.ExecutableHelper.Exceptions;
using Mimera.ExecutableHelper.Support;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.GatewayLogger;
using System;
using System.Collections.Generic;
using System.Text;
using Configurator = Mimera.ExecutableHelper.Configuration.ConfigurationManager;
using static System.IO.Path;
using static System.FormattableString;

namespace Mimera.ExecutableHelper.Manager
{
    /// <summary>
    /// Class for managing the Data and Logging path respectively.
    /// </summary>
    public class FileManager : IFileManager
    {
        #region private properties

        /// <summary>
        /// The full path is ManifestPath plus this name. For example, an assembly path of C:\App
        /// gives C:\App\Configuration\Manifest.xml.
        /// </summary>
        private static string ControlUnitManifestFileName => "Manifest.xml";

        #endregion private properties

        #region public properties

        /// <summary>
        /// Gets control unit manifest path.
        /// </summary>
        public string ManifestPath { get; }

        /// <summary>
        /// Gets control unit custom data path.
        /// Automatically set by SetCustomDataPath().
        /// </summary>
        public string CustomDataPath { get; private set; }

        /// <summary>
        /// Gets control unit custom log path.
        /// Automatically set by SetCustomLogPath().
        /// </summary>
        public string CustomLogPath { get; private set; }

        #endregion public properties

        #region internal properties

        /// <summary>
        /// Gets full manifest file path.
        /// </summary>
        internal string ManifestFile => Combine(ManifestPath, ControlUnitManifestFileName);

        #endregion internal properties

        #region public static properties

        /// <summary>
        /// Gets program data directory path. (ex. C:\ProgramData).
        /// </summary>
        public static string ProgramDataFolder => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        #endregion public static properties

        #region private static properties

        private static string RelativeControlUnitManifestPath => "Configuration";

        private static string RelativeControlUnitLogPath => "Logs";

        #endregion private static properties

        #region public static properties

        /// <summary>
        /// Gets or sets control unit manifest.
        /// </summary>
        public static ControlUnitManifest Manifest { get; set; }

        #endregion public static properties

        #region public FileManager dependent method

        /// <summary>
        /// Gets the product information.
        /// </summary>
        public string ProductInformation => GetProductInformation();

        /// <summary>
        /// Gets the Control Unit Configuration Settings.
        /// </summary>
        public IDictionary<DeploymentSetting, string> ConfigurationSettings => GetConfigurationSettings();

        #endregion public FileManager dependent method

        #region public constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="FileManager"/> class and sets the appropriate configuration paths.
        /// </summary>
        public FileManager()
        {
            /* For portability, config path relative to executable path */
            ManifestPath = Combine(Support.Utilities.AssemblyPath, RelativeControlUnitManifestPath);
        }

        #endregion public constructor

        #region public methods

        /// <summary>
        /// Gets embedded control unit configuration from Manifest.
        /// </summary>
        /// <remarks>Should be called prior to <see cref="SetCustomDataPath"/> and <see cref="SetCustomLogPath"/>.</remarks>
        public void GetControlUnitManifest()
        {
            // Only ControlUnitServiceException falls back to an empty manifest. Any other
            // exception propagates and leaves Manifest unchanged.
            try
            {
                /* get the manifest contents. */
                if (Manifest == null)
                {
                    Manifest = new ControlUnitManifest(this);
                }
            }
            catch (ControlUnitServiceException)
            {
                /* Since we have a case to create software control unit (eg. VirtualModuleControlUnits),
                 * then it's OK to use an empty MandatoryControlUnitPath and OptionalControlUnitPath
                 * by calling the default constructor.
                 */
                Manifest = new ControlUnitManifest();
            }
        }

        /// <summary>
        /// Sets the custom data path.
        /// </summary>
        /// <remarks>Should be called after <see cref="GetControlUnitManifest"/></remarks>
        public void SetCustomDataPath()
        {
            // Manifest must already be set, or this throws. A root of D:\Data and an assembly name
            // of Gw give D:\Data\Gw.
            CustomDataPath = Combine(Manifest.ControlUnitRootPath, Support.Utilities.AssemblyName);
        }

        /// <summary>
        /// Sets the custom log path.
        /// </summary>
        /// <remarks>Should be called prior to <see cref="Support.Utilities.GetLoggerInstance"/></remarks>
        public void SetCustomLogPath()
        {
            // With the same values this gives D:\Data\Gw\Logs. Setting Logger.CustomLogDirectory
            // only affects loggers created after this call.
            CustomLogPath = Combine(Manifest.ControlUnitRootPath, Support.Utilities.AssemblyName, RelativeControlUnitLogPath);

            Logger.CustomLogDirectory = CustomLogPath;
        }

        #endregion public methods

        #region private methods

        private static string GetProductInformation()
        {
            // These defaults remain when the file is missing or the setting is absent. They are
            // also used by the fallback below.
            string cfgName = "unresolved";
            string dataSource = "unresolved";

            try
            {
                var productInfo = new StringBuilder();

                /* Get the mandatory config file name; if not exists use the default value. */
                if (System.IO.File.Exists(Manifest.MandatoryControlUnitConfigurationPath))
                {
                    // Only the file name is reported, not its directory.
                    cfgName = new System.IO.FileInfo(Manifest.MandatoryControlUnitConfigurationPath).Name;
                }

                /* Get the configuration data source; if not exists use the default value. */
                dataSource = Configurator.ReadAppSettings("ProductInformation", "DataSource", dataSource);

                productInfo.Append(Invariant($"<Configuration name=\"{cfgName}\" description=\"Deployment for {Support.Utilities.AssemblyName}\" version=\"{Support.Utilities.AssemblyVersion}\" sourcetype=\"{dataSource}\" />"));

                return productInfo.ToString();
            }
            catch (Exception)
            {
                /* Not vital; fall back to a default product information. */
                return Invariant($"<Configuration name=\"{cfgName}\" description=\"Default Product Information for {Support.Utilities.AssemblyName}\" version=\"{Support.Utilities.AssemblyVersion}\" sourcetype=\"{dataSource}\" />");
            }
        }

        private static IDictionary<DeploymentSetting, string> GetConfigurationSettings()
        {
            // The paths come from the shared FileManagerUtility instance, not from this instance.
            // Any failure, such as a null Manifest, yields an empty dictionary.
            try
            {
                return new Dictionary<DeploymentSetting, string>
                    {
                        { DeploymentSetting.ControlUnitId, Support.Utilities.AssemblyName},
                        { DeploymentSetting.MandatoryConfiguration, Manifest.MandatoryControlUnitConfigurationPath },
                        { DeploymentSetting.OptionalConfiguration, Manifest.OptionalControlUnitConfigurationPath },
                        { DeploymentSetting.DataDirectoryPath, Support.Utilities.FileManagerUtility.CustomDataPath},
                        { DeploymentSetting.TraceLog, Support.Utilities.FileManagerUtility.CustomLogPath }
                    };
            }
            catch (Exception)
            {
                return new Dictionary<DeploymentSetting, string>();
            }
        }

        #endregion private methods
    }
}
