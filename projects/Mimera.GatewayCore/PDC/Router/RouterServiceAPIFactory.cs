/*
 * Hands out the router API through the abstract API factory, where RouterService registers it
 * under its factory name; each request builds a new RouterServiceApi on the same services handler.
 */
using Mimera.GatewayCore.Api.Router;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Mimera.GatewayCore.PDC.Router;
using System;

namespace Mimera.GatewayCore.PDC.Router
{
    internal class RouterServiceApiFactory : IGatewayCoreApiFactory
    {
        private IServicesHandler mServiceHandler;

        public RouterServiceApiFactory(IServicesHandler servicesHandler)
        {
            mServiceHandler = servicesHandler;
        }

        public TApiType GetApiImplementation<TApiType>() where TApiType : class, IGatewayCoreGeneralApi
        {
            if (typeof(TApiType) == typeof(IGatewayCoreRouter))
            {
                return new RouterServiceApi(mServiceHandler) as TApiType;
            }
            // Any other API type is refused with an exception rather than a null result.
            throw new NotSupportedException();
        }
    }
}
