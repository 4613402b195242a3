namespace Mimera.GatewayCore.PDC.Configuration
{
    using System;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;

    /// <summary>
    /// Configuration Handler
    /// </summary>
    /// <seealso cref="IConfigurationHandler" />
    public class ConfigurationHandler : IConfigurationHandler
    {
        /// <summary>
        /// Configuration - Expected to change
        /// </summary>
        [SuppressMessage("CodeConstructionSecurityIssue1", "S2386: Make this field 'private' or 'const' and initialize it with a copy or immutable value.", Justification = "This configuration should not be exposed outside this class.")]
        private static System.Configuration.Configuration mConfiguration;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationHandler"/> class.
        /// </summary>
        /// <param name="path">Path to Configuration</param>
        public ConfigurationHandler(string path)
        {
            // Replaces the shared static configuration, so the most recently constructed instance
            // decides what every static getter reads.
            mConfiguration = ConfigurationManager.OpenExeConfiguration(path);
        }

        /// <summary>
        /// Gets the application setting.
        /// </summary>
        /// <param name="key">Setting key</param>
        /// <returns>Value of the setting suing the configured key</returns>
        public static string GetAppSetting(string key)
        {
            // Gives null when no configuration is loaded or the key is absent; the next line turns
            // that, and an empty value, into string.Empty.
            string appSetting = mConfiguration?.AppSettings.Settings[key]?.Value;
            return string.IsNullOrEmpty(appSetting) ? string.Empty : appSetting;
        }

        /// <summary>
        /// Gets the name value collection
        /// </summary>
        /// <param name="section">Name of the collection</param>
        /// <returns>String Values stored in the Name Value Collection</returns>
        public static NameValueCollection GetAppCollection(string section)
        {
            // The cast throws InvalidCastException if the named section exists but is not an
            // AppSettingsSection; a missing section gives null.
            AppSettingsSection appSection = (AppSettingsSection)mConfiguration.GetSection(section);

            if (appSection != null)
            {
                NameValueCollection nameValues = new NameValueCollection();

                foreach (string key in appSection.Settings.AllKeys)
                {
                    nameValues.Add(key, appSection.Settings[key].Value);
                }

                return nameValues;
            }

            // Null, not an empty collection, means the section is missing; a present but empty
            // section returns an empty collection.
            return null;
        }

        /// <summary>
        /// Get Specific Application Setting within a section
        /// </summary>
        /// <param name="section">Section in which the settings exist</param>
        /// <param name="key">Setting Key</param>
        /// <returns>Setting Value</returns>
        public static string GetAppSetting(string section, string key)
        {
            AppSettingsSection appSection = (AppSettingsSection)mConfiguration.GetSection(section);

            // Unlike the single-key overload, a missing section or key returns null here, not
            // string.Empty.
            return appSection?.Settings[key]?.Value;
        }

        /// <summary>
        /// Gets the contents of the entire file path associated with the file.
        /// </summary>
        public string EntireAppConfiguration
        {
            get
            {
                string appConfiguration;
                // Any read failure, such as a missing or locked file, returns string.Empty instead
                // of throwing.
                try
                {
                    appConfiguration = File.ReadAllText(mConfiguration.FilePath);
                }
                catch (Exception)
                {
                    appConfiguration = string.Empty;
                }

                return string.IsNullOrEmpty(appConfiguration) ? string.Empty : appConfiguration;
            }
        }
    }
}
