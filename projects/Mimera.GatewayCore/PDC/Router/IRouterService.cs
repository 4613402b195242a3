using Mimera.GatewayCore.Api.Router;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace Mimera.GatewayCore.PDC.Router
{
    /// <summary>
    /// Router implementation is a PDC implementation. Transfers queue 
    /// communication between Gateways.     
    /// </summary>
    public interface IRouterService : IGatewayCoreRouter, IGatewayCoreGeneralApi, IService, System.IDisposable
    {
        /// <summary>
        /// Router Factory Name. Factories are loaded in alphabetic order or
        /// Factory name. Loading is started with PDC, all other services.
        /// AdaptersService, RouterService, ComponentService and finally QueueService.  
        /// RouterTickets are used to publish/subscribe user and message queues 
        /// 
        /// Binding Publish-Subscribe, Request-Response Subscribers are connected automatically
        /// to user queues those have default response queue defined. 
        /// 
        /// </summary>       
        string FactoryName { get; }

        /// <summary>
        /// Router tickets are tied to the load order above; renaming a factory can change that
        /// order, because factories load alphabetically by name.
        /// </summary>
        void CreateRouterTickets();
    }
}
