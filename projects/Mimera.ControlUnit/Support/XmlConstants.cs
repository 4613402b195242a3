/*
 * XPath queries, matched anywhere in the manifest, that find the data root and the required and
 * optional configuration file names.
 */
namespace Mimera.ExecutableHelper.Support
{
    public static class XmlConstants
    {
        public const string ControlUnitRootPath = "//DataDirectory/Path";
        public const string MandatoryControlUnitConfigurationPath = "//RequiredConfiguration/FileName";
        public const string OptionalControlUnitConfigurationPath = "//OptionalConfiguration/FileName";
    }
}
