using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCoreConfiguration.Deserialized;
using System;
using System.Collections.Generic;

namespace Mimera.GatewayCoreConfiguration.Deployment
{
    /// <summary>
    /// Interface for deployment utility.
    /// </summary>
    public interface IDeploymentUtility : IDisposable
    {
        /// <summary>
        /// The current core version requirement.
        /// <para>
        /// Minimum required and latest supported core version.
        /// </para>
        /// </summary>
        /// <param name="coreRequirement">The core requirements for a setup.</param>
        void ValidateCoreCompatibility(IList<IDictionary<DeploymentDocument, string>> coreRequirement);

        /// <summary>
        /// Deploys the items.
        /// </summary>
        /// <remarks>
        /// set up <see cref="DocumentManager.IDocumentManager"/>, <see cref="DocumentManager.IDocumentManager.DeploymentItems"/> and <see cref="DocumentManager.IDocumentManager.CoreMessageRouting"/>.
        /// </remarks>
        /// <param name="configurationSettings">Sets up environment variables.</param>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        void Deploy(IDictionary<DeploymentSetting, string> configurationSettings);

        /// <summary>
        /// The deploy items as DeployItems.
        /// </summary>
        DeploymentItems DeployItems { get; }

        /// <summary>
        /// The core message routing.
        /// </summary>
        MessageRouting DeployMessageRouting { get; }

        /// <summary>
        /// The deployment items.
        /// </summary>
        IList<IDeploymentItem> DeploymentItems { get; }

        /// <summary>
        /// Checks if there is any deployment items.
        /// </summary>
        bool HasDeploymentItems { get; }

        /// <summary>
        /// Checks if an item (an instance of an element/module) is registered.
        /// </summary>
        /// <param name="item">The item type.</param>
        /// <param name="name">The name of the item.</param>
        /// <returns>A deployment item if found.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        IDeploymentItem GetDeploymentItemByName(GatewayItem item, string name);

        /// <summary>
        /// The registered deployment items for a specified type.
        /// </summary>
        /// <param name="item">The item type.</param>
        /// <returns>A collection of deployment items.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        IList<IDeploymentItem> GetDeploymentItemByItem(GatewayItem item);

        /// <summary>
        /// The deployment items that for the Gateway are interested of.
        /// <para>
        /// Valid items are: Supplier, Mediator, Consumer and Depository.
        /// </para>
        /// </summary>
        /// <returns>A collection of deployment items</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        IList<IDeploymentItem> GetValidDeploymentItems();

        /// <summary>
        /// Gets the factory value of a deployment item.
        /// </summary>
        /// <param name="itemType">The item type.</param>
        /// <param name="itemName">The item name.</param>
        /// <returns>The factory value if found.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        string GetPublishedApiFactory(GatewayItem itemType, string itemName);

        /// <summary>
        /// Gets the list of <see cref="QueueType.Supplier"/> queues.
        /// </summary>
        /// <returns>A collection of supplier queues.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        IList<IDeploymentQueue> GetSupplierQueues();

        /// <summary>
        /// Gets the list of <see cref="QueueType.Deposit"/> queues.
        /// </summary>
        /// <returns>A collection of deposit queues.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        IList<IDeploymentQueue> GetDepositQueues();

        /// <summary>
        /// Checks if all deployment items has a specific state.
        /// <para>
        /// Normally this would be used to check if all deployment items are properly registered.
        /// </para>
        /// </summary>
        /// <param name="state">The type of state to check.</param>
        /// <returns>true if successful.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        bool DeploymentSuccess(DeployItemState state);

        /// <summary>
        /// Determines whether [is routing-type enabled] for the specified item.
        /// </summary>
        /// <param name="item">The item to check.</param>
        /// <param name="name">The name of the item to check.</param>
        /// <returns>true if successful.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        bool RoutingEnabled(GatewayItem item, string name);

        /// <summary>
        /// Validates document and libraries.
        /// </summary>
        /// <param name="item"><see cref="GatewayItem"/>The <see cref="GatewayItem"/> to validate.</param>
        /// <param name="libraryFiles">A list of libraries to verify.</param>
        /// <returns>true if successful.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        bool Validate(GatewayItem item, IList<string> libraryFiles);
    }
}
