using System.Collections.Generic;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace DataLinkAdapter
{
    /// <summary>
    /// The IGatewayAccess half of the DataLinkAdapter's published API: what other plug-ins post to the DataLinkAdapter
    /// goes on, as the REST routes' data does, to every adapter with capability ShowDashboardInfo.
    /// </summary>
    public partial class DataLinkAdapterAccess
    {
        private const string DATA_SOURCE_API_FACTORY = "GatewayDataSourceAPIFactory";
        private const string DESIRED_CA_CAPABILITY_SHOW_DASHBOARD_INFO = "ShowDashboardInfo";

        /// <summary>
        /// Forwards the value to the dashboard adapters, which tell its kind from its content.
        /// </summary>
        /// <param name="incomingValue">The instrument, run curve or usage data (JSON).</param>
        public void Post(object incomingValue)
        {
            // With no dashboard adapter present, the value is dropped and no error is raised.
            foreach (var gatewayAccess in DashboardApis())
            {
                gatewayAccess.Post(incomingValue);
            }
        }

        /// <summary>
        /// Forwards the value and its description to the dashboard adapters.
        /// </summary>
        /// <param name="incomingValue">The instrument, run curve or usage data (JSON).</param>
        /// <param name="description">The kind of data: updateinstrument, updateinstrumentcurvedata or updateinstrumentusagedata.</param>
        public void Post(object incomingValue, string description)
        {
            foreach (var gatewayAccess in DashboardApis())
            {
                gatewayAccess.Post(incomingValue, description);
            }
        }

        /// <summary>
        /// Looked up again on every post and yielded lazily, so dashboard adapters that register
        /// later are reached. Adapters that publish no IGatewayAccess are skipped.
        /// </summary>
        private static IEnumerable<IGatewayAccess> DashboardApis()
        {
            // Static, so the data source API comes from the named global factory rather than from
            // any adapter instance.
            var dataSourceApi = GatewayCoreAbstractApiFactory.UniqueInstance.GetApiFactory(DATA_SOURCE_API_FACTORY).GetApiImplementation<IGatewayDataSource>();
            foreach (var adapter in dataSourceApi.GetAdapters(new List<string> { DESIRED_CA_CAPABILITY_SHOW_DASHBOARD_INFO }))
            {
                foreach (var api in adapter.GetPublishedApi())
                {
                    // An adapter may publish several APIs; each one that is an IGatewayAccess gets
                    // the post.
                    if (api is IGatewayAccess gatewayAccess)
                    {
                        yield return gatewayAccess;
                    }
                }
            }
        }
    }
}
