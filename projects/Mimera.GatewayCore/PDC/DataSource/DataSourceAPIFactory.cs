namespace Mimera.GatewayCore.PDC.DataSource
{
    using System;
    using Api.Gateway;
    using Api.PersistentStorage;
    using GatewayCoreAbstractApi;
    using PDC.Persistent;

    /// <summary>
    /// Implements the interface between a Gateway Service and the modules which is deployed.
    /// Gateway DL components choose which API to implement and call the different methods.
    /// <para>
    /// GatewayAPI is chosen for the data source adapter service. 
    /// 
    /// The functionalities provided are the only authorized functionalities relative to the GatewayAPI.
    /// </para>
    /// </summary>
    public class DataSourceAPIFactory : IGatewayCoreApiFactory
    {
        /// <summary>
        /// Reference to servicesHandler when this API is created.
        /// </summary>
        private readonly IServicesHandler mServicesHandler;

        /// <summary>
        /// Reference to servicesHandler.
        /// </summary>
        public IServicesHandler ServicesHandler => this.mServicesHandler;

        /// <summary>
        /// Creates the instance of Data Source API Factory to be used at RunTime by dependent components.
        /// </summary>
        /// <param name="servicesHandler">Reference to the Service Handler.</param>
        public DataSourceAPIFactory(IServicesHandler servicesHandler)
        {
            this.mServicesHandler = servicesHandler;
        }

        /// <summary>
        /// Allows calling modules to obtain an API definition which their implementation is passed. 
        /// </summary>
        /// <typeparam name="TApiType">Type of the API.</typeparam>
        /// <returns>The implementation of the API.</returns>
        public TApiType GetApiImplementation<TApiType>()
            where TApiType : class, IGatewayCoreGeneralApi
        {
            // Matching is by exact type, not assignability, so a derived interface or a concrete
            // class falls through to the exception. Each call builds a new instance; nothing is
            // cached.
            if (typeof(TApiType) == typeof(IGateway))
            {
                return (TApiType)(IGateway)(new DataSourceManagementAPI(mServicesHandler));
            }
            else if (typeof(TApiType) == typeof(IGatewayStateManager))
            {
                return (TApiType)(IGatewayStateManager)(new ServicesHandlerAPI(mServicesHandler));
            }
            else if (typeof(TApiType) == typeof(IGatewayDataSource))
            {
                // Same class as for IGateway, but a separate instance from any earlier IGateway
                // request.
                return (TApiType)(IGatewayDataSource)(new DataSourceManagementAPI(mServicesHandler));
            }
            else if (typeof(TApiType) == typeof(IPersistentStorage))
            {
                // The cast goes through object because a class type cannot be converted straight
                // to a type parameter; it is checked at run time.
                return (TApiType)(object)new PersistentStorageAPI(mServicesHandler);
            }
            else
            {
                // Unlisted API types throw rather than return null.
                throw new NotSupportedException();
            }
        }
    }
}
