using System.Xml.XPath;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace Mimera.GatewayCore.Api.PersistentStorage
{
    /// <summary>
    /// The persistent storage API: each module's XML data with its last working copy.
    /// </summary>
    public interface IPersistentStorage : IGatewayCoreGeneralApi
    {
        bool SaveModuleData(string moduleName, XPathNavigator node);
        IXPathNavigable GetModuleData(string moduleName);
        /// <summary>
        /// Returns the module's last working copy, which is kept apart from the current data that
        /// GetModuleData returns.
        /// </summary>
        IXPathNavigable GetModuleLastWorkingData(string moduleName);
    }
}
