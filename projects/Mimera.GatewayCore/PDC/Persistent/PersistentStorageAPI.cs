using System.Xml.XPath;

using Mimera.GatewayCore.Api.PersistentStorage;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
namespace Mimera.GatewayCore.PDC.Persistent
{
    /// <summary>
    /// <see cref="IGatewayCoreGeneralApi"/> Implementation delegating to a <see cref="IServicesHandler">serviceHandler</see>
    ///<inheritdoc cref="IPersistentStorage"/>
    /// </summary>
    public class PersistentStorageAPI
        : IPersistentStorage
    {
        /// <summary>
        /// The services handler
        /// </summary>
        private readonly IServicesHandler mServiceHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="PersistentStorageAPI"/> class.
        /// </summary>
        /// <param name="serviceHandler">The service handler.</param>
        public PersistentStorageAPI(
            IServicesHandler serviceHandler)
        {
            // There is no null check here; a null handler surfaces on the first storage call.
            mServiceHandler = serviceHandler;
        }

        /// <inheritdoc cref="IPersistentStorage.SaveModuleData(string, XPathNavigator)"/>
        public bool SaveModuleData(string moduleName, XPathNavigator node)
        {
            // The storage service is resolved per call, and its success flag is passed back
            // unchanged.
            return mServiceHandler.GetService<IPersistentStorageService>().SaveModuleData(moduleName, node);
        }

        /// <inheritdoc cref="IPersistentStorage.GetModuleData(string)"/>
        public IXPathNavigable GetModuleData(string moduleName)
        {
            // The result comes straight from the storage service; this class adds no caching or
            // copying.
            return mServiceHandler.GetService<IPersistentStorageService>().GetModuleData(moduleName);
        }

        /// <inheritdoc cref="IPersistentStorage.GetModuleLastWorkingData(string)"/>
        public IXPathNavigable GetModuleLastWorkingData(string moduleName)
        {
            return mServiceHandler.GetService<IPersistentStorageService>().GetModuleLastWorkingData(moduleName);
        }
    }
}
