using System;
using System.Collections.Generic;
using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace Mimera.GatewayCore.Api.Component
{
    /// <summary>
    /// Component API shared by all components.
    /// </summary>
    public interface IComponentBase : IDisposable
    {
        #region Properties

        /// <summary>
        /// Gets the name of the component. no default value.
        /// Only one instance per named component.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// These hold the same meaning as on IAdapter: the factory instance that created the
        /// component and its contract name. IAdapter and IComponentBase are unrelated types with
        /// matching members, so code handling both needs separate casts.
        /// </summary>
        string FactoryName { get; }
        string ContractName { get; }

        /// <summary>
        /// Gets the information for the component and its instances. no default value.
        /// Provides some information on the type of the instance.
        /// </summary>
        string GetInformation { get; }

        /// <summary>
        /// Gets the state of the class
        /// </summary>
        ComponentState State { get; }

        /// <summary>
        /// PROPERTY changed -- Notify EVENT handler.
        /// </summary>
        event EventHandler<ComponentStateChangedEventArgs> StateChanged;


        #region Additional properties for testing purposes and mature error handling and (later) logging

        /// <summary>
        /// This string will be set, when an exception occurs (e.g. logger not initialized).
        /// If the string is not empty the application may be expected to hang or malfunction
        /// </summary>
        string ErrorInfo { get; }

        #endregion

        #endregion

        #region Methods and multitextport info

        /// <summary>
        /// GetConfiguration - fills in and returns the data contract for persisting the configuration.
        /// </summary>
        ConfigItem GetConfiguration();

        /// <summary>
        /// SetConfiguration - called at application initialisation and on profile switch. Configuration 
        /// sets up all internal values of the object. Returns true if successful.
        /// Best to call after the Initialisation occured (to have a logger already set up)
        /// </summary>
        bool SetConfiguration(ConfigItem item);

        /// <summary>
        /// Initialize
        /// </summary>
        bool Initialize(IGatewayCoreApiFactory parentFactory);

        /// <summary>
        /// LoadDependencies - The Class implementing this method shall use the following to get
        /// the APIs it needs (Logging etc.):
        ///             gApi.IsConsumerAvailable.TryGetValue(ILogging.ClassName, out consumerAvailable);
        ///             if (consumerAvailable == true)
        ///             {
        ///                 gApi.SetDesiredApi(ILogging.ClassName);
        ///             }
        /// </summary>
        bool LoadDependencies();

        /// <summary>
        /// GatewayServicesLoaded - All Apis the component needs are loaded at the point of this call.
        /// All APIs the Class 
        /// Service APIs are established
        /// publishes are loaded.
        /// </summary>
        void GatewayServicesLoaded(object sender, EventArgs e);

        /// <summary>
        /// GatewayReady - All Class 2 component APIs are ready to use.
        /// </summary>
        void GatewayReady(object sender, EventArgs e);

        /// <summary>
        /// GatewayStart - To be called after all services are active (not called if application is
        /// in degraded mode). Implemented in IGateway
        /// </summary>
        void GatewayStart(object sender, EventArgs e);

        /// <summary>
        /// These are the APIs this component publishes. Other components reach them through the
        /// factory in their LoadDependencies, as described above.
        /// </summary>
        IList<IGatewayCoreGeneralApi> GetPublishedApi();

        /// <summary>
        /// GetCapabilities - returns a list of capabilities (could be 
        /// "Image is frozen" or "Communication is HL7 ASTM LIS2")
        /// </summary>
        IList<string> GetCapabilities();
        #endregion
    }
}
