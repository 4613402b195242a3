using System.Configuration;

namespace Mimera.ExecutableHelper
{
    /// <summary>
    /// ConfigurationElement subclass that represents a category and a log level.
    /// </summary>
    public class FilterElement : ConfigurationElement
    {
        ///<summary>
        /// Gets the category name.
        /// </summary>
        [ConfigurationProperty("Category",
                               IsRequired = true,
                               IsKey = true,
                               DefaultValue = "Default")]
        public string Category
        {
            // Category is required in the file, so Default only appears on elements built in code.
            // As the key, it also identifies entries for remove.
            get { return (string)this["Category"]; }
            set { this["Category"] = value; }
        }

        ///<summary>
        /// Gets a string representation of the log level.
        /// </summary>
        [ConfigurationProperty("Level", IsRequired = true, DefaultValue = "Error")]
        public string Level
        {
            // Kept as text and never converted here. Error is the value before anything is
            // assigned.
            get { return (string)this["Level"]; }
            set { this["Level"] = value; }
        }
    }
}
