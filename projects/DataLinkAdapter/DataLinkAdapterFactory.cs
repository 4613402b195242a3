using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Gateway;
using System;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace DataLinkAdapter
{
    /// <summary>
    /// Implementation of a simple adapter factory for the data link adapter.
    /// </summary>
    public class DataLinkAdapterFactory : IGatewayCoreApiFactory
    {
        /// <summary>
        /// Gets the name of the factory.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public static string FactoryName { get; internal set; }

        /// <summary>
        /// FactoryName is static, so the name given to the most recently constructed factory is the
        /// one every reader sees.
        /// </summary>
        public DataLinkAdapterFactory(string factoryName)
        {
            FactoryName = factoryName;
        }

        /// <summary>
        /// Explicit interface member that forwards to the protected static implementation.
        /// </summary>
        TApiType IGatewayCoreApiFactory.GetApiImplementation<TApiType>()
        {
            return GetApiImplementation<TApiType>();
        }

        /// <summary>
        /// Gets the API implementation.
        /// </summary>
        /// <typeparam name="TApiType">The type of the api type.</typeparam>
        /// <exception cref="NotSupportedException"></exception>
        protected static TApiType GetApiImplementation<TApiType>() where TApiType : class, IGatewayCoreGeneralApi
        {
            // Only IGatewayAccess is served, always as the shared DataLinkAdapterAccess instance;
            // any other API type throws NotSupportedException.
            if (typeof(TApiType) == typeof(IGatewayAccess))
            {
                return DataLinkAdapterAccess.Instance as TApiType;
            }

            throw new NotSupportedException();
        }
    }
}
