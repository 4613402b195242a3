namespace Mimera.GatewayCore.PDC.Client
{
    using System;
    using Mimera.GatewayCore.Api.Adapter;
    using Mimera.GatewayCore.Api.Gateway;
    using Mimera.GatewayCore.Api.PersistentStorage;
    using Mimera.GatewayCore.GatewayCoreAbstractApi;
    using Mimera.GatewayCore.PDC.Admin;
    using Mimera.GatewayCore.PDC.Component;
    using Mimera.GatewayCore.PDC.DataSource;
    using Mimera.GatewayCore.PDC.Configuration;
    using Mimera.GatewayCore.PDC.Persistent;
    using Mimera.GatewayCore.PDC.Queue;
    using Mimera.GatewayCore.PDC.Reports;
    using Mimera.GatewayCore.PDC.Router;

    /// <summary>
    ///     The API factory for the client adapters
    ///     Responsibility:
    ///     - Provides the APIs requested by client adapters.
    /// </summary>
    public class ClientAPIFactory : IGatewayCoreApiFactory
    {
        /// <summary>
        ///     Reference to the services handler.
        /// </summary>
        private readonly IServicesHandler mServicesHandler;

        /// <summary>
        ///     Gets the reference to the services handler.
        /// </summary>
        public IServicesHandler ServicesHandler
        {
            get { return this.mServicesHandler; }
        }

        /// <summary>
        ///     Constructor.
        ///     Requested by the client manager.
        /// </summary>
        /// <param name="servicesHandler">Reference to the services handler.</param>
        public ClientAPIFactory(IServicesHandler servicesHandler)
        {
            // The handler is stored as given without a null check, and every API object this
            // factory creates shares it.
            this.mServicesHandler = servicesHandler;
        }

        /// <summary>
        ///     Gets the references to a core component.
        /// </summary>
        /// <typeparam name="TApiType">Name of the component.</typeparam>
        /// <returns>Reference to the component.</returns>
        public TApiType GetApiImplementation<TApiType>() where TApiType : class, IGatewayCoreGeneralApi
        {
            // Use case: 
            // Requested by a specific client adapter in the process of programmatically registering itself (the specific client adapter). The Gateway will then receive this client adapter instance.
            if (typeof(TApiType) == typeof(IGateway))
            {
                // IGateway and IGatewayClient both map to ClientManagementAPI, and each call
                // creates a new instance. The "as" cast yields null rather than throwing if the
                // created type does not implement TApiType.
                return new ClientManagementAPI(this.mServicesHandler) as TApiType;
            }
            // Use case: 
            // Requested by a specific gateway entity component in the process of programmatically registering itself (the specific gateway entity component). The Gateway will then receive this gateway entity component instance
            if (typeof(TApiType) == typeof(IGatewayStateManager))
            {
                return new ServicesHandlerAPI(this.mServicesHandler) as TApiType;
            }
            // Use case: 
            // Requested by a specific client adapter in the process of programmatically registering itself (the specific client adapter). The Gateway will then receive this client adapter instance.
            if (typeof(TApiType) == typeof(IGatewayClient))
            {
                return new ClientManagementAPI(this.mServicesHandler) as TApiType;
            }
            // Use case: 
            // Requested by the client adapter so it can store its own information, credentials, configuration, or parameters.
            if (typeof(TApiType) == typeof(IPersistentStorage))
            {
                return new PersistentStorageAPI(this.mServicesHandler) as TApiType;
            }
            // Any other API type throws, even one that also derives from IGatewayCoreGeneralApi.
            // Callers must request one of the four interfaces above.
            throw new NotSupportedException();
        }
    }
}
