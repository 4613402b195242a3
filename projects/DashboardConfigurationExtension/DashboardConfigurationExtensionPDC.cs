/*
 * PDC plugin that serves the dashboard extended API to the administration plugin, which finds it
 * by name and reads DashboardExtendedAPI. It derives from MarshalByRefObject and returns a null
 * lifetime lease, so a remote reference to it does not expire. The API is fetched lazily from a
 * named API factory on first access and cached in a field for later reads.
 */
using DashboardConfigurationExtendedAPI;
using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using GE.Healthcare.UNICORN.PluginAPI;
using System;
using System.ComponentModel.Composition;

namespace DashboardConfigurationExtension
{
    /// <summary>
    /// Dashboard configuration PDC.
    /// </summary>
    [System.ComponentModel.Composition.Export("PDC_1.0", typeof(IUNICORNPlugin))]
    public class DashboardConfigurationExtensionPDC : MarshalByRefObject, IPDCPlugin, IDisposable
    {
        private IDashboardConfigurationExtendedAPI mDashboardExtendedAPI;
        private const string CONTRACT_NAME = "PDC_1.0";
        private const string PLUGIN_NAME = "DashboardConfigurationExtensionPDC";

        public void Initialize()
        {
        }

        public override object InitializeLifetimeService()
        {
            // forcing the API ot remote objects to be available "forever"
            return null;
        }

        public string ContractName => CONTRACT_NAME;

        public string PluginName => PLUGIN_NAME;

        /// <summary>
        /// Returns this instance cast to the requested type; a TPluginType that this class does not
        /// implement throws InvalidCastException.
        /// </summary>
        public TPluginType GetTypedPlugin<TPluginType>() where TPluginType : class, IPDCPlugin
        {
            return (TPluginType)(object)this;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer calls Dispose(false), and Dispose() suppresses the finalizer once it has
        /// run explicitly.
        /// </summary>
        ~DashboardConfigurationExtensionPDC()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Get the Dashboard extended API
        /// </summary>
        public IDashboardConfigurationExtendedAPI DashboardExtendedAPI
        {
            get
            {
                // The factory is queried on the first read, and again on any later read while the
                // cached value is still null.
                if(null == mDashboardExtendedAPI)
                {
                    // Retrieve Dashboard extended API
                    IPluginAPIFactory pluginFactory = (IPluginAPIFactory)(AbstractAPIFactory.UniqueInstance.GetAPIFactory("DashboardConfigurationExtendedAPIExtensionAPIFactory"));
                    mDashboardExtendedAPI = pluginFactory.GetAPIImplementation<IDashboardConfigurationExtendedAPI>(this);
                }

                return mDashboardExtendedAPI; 
            }
        }
    }
}
