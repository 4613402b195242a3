using Mimera.GatewayCore.Api.Router;
using Mimera.GatewayCore.Api.Configuration;
using System.Collections.Generic;
using Mimera.GatewayCore.PDC.Router;

namespace Mimera.GatewayCore.PDC.Router
{
    /// <summary>
    /// Public API for the RouterService.
    /// </summary>
    public class RouterServiceApi : IGatewayCoreRouter
    {
        /// <summary>
        /// The router service is looked up through this handler on every call rather than stored,
        /// so this class keeps no router state of its own.
        /// </summary>
        private IServicesHandler ServicesHandler { get; }

        /// <summary>
        /// Default Constructor.
        /// </summary>
        /// <param name="servicesHandler">servicesHandler.</param>
        ///
        public RouterServiceApi(IServicesHandler servicesHandler)
        {
            ServicesHandler = servicesHandler;
        }

        /// <summary>
        /// Property gets the list of all routable items.
        /// </summary>
        /// <returns>IList. List of IDeploymentItems.</returns>
        ///
        public IList<IDeploymentItem> RoutableItems => ServicesHandler.GetService<IRouterService>().RoutableItems;

        /// <summary>
        /// Method for getting a specific router ticket.
        /// </summary>
        /// <param name="client">String; Client identifier.</param>
        ///
        public IGatewayCoreRouterTicket GetRouterTicket(string client)
        {
            // The client identifier is forwarded unchanged to the current router service.
            return ServicesHandler.GetService<IRouterService>().GetRouterTicket(client);
        }
    }
}
