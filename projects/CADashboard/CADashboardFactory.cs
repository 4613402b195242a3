/*
 * Answers the gateway core's API lookup: only IGatewayAccess is supported, and it returns the
 * shared access singleton, while any other type throws NotSupportedException.
 */
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using System;

namespace CADashboard
{
  public class CADashboardFactory : IGatewayCoreApiFactory
  {
    public CADashboardFactory(string factoryName)
    {
      FactoryName = factoryName;
    }

    /// <summary>
    /// Static with an internal setter, so each new factory overwrites the single name shared by all
    /// instances.
    /// </summary>
    public static string FactoryName { get; internal set; }

    TApiType IGatewayCoreApiFactory.GetApiImplementation<TApiType>() => GetApiImplementation<TApiType>();

    protected static TApiType GetApiImplementation<TApiType>() where TApiType : class, IGatewayCoreGeneralApi
    {
      if (typeof(TApiType) == typeof(IGatewayAccess))
        return CADashboardAccess.Instance as TApiType;

      throw new NotSupportedException();
    }
  }
}
