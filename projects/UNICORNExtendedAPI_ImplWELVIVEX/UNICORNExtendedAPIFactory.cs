using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using GE.Healthcare.UNICORN.PluginAPI;

namespace UNICORNExtended
{
    /// <summary>
    /// Serves both the general and the plugin-specific routes. Both go through one internal method,
    /// so they return the same kind of object.
    /// </summary>
    public class UNICORNExtendedAPIFactory : IPluginAPIFactory, IAPIFactory
    {
        /// <summary>
        /// Name of factory
        /// </summary>
        public static string FactoryName => nameof(UNICORNExtendedAPIFactory);

        private readonly IUNICORNPlugin mPlugin;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="plugin">Plugin</param>
        public UNICORNExtendedAPIFactory(IUNICORNPlugin plugin)
        {
            // Stored without a check; the general route always uses this plugin.
            mPlugin = plugin;
        }

        /// <summary>
        /// Get API
        /// </summary>
        /// <typeparam name="TAPIType">Interface to API</typeparam>
        /// <returns>API object (separate instance for each plugin)</returns>
        public TAPIType GetAPIImplementation<TAPIType>() where TAPIType : class, IGeneralAPI
        {
            // The general route gives null unless the globally registered factory is a plugin
            // factory.
            if (!(AbstractAPIFactory.UniqueInstance.GetAPIFactory() is IPluginAPIFactory)) return null;
            return GetAPIImplementationInternal<TAPIType>(mPlugin) as TAPIType;
        }

        /// <summary>
        /// Get API
        /// </summary>
        /// <typeparam name="TAPIType">Interface to API</typeparam>
        /// <param name="thePlugin">Plugin using API</param>
        /// <returns>API object (separate instance for each plugin)</returns>
        public TAPIType GetAPIImplementation<TAPIType>(IUNICORNPlugin thePlugin) where TAPIType : class, IPluginAPI
        {
            return GetAPIImplementationInternal<TAPIType>(thePlugin) as TAPIType;
        }

        /// <summary>
        /// Get API from TAPIType class
        /// </summary>
        /// <typeparam name="TAPIType">API class to create instance and register to datalayer/connection/system/maintanance objects</typeparam>
        /// <returns>API object (separate instance for each plugin)</returns>
        private IGeneralAPI GetAPIImplementationInternal<TAPIType>(IUNICORNPlugin thePlugin)
        {
            // Only IUNICORNExtendedAPI is supported and every call builds a new instance. Any
            // other type yields null, which the callers pass back unchanged.
            if (typeof(TAPIType) == typeof(UNICORNExtendedAPI.IUNICORNExtendedAPI))
                return new UNICORNExtendedAPIImplementation(thePlugin);
            return null;
        }
    }
}
