#region Using Directives

using System;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.Api.PersistentStorage;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Mimera.GatewayCore.PDC.Configuration;
using Mimera.GatewayCore.PDC.Persistent;

using IGatewayCoreApiFactory = Mimera.GatewayCore.GatewayCoreAbstractApi.IGatewayCoreApiFactory;

#endregion

namespace Mimera.GatewayCore.PDC.Admin
{
	/// <summary>AdminAPIFactory.</summary>
	public class AdminAPIFactory : IGatewayCoreApiFactory
	{
		private readonly IServicesHandler mServicesHandler;

		/// <summary>Gets the <see cref="IServicesHandler"/> for calling Gateway methods.</summary>
		public IServicesHandler ServicesHandler => mServicesHandler;

		/// <summary>Initializes a new instance of the <see cref="AdminAPIFactory"/> class.</summary>
		/// <param name="servicesHandler">The <see cref="IServicesHandler"/> for calling gateway methods.</param>
		public AdminAPIFactory(IServicesHandler servicesHandler)
		{
			// The handler is stored without a null check, so a null handler only fails on the
			// first API call.
			mServicesHandler = servicesHandler;
		}

		/// <summary>Gets Gateway API implementation by one <see cref="IGatewayCoreGeneralApi"/> for requested <typeparamref name="TApiType"/></summary>
		/// <typeparam name="TApiType">The requested API type for searching the matching API.</typeparam>
		/// <returns>Gateway API of type <typeparamref name="TApiType"/> (cf. <see cref="IGatewayCoreGeneralApi"/>).</returns>
		/// <exception cref="NotSupportedException">if API of type <typeparamref name="TApiType"/> is not available in factory.</exception>
		public TApiType GetApiImplementation<TApiType>() where TApiType : class, IGatewayCoreGeneralApi
		{
			// Fills the portion of the API AdminAPIFactory deals with
			if (typeof(TApiType) == typeof(IGateway))
			{
				// Both IGateway and IGatewayAdmin map to AdminManagementAPI. Every call builds a
				// fresh instance, and all instances share the one handler. The 'as' cast gives
				// null rather than throwing if the created type does not implement TApiType.
				return new AdminManagementAPI(mServicesHandler) as TApiType;
			}

			if (typeof(TApiType) == typeof(IGatewayStateManager))
			{
				return new ServicesHandlerAPI(mServicesHandler) as TApiType;
			}

			if (typeof(TApiType) == typeof(IGatewayAdmin))
			{
				return new AdminManagementAPI(mServicesHandler) as TApiType;
			}

			if (typeof(TApiType) == typeof(IPersistentStorage))
			{
				return new PersistentStorageAPI(mServicesHandler) as TApiType;
			}

			// Matching is by exact type identity, so interfaces derived from or implemented by the
			// listed ones are rejected here too.
			throw new NotSupportedException();
		}
	}
}
