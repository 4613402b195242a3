using System;

using Mimera.GatewayCore.Api.Gateway;

using Mimera.GatewayCore.PDC.Queue;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace Mimera.GatewayCore.PDC.Queue
{
    /// <summary>
    /// API Factory for Queue library.
    /// </summary>
	internal class QueueAPIFactory : IGatewayCoreApiFactory
	{
	    private IServicesHandler mServiceHandler;

        /// <summary>
        /// Cnstructs a factory.
        /// </summary>
        public QueueAPIFactory(IServicesHandler servicesHandler)
        {
            mServiceHandler = servicesHandler;
        }

        /// <summary>
        /// Gets an API instance.
        /// </summary>
	    public TApiType GetApiImplementation<TApiType>()
            where TApiType : class, IGatewayCoreGeneralApi
	    {
	        // Matching is on the exact type. Each request returns a new QueueAPI that shares this
	        // factory's handler.
	        if (typeof(TApiType) == typeof(Api.Queue.IQueue))
	        {
                return new QueueAPI(mServiceHandler) as TApiType;
            }

	        // Any API type other than IQueue is rejected here.
	        throw new NotSupportedException();
	    }
	}
}
