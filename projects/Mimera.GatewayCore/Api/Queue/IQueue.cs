namespace Mimera.GatewayCore.Api.Queue
{
    using System.Collections.Generic;

    using GatewayCoreAbstractApi;

    /// <summary>
    /// Specifies a common interface for the <see cref="Queue"/> API.
    /// </summary>
    public interface IQueue : IGatewayCoreGeneralApi
    {
        /******************** Public Methods ********************/

        #region Queue API

        /// <summary>
        /// Interrogates a supplier queue implementation to determine it's existence.
        /// </summary>
        /// <param name="channel">
        /// The channel identity to scope the operation.
        /// </param>
        /// <param name="guid">
        /// The globally unique supplier queue identifier.
        /// </param>
        /// <returns>
        /// Returns a boolean value indicating true or false for the existence of the queue.
        /// </returns>
        bool ExistsSupplierQueue(string channel, string guid);

        /// <summary>
        /// Instantiates and starts a supplier queue processor.
        /// </summary>
        /// <param name="channel">
        /// The channel identity to scope the operation.
        /// </param>
        /// <param name="guid">
        /// The globally unique queue identifier.
        /// </param>
        /// <param name="capacity">
        /// The queue capacity.
        /// </param>
        /// <param name="warningLevel">
        /// The queue warning level.
        /// </param>
        /// <param name="errorLevel">
        /// The queue error level.
        /// </param>
        /// <param name="owner">
        /// The owner of the supplier queue.
        /// </param>
        /// <returns>
        /// Returns a list of the supplier queues descriptors.
        /// </returns>
        IList<string> CreateQueue(string channel, string guid, int capacity, int warningLevel, int errorLevel, string owner);

        /// <summary>
        /// Gets a list of supplier queue descriptors.
        /// </summary>
        /// <param name="channel">
        /// The channel identity to scope the operation.
        /// </param>
        /// <param name="owner">
        /// The user declaring ownership of the requested queues.
        /// </param>
        /// <returns>
        /// Returns a list of the supplier queues descriptors.
        /// </returns>
        IList<string> GetDescriptorSupplierQueue(string channel, string owner);

        /// <summary>
        /// Gets a list of supplier queues.
        /// </summary>
        /// <param name="channel">
        /// The channel identity to scope the operation.
        /// </param>
        /// <param name="owner">
        /// The user declaring ownership of the requested queues.
        /// </param>
        /// <returns>
        /// Returns a list of the supplier queues.
        /// </returns>
        IList<ISupplier> GetSupplierQueue(string channel, string owner);

        /// <summary>
        /// Gets a list of deposit queue descriptors.
        /// </summary>
        /// <param name="channel">
        /// The channel identity to scope the operation.
        /// </param>
        /// <param name="client">
        /// The connected client scoping the operation.
        /// </param>
        /// <returns>
        /// Returns a list of the deposit queues descriptors.
        /// </returns>
        IList<string> GetDescriptorDepositQueue(string channel, string client);

        /// <summary>
        /// Gets a list of deposit queues.
        /// </summary>
        /// <param name="channel">
        /// The channel identity to scope the operation.
        /// </param>
        /// <param name="client">
        /// The connected client scoping the operation.
        /// </param>
        /// <returns>
        /// Returns a list of the deposit queues.
        /// </returns>
        IList<IDeposit> GetDepositQueue(string channel, string client);
        #endregion
    }
}
