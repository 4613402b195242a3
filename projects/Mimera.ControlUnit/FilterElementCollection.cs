using System.Configuration;

namespace Mimera.ExecutableHelper
{
    /// <summary>
    /// ConfigurationElementCollection subclass that represents a collection of
    /// <see cref="FilterElement"/>.
    /// </summary>
    public class FilterElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new FilterElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Entries are keyed by Category. A null element yields a null key, and any other
            // element type fails the cast.
            return ((FilterElement)element)?.Category;
        }
    }
}
