/*
 * Works out the control unit's data root and configuration file paths, either from fixed defaults
 * or from the manifest XML file that a FileManager names. The manifest constructor checks the file
 * against the embedded ControlUnitManifest schema, then reads each value by XPath through
 * GetManifestData. Configuration file names are joined onto the manifest's folder, and a named
 * file that is missing throws.
 */
using System;
using System.IO;
using System.Xml.XPath;

using Mimera.ExecutableHelper.Exceptions;
using Mimera.ExecutableHelper.Manager;
using Mimera.ExecutableHelper.Support;

namespace Mimera.ExecutableHelper.Configuration
{
    public class ControlUnitManifest
    {
        #region Properties

        /// <summary>
        /// Fallback folder name under the program data folder, used by the default constructor and
        /// when the manifest's DataDirectory/Path is missing or blank.
        /// </summary>
        private string DefaultRootPath { get; } = "Mimera";
        internal string ControlUnitRootPath { get; private set; }
        internal string MandatoryControlUnitConfigurationPath { get; }
        internal string OptionalControlUnitConfigurationPath { get; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Both configuration paths stay empty, so no configuration files are named; the root
        /// becomes ProgramDataFolder combined with "Mimera".
        /// </summary>
        public ControlUnitManifest()
        {
            // Set defaults
            ControlUnitRootPath = Path.Combine(FileManager.ProgramDataFolder, DefaultRootPath);
            MandatoryControlUnitConfigurationPath = string.Empty;
            OptionalControlUnitConfigurationPath = string.Empty;
        }

        public ControlUnitManifest(FileManager fileManager)
        {
            if (fileManager == null)
            {
                throw new ControlUnitFatalErrorException(nameof(fileManager));
            }

            // A missing manifest throws a service exception, unlike the fatal errors thrown for
            // the path checks below.
            if (!File.Exists(fileManager.ManifestFile))
            {
                throw new ControlUnitServiceException(FormattableString.Invariant($"{fileManager.ManifestFile}"));
            }

            // A manifest that breaks the schema fails here, before any path is read; each lookup
            // below starts from its own fresh navigator.
            IXPathNavigable manifest = ConfigurationManager.LoadAndValidateXml(fileManager.ManifestFile, EmbeddedXmlSchemas.ControlUnitManifest).CreateNavigator();

            ControlUnitRootPath = Path.Combine(FileManager.ProgramDataFolder, GetManifestData(manifest.CreateNavigator(), XmlConstants.ControlUnitRootPath, DefaultRootPath));

            // Get required configuration
            string tempControlUnitConfiguration = GetManifestData(manifest.CreateNavigator(), XmlConstants.MandatoryControlUnitConfigurationPath, null);

            // Applicaiton configuration file name is required in the manifest file.
            if (string.IsNullOrEmpty(tempControlUnitConfiguration))
            {
                throw new ControlUnitFatalErrorException(FormattableString.Invariant($"{XmlConstants.MandatoryControlUnitConfigurationPath}"));
            }
            else
            {
                // The name is resolved against the manifest's folder: "app.xml" with a manifest
                // folder of C:\Data gives C:\Data\app.xml. A rooted name replaces that folder.
                MandatoryControlUnitConfigurationPath = Path.Combine(fileManager.ManifestPath, tempControlUnitConfiguration);

                if (!File.Exists(MandatoryControlUnitConfigurationPath))
                {
                    throw new ControlUnitFatalErrorException(FormattableString.Invariant($"{MandatoryControlUnitConfigurationPath}"));
                }
            }

            // Customer can allow application to use other customization file as well.
            tempControlUnitConfiguration = GetManifestData(manifest.CreateNavigator(), XmlConstants.OptionalControlUnitConfigurationPath, null);


            // The optional file may be left out, which gives an empty path, but a file that is
            // named must exist.
            if (string.IsNullOrEmpty(tempControlUnitConfiguration))
            {
                OptionalControlUnitConfigurationPath = string.Empty;
            }
            else
            {
                OptionalControlUnitConfigurationPath = Path.Combine(fileManager.ManifestPath, tempControlUnitConfiguration);

                if (!File.Exists(OptionalControlUnitConfigurationPath))
                {
                    throw new ControlUnitFatalErrorException(FormattableString.Invariant($"{OptionalControlUnitConfigurationPath}"));
                }
            }
        }

        #endregion Constructors

        #region Private Methods

        /// <summary>
        /// Returns the text of the first node that matches the XPath, untrimmed, or defaultValue
        /// when nothing matches or the text is empty or only whitespace.
        /// </summary>
        private static string GetManifestData(XPathNavigator navigator, string nodeTag, string defaultValue)
        {
            XPathNavigator node = navigator.SelectSingleNode(nodeTag);

            if (!string.IsNullOrWhiteSpace(node?.Value))
            {
                return node.Value;
            }
            else
            {
                return defaultValue;
            }
        }

        #endregion Private Methods
    }
}
