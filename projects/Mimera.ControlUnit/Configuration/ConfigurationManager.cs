using Mimera.ExecutableHelper.Exceptions;
using Mimera.ExecutableHelper.Support;
using Mimera.GatewayCore.GatewayLogger;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

namespace Mimera.ExecutableHelper.Configuration
{
    /// <summary>
    /// Auxiliary class for external configuration utilities.
    /// </summary>
    public static class ConfigurationManager
    {
        #region Private Methods

        /// <summary>
        /// Compare version numbers.
        /// </summary>
        /// <param name="version1"> The 1st version number. </param>
        /// <param name="version2"> The 2nd version number. </param>
        /// <returns> greater == 1, equal == 0, smaller == -1. </returns>
        /// <exception cref="ControlUnitFatalErrorException"> A fatal runtime error occurs during executing. </exception>
        private static int VersionCompare(string version1, string version2)
        {
            // Any failure here, including an int.Parse overflow on a very long digit run, is
            // rethrown as a ControlUnitFatalErrorException.
            try
            {
                // The regex pattern to identify numbers in between. Version format like 3.2.0.1 will be splitted with . and compared with each other.
                const string versionStringPattern = "([\\d]+)";

                // Only digit runs count, so separators and letters are ignored: "v3.2-rc1" yields
                // 3, 2, 1.
                Regex regEx = new Regex(versionStringPattern);

                MatchCollection matches1 = regEx.Matches(version1);
                MatchCollection matches2 = regEx.Matches(version2);

                int count = Math.Min(matches1.Count, matches2.Count);

                for (int counter = 0; counter < count; counter++)
                {
                    // Invariant culture keeps the parse independent of the machine's regional
                    // settings.
                    int value1 = int.Parse(matches1[counter].Value, CultureInfo.InvariantCulture);
                    int value2 = int.Parse(matches2[counter].Value, CultureInfo.InvariantCulture);

                    if (value1 > value2)
                    {
                        return 1;  // If version 1 has something greater than the equivalent relative value it will be greater.
                    }
                    else if (value1 < value2)
                    {
                        return -1;  // If version 1 has something smaller than the equivalent relative value it will be smaller.
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ControlUnitFatalErrorException(
                    FormattableString.Invariant($"{nameof(VersionCompare)} failed comparing control unit {version1} with {version2}."),
                    Utilities.RunLog,
                    LogLevel.Critical,
                    ex);
            }

            // Reached only when every compared part is equal.
            return 0;
        }

        #endregion Private Methods

        /// <summary>
        /// Compares the defined compatible version and the actual runtime executable version.
        /// </summary>
        /// <exception cref="ControlUnitConfigurationException"> A fatal runtime error occurs during executing. </exception>
        internal static void ValidateCompatibility(string recommendedVersion)
        {
            // Any exception other than ControlUnitConfigurationException, including a failure from
            // VersionCompare, is wrapped in one, so callers see a single exception type.
            try
            {
                string logString = FormattableString.Invariant($"{nameof(ValidateCompatibility)} - Actual executable assembly version is {Utilities.AssemblyVersion}, recommended version is {recommendedVersion}.");

                // Any difference in the shared leading parts fails, whether the running assembly
                // is older or newer than the recommended version.
                if (VersionCompare(recommendedVersion, Utilities.AssemblyVersion) != 0)
                    throw new ControlUnitConfigurationException(logString, Utilities.RunLog, LogLevel.Critical);

                Utilities.RunLog?.LogInformation(logString);
            }
            catch (Exception exc) when (!(exc is ControlUnitConfigurationException))
            {
                throw new ControlUnitConfigurationException(
                    FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(ValidateCompatibility)}."),
                    Utilities.RunLog, LogLevel.Critical, exc);
            }
        }

        private static IXPathNavigable LoadAndValidateXml(Stream xmlStream, Stream schemaStream)
        {
            // With a null resolver, references in the document to external resources are not
            // fetched while loading.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(xmlStream);

            // DTDs are prohibited in the schema stream, so a schema that declares one fails to
            // read.
            using (var schemaReader = new XmlTextReader(schemaStream)
            {
                DtdProcessing = DtdProcessing.Prohibit,
            })
            {
                // The schema must be added before Validate is called, or there is nothing to
                // validate against.
                doc.Schemas.Add(System.Xml.Schema.XmlSchema.Read(schemaReader, null));
            }

            // With a null handler, the first validation error throws instead of being reported
            // through a callback.
            doc.Validate(null);

            return doc;
        }

        private static IXPathNavigable LoadAndValidateXml(Stream xmlStream, EmbeddedXmlSchemas schema)
        {
            // The resource name is built from the enum value, so it must match the embedded file's
            // manifest name: value X maps to "Mimera.ExecutableHelper.X.xsd".
            string schemaName = FormattableString.Invariant($"Mimera.ExecutableHelper.{schema}.xsd");

            // The document is fully loaded and validated before the stream is disposed, so the
            // returned document does not depend on it.
            using (System.IO.Stream schemaStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(schemaName))
            {
                return LoadAndValidateXml(xmlStream, schemaStream);
            }
        }

        internal static IXPathNavigable LoadAndValidateXml(string xmlPath, EmbeddedXmlSchemas schema)
        {
            using (System.IO.Stream xmlStream = File.OpenRead(xmlPath))
            {
                return LoadAndValidateXml(xmlStream, schema);
            }
        }

        /// <summary>
        /// This method reads a parameter value from the GT service's app.config file.
        /// </summary>
        /// <param name="section">parameter sesction</param>
        /// <param name="key">parameter key</param>
        /// <param name="defaultValue">default value for the parameter </param>
        /// <returns>value of parameter</returns>
        internal static string ReadAppSettings(string section, string key, string defaultValue)
        {
            // A missing section, a section whose handler does not produce a NameValueCollection,
            // or a missing key all return the default. A key present with an empty value returns
            // that empty string.
            if ((System.Configuration.ConfigurationManager.GetSection(section) is NameValueCollection collection) && collection[key] != null)
            {
                return collection[key];
            }

            // Default value
            return defaultValue;
        }

        /// <summary>
        /// Reads the GT .exe config file contents
        /// </summary>
        /// <param name="exeConfigPath">Name and path of the GT .exe file</param>
        /// <returns>GT .exe file contents as string if successfull; empty string if failed to read or file empty.</returns>
        internal static string GetAppConfigFile(string exeConfigPath)
        {
            string fileContents;
            // The file containing the actual configurations.
            try
            {
                // OpenExeConfiguration takes the executable path and resolves the path of its
                // config file, which is then read as raw text.
                fileContents = File.ReadAllText(System.Configuration.ConfigurationManager.OpenExeConfiguration(exeConfigPath).FilePath);
            }
            catch (Exception exception)
            {
                // Any failure, such as a missing executable or an unreadable file, is logged and
                // yields an empty string instead of an exception.
                Utilities.RunLog?.LogError(
                    string.Concat($"{nameof(GetAppConfigFile)} - Could not read the app.config file." +
                    $" Attempted assembly location: {exeConfigPath}." +
                    $" Exception: {exception}."));
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(fileContents))
            {
                return fileContents;
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses GatewayLogger.Logger to setup the logging level according to the configuration settings
        /// from App.config file, section GatewayLogger.
        /// </summary>
        internal static void SetupProcessLogLevel()
        {
            // RunLog is used here without a null check, so this must run only after RunLog has
            // been assigned.
            if (!(System.Configuration.ConfigurationManager.GetSection(ControlUnitLoggerSection.GatewayConfigurationSectionName) is ControlUnitLoggerSection _unitsLoggerSection))
            {
                Utilities.RunLog.LogError(FormattableString.Invariant($"{nameof(SetupProcessLogLevel)} - Failed to get {nameof(ControlUnitLoggerSection)}."));
                return;
            }

            if (!string.IsNullOrEmpty(_unitsLoggerSection.DefaultLogLevel))
            {
                // Parsing ignores case, so "warning" and "Warning" both match. A value that does
                // not parse leaves Logger.DefaultLogLevel unchanged.
                if (Enum.TryParse(_unitsLoggerSection.DefaultLogLevel, true, out LogLevel logLevel))
                {
                    Utilities.RunLog.LogInformation(FormattableString.Invariant($"{nameof(SetupProcessLogLevel)} - Default log level set to \"{logLevel}\""));
                    Logger.DefaultLogLevel = logLevel;
                }
                else
                {
                    Utilities.RunLog.LogTrace(FormattableString.Invariant($"{nameof(SetupProcessLogLevel)} - Failed to retrieve configured log level, using default log level \"{Logger.DefaultLogLevel}\""));
                }
            }

            foreach (FilterElement element in _unitsLoggerSection.Filters)
            {
                // A filter whose level does not parse is logged and skipped, and the remaining
                // filters are still applied.
                if (Enum.TryParse(element.Level, true, out LogLevel logLevel))
                {
                    Logger.EnableLogLevel(element.Category, logLevel);
                }
                else
                {
                    Utilities.RunLog.LogError(FormattableString.Invariant($"{nameof(SetupProcessLogLevel)} - Failed to add log filter for category \"{element.Category}\"."));
                    continue;
                }
            }
        }

        /// <summary>
        /// This static method will set the control unit process priority.
        /// </summary>
        internal static void SetupProcessPriority()
        {
            // Now set the process' priority

            string priorityClass;

            AppSettingsReader priorityClassConfig = new AppSettingsReader();

            try
            {
                // AppSettingsReader throws InvalidOperationException when the key is absent, so a
                // missing setting falls back to above-normal.
                priorityClass = (string)priorityClassConfig.GetValue("ProcessPriorityClass", typeof(string));
            }
            catch (InvalidOperationException)
            {
                priorityClass = "ABOVE_NORMAL_PRIORITY_CLASS";
            }

            // Any value that matches none of the names below also ends up as above-normal.
            ProcessPriorityClass processPriority = ProcessPriorityClass.AboveNormal;

            if (priorityClass.Equals("ABOVE_NORMAL_PRIORITY_CLASS", StringComparison.InvariantCultureIgnoreCase))
            {
                processPriority = ProcessPriorityClass.AboveNormal;
            }
            else if (priorityClass.Equals("BELOW_NORMAL_PRIORITY_CLASS", StringComparison.InvariantCultureIgnoreCase))
            {
                processPriority = ProcessPriorityClass.BelowNormal;
            }
            else if (priorityClass.Equals("HIGH_PRIORITY_CLASS", StringComparison.InvariantCultureIgnoreCase))
            {
                processPriority = ProcessPriorityClass.High;
            }
            else if (priorityClass.Equals("IDLE_PRIORITY_CLASS", StringComparison.InvariantCultureIgnoreCase))
            {
                processPriority = ProcessPriorityClass.Idle;
            }
            else if (priorityClass.Equals("NORMAL_PRIORITY_CLASS", StringComparison.InvariantCultureIgnoreCase))
            {
                processPriority = ProcessPriorityClass.Normal;
            }
            else if (priorityClass.Equals("REALTIME_PRIORITY_CLASS", StringComparison.InvariantCultureIgnoreCase))
            {
                processPriority = ProcessPriorityClass.RealTime;
            }

            Process.GetCurrentProcess().PriorityClass = processPriority;

            Utilities.RunLog.LogInformation(FormattableString.Invariant($"{nameof(SetupProcessPriority)} - Process priority set to \"{processPriority}\"."));
        }
    }
}
