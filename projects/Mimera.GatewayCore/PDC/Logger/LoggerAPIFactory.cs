using System;

using Mimera.GatewayCore.Api.Logger;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace Mimera.GatewayCore.PDC.Logger
{
    /// <summary>
    /// Implementation of a <see cref="IGatewayCoreApiFactory"/> generating instances of <see cref="ILoggerProvider"/>.
    /// </summary>
    public class LoggerAPIFactory : IGatewayCoreApiFactory
    {
        /// <summary>
        /// The <see cref="IServicesHandler"/> instance.
        /// </summary>
        private readonly IServicesHandler mServicesHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggerAPIFactory"/> class.
        /// </summary>
        /// <param name="servicesHandler">The <see cref="IServicesHandler"/> instance.</param>
        public LoggerAPIFactory(IServicesHandler servicesHandler)
        {
            mServicesHandler = servicesHandler;
        }

        /// <inheritdoc cref="IGatewayCoreApiFactory.GetApiImplementation{TAPIType}()"/>
        public TAPIType GetApiImplementation<TAPIType>()
            where TAPIType : class, IGatewayCoreGeneralApi
        {
            // Only an exact match on ILoggerProvider is served. A derived interface or any other
            // API type falls through to the exception.
            if (typeof(TAPIType) == typeof(ILoggerProvider))
            {
                // Every request gets a new LoggerAPI. The cast goes through IGatewayCoreGeneralApi
                // because C# has no direct conversion from a concrete class to a type parameter.
                return (TAPIType)(IGatewayCoreGeneralApi)new LoggerAPI(mServicesHandler);
            }

            throw new NotSupportedException();
        }
    }
}
