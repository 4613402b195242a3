using System.Collections.Generic;
using System.ComponentModel.Composition;

using Mimera.GatewayCore.Api.Queue;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace Mimera.GatewayCore.PDC.Queue
{
    /// <summary>
    /// Thin facade over IQueueService. Every call looks the service up from the handler at call
    /// time, so this class holds no queue state of its own.
    /// </summary>
    public class QueueAPI : IQueue, IGatewayCoreGeneralApi
    {
        public IServicesHandler ServiceHandler { get; }
        /// <summary>
        /// The handler is stored without a null check. A null handler only fails, with
        /// NullReferenceException, on the first queue call.
        /// </summary>
        public QueueAPI(IServicesHandler serviceHandler)
        {
            ServiceHandler = serviceHandler;
        }

        #region IQueue

        /// <summary>
        /// Returns true if a Supplier queue already exists.
        /// </summary>
        public bool ExistsSupplierQueue(string channel, string guid)
        {
            return ServiceHandler.GetService<IQueueService>().ExistsSupplierQueue(channel, guid);
        }

        /// <summary>
        /// Creates specified queue.
        /// </summary>
        /// <param name="channel">Unique channel name</param>
        /// <param name="guid">Unique queue identifier</param>
        /// <param name="capacity">queue size</param>
        /// <param name="warningLevel">before queue is full to warn the watchdog timer.</param>
        /// <param name="errorLevel">before queue is full to issue an alarm to the watchdog timer.</param>
        /// <param name="owner">Name of the owner of the channel</param>
        /// <returns>queue descriptor</returns>
        public IList<string> CreateQueue(
            string channel, 
            string guid, 
            int capacity, 
            int warningLevel, 
            int errorLevel, 
            string owner)
        {
            // Arguments are passed through unchanged. Capacity is not checked against the warning
            // and error levels here.
            return ServiceHandler.GetService<IQueueService>().CreateQueue(channel, guid, 
                capacity, warningLevel, errorLevel, owner);
        }
        public IList<string> GetDescriptorSupplierQueue(string channel, string owner)
        {
            return ServiceHandler.GetService<IQueueService>().GetDescriptorSupplierQueue(channel, owner);
        }


        /// <summary>
        /// Gets specified queue for reading
        /// </summary>
        /// <param name="channel">Unique channel name</param>
        /// <param name="owner">Name of the owner of the channel</param>
        /// <returns>queue instance</returns>
        public IList<ISupplier> GetSupplierQueue(string channel, string owner)
        {
            return ServiceHandler.GetService<IQueueService>().GetSupplierQueue(channel, owner);
        }

        /// <summary>
        /// Gets a queue descriptor with optional <paramref name="client"/>.
        /// </summary>
        /// <param name="channel">Unique channel name</param>
        /// <param name="client">Client identifier or null</param>
        /// <returns>queue descriptors</returns>
        public IList<string> GetDescriptorDepositQueue(string channel, string client)
        {
            // A null client is forwarded as is, matching the optional client in the summary.
            return ServiceHandler.GetService<IQueueService>().GetDescriptorDepositQueue(channel, client);
        }

        /// <summary>
        /// Gets specified queue for writing
        /// </summary>
        /// <param name="channel">Unique channel name</param>
        /// <param name="client">Client identifier or null</param>
        /// <returns>queue instance</returns>
        public IList<IDeposit> GetDepositQueue(string channel, string client)
        {
            return ServiceHandler.GetService<IQueueService>().GetDepositQueue(channel, client);
        }

        #endregion
    }
}
