using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Queue;
using Mimera.GatewayCoreConfiguration.DocumentManager;
using Mimera.GatewayCore.PDC.Exceptions;
using Mimera.GatewayCoreConfiguration.Validate;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimera.GatewayCoreConfiguration.Deployment
{
    /// <summary>
    /// Offers information for a requested deployment.
    /// </summary>
    public class DeploymentUtility : IDeploymentUtility
    {
        /// <summary>
        /// The logging interface for the current session.
        /// </summary>
        private readonly ILogger mCoreLog;
        /// <summary>
        /// The interface for document deployment.
        /// </summary>
        private readonly IDocumentManager mDocumentManager;
        /// <summary>
        /// The interface for validating documents and libraries.
        /// </summary>
        private readonly IValidator mValidator;
        /// <summary>
        /// Dispose will not perform resource tasks if true.
        /// </summary>
        private bool mDisposed;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="coreLog">The logging interface for the current session.</param>
        /// <param name="documentManager">The interface for document deployment.</param>
        /// <param name="validator">The interface for validating documents and libraries.</param>
        public DeploymentUtility(ILogger coreLog, IValidator validator, IDocumentManager documentManager)
        {
            // No argument is null-checked. With a null document manager, the item properties
            // return null, but HasDeploymentItems throws NullReferenceException.
            mCoreLog = coreLog;
            mDocumentManager = documentManager;
            mValidator = validator;
        }

        /// <summary>
        /// Validate requirements against imported documents.
        /// </summary>
        /// <param name="coreRequirement">The core requirements for a setup</param>
        /// <exception cref="ObjectDisposedException"></exception>
        public void ValidateCoreCompatibility(IList<IDictionary<DeploymentDocument, string>> coreRequirement)
        {
            // Every public method checks the disposed flag. The properties do not.
            if (IsDisposed)
            {
                throw new ObjectDisposedException($"{nameof(DeploymentUtility)}.{nameof(Deploy)}({coreRequirement})");
            }

            mCoreLog.LogDebug($"{nameof(ValidateCoreCompatibility)} - request to validate core requirements received.");
            mDocumentManager.ValidateCoreCompatibility(coreRequirement);
        }

        /// <summary>
        /// Deploys the items.
        /// </summary>
        /// <param name="configurationSettings">Sets up environment variables.</param>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        public void Deploy(IDictionary<DeploymentSetting, string> configurationSettings)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException($"{nameof(DeploymentUtility)}.{nameof(Deploy)}({configurationSettings})");
            }

            mCoreLog.LogDebug($"{nameof(Deploy)} - request to deploy received.");
            mDocumentManager.Deploy(configurationSettings);
        }

        /// <summary>
        /// The deploy items as DeployItems.
        /// </summary>
        /// <remarks>
        /// Documents that was successfully imported are required in order to access this property.
        /// </remarks>
        public Deserialized.DeploymentItems DeployItems
        {
            // This is null when the document manager is null or nothing has been imported yet.
            get { return mDocumentManager?.DeployItems; }
        }

        /// <summary>
        /// The core message routing.
        /// </summary>
        /// <remarks>
        /// Documents that was successfully imported are required in order to access this property.
        /// </remarks>
        public Deserialized.MessageRouting DeployMessageRouting
        {
            get { return mDocumentManager?.CoreMessageRouting; }
        }

        /// <summary>
        /// The deployment items as a collection.
        /// </summary>
        /// <remarks>
        /// Documents that was successfully imported are required in order to access this property.
        /// </remarks>
        public IList<IDeploymentItem> DeploymentItems
        {
            get { return mDocumentManager?.DeploymentItems; }
        }

        /// <summary>
        /// Checks if there is any deployment items.
        /// </summary>
        public bool HasDeploymentItems
        {
            // There is no null-conditional here, unlike the sibling properties, so a null document
            // manager throws.
            get { return mDocumentManager.HasDeploymentItems; }
        }

        /// <summary>
        /// Checks if an item (an instance of an element/module) is registered.
        /// </summary>
        /// <param name="item">The item type.</param>
        /// <param name="name">The name of the item.</param>
        /// <returns>A deployment item if found.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        public IDeploymentItem GetDeploymentItemByName(GatewayItem item, string name)
        {
            try
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException($"{nameof(DeploymentUtility)}.{nameof(GetDeploymentItemByName)}()");
                }

                // Names are compared ordinally and case-sensitively. Two items with the same type
                // and name give null, exactly as no match does.
                var deployItems = DeploymentItems?.Where(x => x.Item == item).Where(x => x.Name == name).ToList();
                return deployItems?.Count == 1 ? deployItems[0] : null;
            }
            catch (Exception e)
            {
                // Every exception, including ObjectDisposedException, reaches the caller wrapped
                // in GatewayFatalErrorException and logged at Critical level.
                throw new GatewayFatalErrorException($"{nameof(Exception)} occurred in method {nameof(GetDeploymentItemByName)}.", mCoreLog, LogLevel.Critical, e);
            }
        }

        /// <summary>
        /// The registered deployment items for a specified type.
        /// </summary>
        /// <param name="item">The item type.</param>
        /// <returns>A collection of deployment items.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        public IList<IDeploymentItem> GetDeploymentItemByItem(GatewayItem item)
        {
            try
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException($"{nameof(DeploymentUtility)}.{nameof(GetDeploymentItemByItem)}()");
                }

                // This is null when no items are available, and an empty list when none match. The
                // result is ordered by Name.
                return DeploymentItems?.Where(x => x.Item == item).OrderBy(x => x.Name).ToList();
            }
            catch (Exception e)
            {
                throw new GatewayFatalErrorException($"{nameof(Exception)} occurred in method {nameof(GetDeploymentItemByItem)}.", mCoreLog, LogLevel.Critical, e);
            }
        }

        /// <summary>
        /// The deployment items that for the Gateway are interested of.
        /// </summary>
        /// <remarks>
        /// Valid items are: Supplier, Mediator, Consumer and Depository.
        /// </remarks>
        /// <returns>A collection of deployment items</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        public IList<IDeploymentItem> GetValidDeploymentItems()
        {
            try
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException($"{nameof(DeploymentUtility)}.{nameof(GetValidDeploymentItems)}()");
                }

                // Only Supplier, Mediator, Consumer and Depository items pass. Any other
                // GatewayItem value is excluded.
                return DeploymentItems?.Where(x =>
                    x.Item == GatewayItem.Supplier ||
                    x.Item == GatewayItem.Mediator ||
                    x.Item == GatewayItem.Consumer ||
                    x.Item == GatewayItem.Depository).OrderBy(x => x.Name).ToList();
            }
            catch (Exception e)
            {
                throw new GatewayFatalErrorException($"{nameof(Exception)} occurred in method {nameof(GetValidDeploymentItems)}.", mCoreLog, LogLevel.Critical, e);
            }
        }

        /// <summary>
        /// Gets the factory value of a deployment item.
        /// </summary>
        /// <param name="itemType">The item type.</param>
        /// <param name="itemName">The item name.</param>
        /// <returns>The factory value if found.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        public string GetPublishedApiFactory(GatewayItem itemType, string itemName)
        {
            try
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException($"{nameof(DeploymentUtility)}.{nameof(GetPublishedApiFactory)}()");
                }

                // An exception from this call arrives already wrapped, and the catch below wraps
                // it a second time.
                var item = GetDeploymentItemByName(itemType, itemName);
                if (item != null)
                {
                    if (item.PublishedApi?.Factories != null && item.PublishedApi.Factories.Count > 0)
                    {
                        // Only the first published factory counts. Any further entries are
                        // ignored.
                        return item.PublishedApi.Factories[0].GUID;
                    }
                }
                // An empty string, never null, means there is no unique item or it has no factory.
                return string.Empty;
            }
            catch (Exception e)
            {
                throw new GatewayFatalErrorException($"{nameof(Exception)} occurred in method {nameof(GetPublishedApiFactory)}.", mCoreLog, LogLevel.Critical, e);
            }
        }

        /// <summary>
        /// The result is null when no items are available, and an empty list when items exist but
        /// none publish a supplier queue. Errors are logged and rethrown unchanged, not wrapped.
        /// </summary>
        public IList<IDeploymentQueue> GetSupplierQueues()
        {
            try
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException($"{nameof(DeploymentUtility)}.{nameof(GetSupplierQueues)}()");
                }

                if (DeploymentItems == null)
                {
                    return null;
                }

                var supplierQueues = new List<IDeploymentQueue>();

                foreach (IDeploymentItem deploymentItem in DeploymentItems)
                {
                    if (deploymentItem.PublishedApi?.Queues != null)
                    {
                        foreach (IDeploymentQueue deploymentQueue in deploymentItem.PublishedApi.Queues)
                        {
                            // The type must equal the enum name exactly, such as "Supplier",
                            // compared ordinally and case-sensitively. A queue with a null Type
                            // throws NullReferenceException.
                            if (deploymentQueue.Type.Equals(QueueType.Supplier.ToString()))
                            {
                                supplierQueues.Add(deploymentQueue);
                            }
                        }
                    }
                }

                return supplierQueues;
            }
            catch (Exception e)
            {
                mCoreLog.LogError(e, $"{nameof(Exception)} occurred in method {nameof(GetSupplierQueues)}.");
                throw;
            }
        }

        /// <summary>
        /// This mirrors GetSupplierQueues, but reads the items' dependency queues and keeps those
        /// of type Deposit.
        /// </summary>
        public IList<IDeploymentQueue> GetDepositQueues()
        {
            try
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException($"{nameof(DeploymentUtility)}.{nameof(GetDepositQueues)}()");
                }

                if (DeploymentItems == null)
                {
                    return null;
                }

                var depositQueues = new List<IDeploymentQueue>();

                foreach (IDeploymentItem deploymentItem in DeploymentItems)
                {
                    if (deploymentItem.DependencyApi?.Queues != null)
                    {
                        foreach (IDeploymentQueue deploymentQueue in deploymentItem.DependencyApi.Queues)
                        {
                            if (deploymentQueue.Type.Equals(QueueType.Deposit.ToString()))
                            {
                                depositQueues.Add(deploymentQueue);
                            }
                        }
                    }
                }
                return depositQueues;
            }
            catch (Exception e)
            {
                mCoreLog.LogError(e, $"{nameof(Exception)} occurred in method {nameof(GetDepositQueues)}.");
                throw;
            }
        }
        /// <summary>
        /// Checks if all deployment items has a specific state.
        /// </summary>
        /// <remarks>
        /// Normally this would be used to check if all deployment items are properly registered.
        /// </remarks>
        /// <param name="state">The type of state to check.</param>
        /// <returns>true if successful.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="GatewayFatalErrorException"></exception>
        public bool DeploymentSuccess(DeployItemState state)
        {
             try
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException($"{nameof(DeploymentUtility)}.{nameof(DeploymentSuccess)}()");
                }

                if (DeploymentItems != null)
                {
                    // An empty item list counts as success, while a null list counts as failure.
                    // For example, with 3 items of which 2 have the given state, the result is
                    // false.
                    return DeploymentItems.Count.Equals(0) || DeploymentItems.Count(x => x.State == state) == DeploymentItems.Count;
                }
                return false;
            }
            catch (Exception e)
            {
                // Unlike the other methods, this wraps the exception without passing the logger.
                throw new GatewayFatalErrorException($"{nameof(Exception)} occurred in method {nameof(DeploymentSuccess)}.", e);
            }
        }

        /// <summary>
        /// returns true if RoutingType is enabled for a specific item, otherwise false.
        /// </summary>
        /// <param name="item">The item type.</param>
        /// <param name="name">The name of the item.</param>
        /// <returns>true if successful.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        public bool RoutingEnabled(GatewayItem item, string name)
        {
            try
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException($"{nameof(DeploymentUtility)}.{nameof(RoutingEnabled)}()");
                }

                var deployItems = DeploymentItems?.Where(x => x.Item == item).Where(x => x.Name == name).ToList();
                // The distribution check ignores case, so "Routing" matches. A null PublishedApi
                // or Distribution throws, which is logged and yields false.
                if (deployItems?.Count == 1 && deployItems[0].PublishedApi.Distribution.ToUpperInvariant().Equals("ROUTING"))
                {
                    mCoreLog.LogDebug($"{nameof(RoutingEnabled)} is ACTIVE for {item} - {name}.");
                    return true;
                }

                // A missing item, a duplicate name, or any other distribution all fall through to
                // this warning.
                mCoreLog.LogWarning($"{nameof(RoutingEnabled)} is INACTIVE for {item} - {name}. This setting shall normally be ACTIVE!");
            }
            catch (Exception e)
            {
                mCoreLog.LogWarning(e, $"{nameof(Exception)} occurred in method {nameof(RoutingEnabled)} for {item} - {name}.");
            }

            return false;
        }

        /// <summary>
        /// Validates document and libraries.
        /// </summary>
        /// <param name="item"><see cref="GatewayItem"/>The <see cref="GatewayItem"/> to validate.</param>
        /// <param name="libraryFiles">A list of libraries to verify.</param>
        /// <returns>true if successful.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        public bool Validate(GatewayItem item, IList<string> libraryFiles)
        {
            try
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException($"{nameof(DeploymentUtility)}.{nameof(RoutingEnabled)}()");
                }

                // This method never throws. Disposal and any validator exception both end as a
                // logged warning and a false result.
                return mValidator.Validate(item, libraryFiles);
            }
            catch (Exception e)
            {
                mCoreLog.LogWarning(e, $"{nameof(Exception)} occurred in method {nameof(Validate)}().");
            }

            return false;
        }

        /// <summary>
        /// Contains a value indicating whether this instance has been disposed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has been disposed; otherwise, <c>false</c>.
        /// </value>
        protected bool IsDisposed
        {
            get
            {
                lock (DisposeLock)
                {
                    return mDisposed;
                }
            }
        }

        /// <summary>
        /// Gets the lock used to protect disposing actions (normally calls to Dispose() and the finalizer) so that there won’t be
        /// any concurrent dispose operations.
        /// </summary>
        /// <value>
        /// The dispose lock.
        /// </value>
        protected object DisposeLock { get; } = new object();

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="DeploymentUtility"/> class.
        /// <para>
        /// Releases unmanaged resources and performs other cleanup operations before the <see cref="DeploymentUtility"/> is reclaimed by garbage collection.
        /// </para>
        /// <para>
        /// This method is overridden by derived classes to dispose of unmanaged resources owned directly by that class. The overriding method
        /// should also invoke the base class destructor to ensure resources owned by the base class are properly disposed as
        /// well.
        /// </para>
        /// </summary>
        ~DeploymentUtility()
        {
            Dispose(false);
        }

        /// <summary>
        /// Release resources.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The instance holds no resources, so disposing only sets the flag, and disposing is
            // not consulted. IsDisposed re-enters this lock on the same thread.
            lock (DisposeLock)
            {
                if (!IsDisposed)
                {
                    mDisposed = true;
                }
            }
        }
    }
}
