/*
 * Hands out API objects for components: each GetApiImplementation call creates a new wrapper over
 * the same services handler, chosen by an exact match on the requested interface type.
 * ComponentManagerService registers one instance of this factory under a fixed name.
 */
using System;

using Mimera.GatewayCore.Api.PersistentStorage;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Mimera.GatewayCore.PDC.Persistent;

namespace Mimera.GatewayCore.PDC.Component
{
    #region Class: ComponentManagerServiceAPIFactory

    /// <summary>
    /// This class implements the contract for IAPIFactory.
    /// It returns the implementation of the API's
    /// </summary>
    public class ComponentManagerServiceAPIFactory : IGatewayCoreApiFactory
    {
        #region Attributes
        /// <summary>
        /// Shared by every wrapper this factory creates, so they all reach the same gateway
        /// services.
        /// </summary>
        private readonly IServicesHandler mServicesHandler;
        #endregion Attributes

        #region Properties
        /// <summary>
        /// Gets the Process Data Container service handler interface.
        /// </summary>
        public IServicesHandler ServicesHandler => mServicesHandler;
        #endregion Properties

        #region Constructor
        public ComponentManagerServiceAPIFactory(IServicesHandler servicesHandler)
        {
            mServicesHandler = servicesHandler;
        }
        #endregion Constructor

        #region Public methods
        public TApiType GetApiImplementation<TApiType>() where TApiType : class, IGatewayCoreGeneralApi
        {
            // Matching uses type equality, so a base or derived interface of these three does not
            // match and falls through to NotSupportedException.
            if (typeof(TApiType) == typeof(IGatewayStateManager))
            {
                return new ServicesHandlerAPI(mServicesHandler) as TApiType;
            }
            if (typeof(TApiType) == typeof(IGatewayComponentManager))
            {
                return new ComponentManagerServiceAPI(mServicesHandler) as TApiType;
            }
            if (typeof(TApiType) == typeof(IPersistentStorage))
            {
                return new PersistentStorageAPI(mServicesHandler) as TApiType;
            }

            throw new NotSupportedException();
        }
        #endregion Public methods
    }
    #endregion Class: ComponentManagerServiceAPIFactory
}
