using System.Configuration;

namespace Mimera.ExecutableHelper
{
    /// <summary>
    /// Section for GatewayLogger's custom configuration.
    /// </summary>
    public class ControlUnitLoggerSection : ConfigurationSection
    {
        /// <summary>
        /// Name under which this section is looked up; it must match the section element name in
        /// the configuration file.
        /// </summary>
        internal const string GatewayConfigurationSectionName = "GatewayLogger";

        ///<summary>
        /// Gets a string representing the default log level value.
        /// </summary>
        [ConfigurationProperty("DefaultLogLevel")]
        public string DefaultLogLevel
        {
            get { return (string)this["DefaultLogLevel"]; }
            set { this["DefaultLogLevel"] = value; }
        }

        ///<summary>
        /// Gets a <see cref="FilterElementCollection"/> containing the category-level
        /// configurations.
        /// </summary>
        [ConfigurationProperty("Filters",
                               IsDefaultCollection = false,
                               IsRequired = false)]
        [ConfigurationCollection(typeof(FilterElementCollection),
                                 AddItemName = "add",
                                 ClearItemsName = "clear",
                                 RemoveItemName = "remove")]
        public FilterElementCollection Filters
        {
            // There is no setter because the configuration system creates the collection. Entries
            // are changed in place through the add, clear and remove child elements.
            get { return (FilterElementCollection)this["Filters"]; }
        }
    }
}
