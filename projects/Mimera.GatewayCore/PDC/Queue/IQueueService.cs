using System;
using Mimera.GatewayCore.Api.Queue;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace Mimera.GatewayCore.PDC.Queue
{
    /// <summary>
    /// Queue implementation. This implementation is a PDC and does not 
    /// communicate with other Gateways using Queue. 
    /// </summary>
    public interface IQueueService : IQueue, IGatewayCoreGeneralApi, IService, System.IDisposable
    {
        /// <summary>
        /// Queue Factory Name. Factories are loaded in alphabetic order or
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
        /// Factory names load alphabetically, so renaming this factory can move it relative to
        /// RouterService in the order described above.
        /// </summary>
        bool IsQueueRoutingRequired();

        /// <summary>
        /// Start User application Queue
        /// </summary>
        void CreateDeploymentQueues();
    }
}
