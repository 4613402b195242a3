namespace Mimera.GatewayCore.PDC.Client
{
    using System;
    using System.Collections.Generic;
    using System.Xml.XPath;
    using Mimera.GatewayCore.Api.Adapter;
    using Mimera.GatewayCore.Api.Component;
    using Mimera.GatewayCore.Api.Configuration;
    using Mimera.GatewayCore.Api.Gateway;
    using Mimera.GatewayCore.Api.PersistentStorage;
    using Mimera.GatewayCore.PDC.Admin;
    using Mimera.GatewayCore.PDC.Component;
    using Mimera.GatewayCore.PDC.Configuration;
    using Mimera.GatewayCore.PDC.DataSource;
    using Mimera.GatewayCore.PDC.Exceptions;
    using Mimera.GatewayCore.PDC.Persistent;
    using Mimera.GatewayCore.PDC.Queue;
    using Mimera.GatewayCore.PDC.Reports;
    using Mimera.GatewayCore.PDC.Router;

    /// <summary>
    ///     API for gateway clients.
    /// </summary>
    public class ClientManagementAPI : IGatewayClient
    {
        /// <summary>
        ///     The services handler.
        /// </summary>
        public IServicesHandler ServicesHandler { get; }

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="servicesHandler">Reference to the services handler.</param>
        public ClientManagementAPI(IServicesHandler servicesHandler)
        {
            // Every member resolves its service through this handler at call time, so nothing is
            // cached here. A null handler fails only on first use, not at construction.
            this.ServicesHandler = servicesHandler;
        }

        #region Client Adapter

        /// <summary>
        ///     Registers a client adapter (supplier, depositor).
        /// </summary>
        /// <param name="adapter">Client adapter instance.</param>
        public void RegisterAdapter(IClientAdapter adapter) => this.ServicesHandler.GetService<IClientAdapterService>().RegisterAdapter(adapter);

        /// <summary>
        ///     Registers client adapter contract data.
        /// </summary>
        /// <param name="adapter">Client adapter instance.</param>
        /// <param name="dataName">Data name</param>
        /// <param name="dataValue">Data value</param>
        public void RegisterAdapterData(IClientAdapter adapter, string dataName, string dataValue) => this.ServicesHandler.GetService<IClientAdapterService>().RegisterAdapterData(adapter, dataName, dataValue);

        #endregion

        #region Data Source Adapters

        /// <summary>
        ///     Gets a data source adapter by a specific name.
        /// </summary>
        /// <param name="name">Data source adapter name.</param>
        /// <returns>
        ///     If successful, data source adapter; otherwise, 'null'.
        /// </returns>
        public IDataSourceAdapter GetDataSourceAdapterByAdapterName(string name) => this.ServicesHandler.GetService<IDataSourceAdapterService>().GetAdapter(name);

        /// <summary>
        ///     Gets a list of data source adapters (suppliers) that have the specified contract name.
        /// </summary>
        /// <param name="contractName">Contract name</param>
        /// <returns>
        ///     If successful, list of supplier adapters; otherwise, an empty list.
        /// </returns>
        public IList<IDataSourceAdapter> GetDataSourceAdaptersByContractName(string contractName) => this.ServicesHandler.GetService<IDataSourceAdapterService>().GetAdapters(contractName);

        /// <summary>
        ///     Gets a list of data source adapters (suppliers) that have the specified contract name and
        ///     the key (name/value) pairs for different source types.
        /// </summary>
        /// <param name="contractName">Contract name.</param>
        /// <param name="dataName">Data name</param>
        /// <param name="dataValue">Data value</param>
        /// <returns>
        ///     If successful, list of data source adapters; otherwise, an empty list.
        /// </returns>
        public IList<IDataSourceAdapter> GetDataSourceAdapterByDataValue(string contractName, string dataName, string dataValue) => this.ServicesHandler.GetService<IDataSourceAdapterService>().GetAdaptersByData(contractName, dataName, dataValue);

        /// <summary>
        ///     Gets a list of contract data names that are associated with a specific
        ///     data source adapter contract.
        /// </summary>
        /// <param name="contractName">Contract name.</param>
        /// <returns>
        ///     If successful and list of data source adapters is found, list of key names;
        ///     otherwise, an empty list.
        /// </returns>
        public IList<string> GetDataSourceDataNamesByContract(string contractName) => this.ServicesHandler.GetService<IDataSourceAdapterService>().GetDataNamesByAdapterContract(contractName);

        /// <summary>
        ///     Gets a list of data source adapter's contract data values that are
        ///     by a specific contract name and data name.
        /// </summary>
        /// <param name="contractName">Data source adapter contract name.</param>
        /// <param name="dataName">Data source adapter dataName.</param>
        /// <returns>
        ///     If successful and data source adapters are found, list of data source adapter's contract data values; otherwise, an empty list.
        /// </returns>
        public IList<string> GetDataSourceDataValuesByDataName(string contractName, string dataName) => this.ServicesHandler.GetService<IDataSourceAdapterService>().GetDataValuesByContractDataName(contractName, dataName);

        #endregion

        #region Gateway Information

        /// <summary>
        ///     Gets the gateway information from the report service.
        /// </summary>
        /// <returns>The gateway information.</returns>
        public string GetInformation() => this.ServicesHandler.GetService<IReportService>().GetInformation;

        #endregion

        #region Client Notification

        /// <summary>
        ///     Event raised to indicate that the gateway is broadcasting a notification.
        /// </summary>
        public event EventHandler<GatewayNotificationEventArgs> Notification
        {
            // The subscription is stored on the report service's event, not on this object.
            add { this.ServicesHandler.GetService<IReportService>().Notification += value; }
            // Removal only detaches the handler if GetService returns the same instance that
            // received the matching add.
            remove { this.ServicesHandler.GetService<IReportService>().Notification -= value; }
        }

        #endregion

        #region Gateway Event Handling

        /// <summary>
        ///     Event raised to indicate that the gateway PDC services have been loaded.
        /// </summary>
        public event EventHandler<EventArgs> GatewayServicesLoaded
        {
            // Forwarded straight to the services handler, so handlers attached here also see
            // raises made by other callers of that handler.
            add { this.ServicesHandler.GatewayServicesLoaded += value; }
            remove { this.ServicesHandler.GatewayServicesLoaded -= value; }
        }

        /// <summary>
        ///     Event raised to indicate that the gateway is in the 'ready' state.
        /// </summary>
        public event EventHandler<EventArgs> Ready
        {
            // Same forwarding as GatewayServicesLoaded; this object keeps no handler list of its
            // own.
            add { this.ServicesHandler.Ready += value; }
            remove { this.ServicesHandler.Ready -= value; }
        }

        /// <summary>
        ///     Event raised to indicate that the gateway is in the 'go' state.
        /// </summary>
        public event EventHandler<EventArgs> Go
        {
            // Same forwarding as Ready; add and remove must reach the same handler instance to
            // pair up.
            add { this.ServicesHandler.Go += value; }
            remove { this.ServicesHandler.Go -= value; }
        }

        #endregion

        #region Gateway Controls and Configuration

        /// <summary>
        ///     Gets the directory where the gateway data files are being stored
        /// </summary>
        public string DataDirectoryPath
        {
            // Read from the client adapter service on every access, so a changed path shows up
            // immediately.
            get { return this.ServicesHandler.GetService<IClientAdapterService>().DataDirectoryPath; }
        }

        /// <summary>
        ///     Request that the gateway stop.
        /// </summary>
        /// <param name="message">Reason the gateway is asked to stop.</param>
        /// <returns>True if the request is honored, False otherwise.</returns>
        public bool StopRequest(string message) => this.ServicesHandler.GetService<IClientAdapterService>().StopRequest(message);

        /// <summary>
        /// Gets if routing is enabled, which is RoutingMode configuration is set to "Queue".
        /// </summary>
        /// <param name="name">Name identifier of the deployed Gateway item.</param>
        /// <returns>True if the configuration is set to TRUE, false otherwise.</returns>
        public bool RoutingEnabled(string name) => this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility.RoutingEnabled(GatewayItem.GatewayClient, name);

        /// <summary>
        ///     Gets the name of the Queue API factory used for fetching the queue API.
        /// </summary>
        public string QueueFactory => this.ServicesHandler.GetService<IQueueService>().FactoryName;

        /// <summary>
        ///     Gets the name of the Router API factory used for fetching the router API.
        /// </summary>
        public string RouterFactory => this.ServicesHandler.GetService<IRouterService>().FactoryName;

        /// <summary>
        ///     Gets a value indicating if the specified configuration exists.
        /// </summary>
        /// <param name="configurationType">Type of configuration.</param>
        /// <returns>True if the requested configuration is available; otherwise, false.</returns>
        public bool HasConfiguration(ConfigurationType configurationType)
            => this.ServicesHandler.GetService<IConfigurationManagerService>().HasConfiguration(configurationType);

        /// <summary>
        ///     Gets a list of deployment queues for the collector or processor deployment items.
        /// </summary>
        /// <returns>Deployment queue</returns>
        public IList<IDeploymentQueue> GetSupplierQueues() => this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetSupplierQueues();

        /// <summary>
        ///     Gets a list configured Gateway deployment queues that are currently enabled and used as a deposit queue
        /// </summary>
        /// <returns>A list of deployment queues</returns>
        public IList<IDeploymentQueue> GetDepositQueues() => this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetDepositQueues();

        /// <summary>
        ///     Gets API factory name that has been configured for publishing the specified Gateway entity (named item).
        /// </summary>
        /// <param name="item">Gateway entity type.</param>
        /// <param name="name">Name of item.</param>
        /// <returns>If successful and Gateway item is found, string which contains the API factory name; otherwise, empty string.</returns>
        public string GetPublishedApiFactory(GatewayItem item, string name) => this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetPublishedApiFactory(item, name);

        /// <summary>
        ///     Gets a deployment item that has the specified GatewayItem identifier and GUID.
        /// </summary>
        /// <param name="item">Gateway entity type.</param>
        /// <param name="name">GUID of the deployment item.</param>
        /// <returns>
        ///     If successful and a configured Gateway deployment item is found, reference to a configured
        ///     deployment item; otherwise, 'null'.
        /// </returns>
        public IDeploymentItem GetDeploymentItemByName(GatewayItem item, string name) => this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetDeploymentItemByName(item, name);

        /// <summary>
        ///     Gets a deployment item by GatewayItem.
        /// </summary>
        /// <param name="item">Gateway entity type.</param>
        /// <returns>
        ///     If successful, list of deployment items by GatewayItem; otherwise, an empty list.
        /// </returns>
        public IList<IDeploymentItem> GetDeploymentItemByItem(GatewayItem item) => this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetDeploymentItemByItem(item);

        /// <summary>
        ///     Indicates the given deploy item state has succeeded
        /// </summary>
        /// <param name="state">Configured deploy item state</param>
        /// <returns>True if the specified state has succeeded; otherwise, false.</returns>
        public bool DeploymentSuccess(DeployItemState state)
        {
            // The whole body is wrapped, including the OnReady and OnGo calls. Any exception they
            // raise also surfaces as GatewayFatalErrorException.
            try
            {
                // GatewayDeploymentUtility is used without a null check here. A null utility ends
                // up as a fatal error through the catch below, not as a false result.
                var success = this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility.DeploymentSuccess(state);
                // A false result leaves the gateway state untouched.
                if (success)
                {
                    // Only these four states change the gateway state. Any other succeeded state
                    // still returns true with no state change.
                    switch (state)
                    {
                        case DeployItemState.Dispatched:
                            // Dispatched goes through OnReady rather than assigning the state
                            // directly.
                            this.ServicesHandler.OnReady();
                            break;
                        case DeployItemState.Started:
                            // Started goes through OnGo rather than assigning the state directly.
                            this.ServicesHandler.OnGo();
                            break;
                        case DeployItemState.PausedAndResumed:
                            // Resuming sets the state directly and never calls OnGo, unlike
                            // Started.
                            this.ServicesHandler.State = GatewayState.Go;
                            break;
                        case DeployItemState.Suspended:
                            // Suspending sets the state directly and never calls OnReady, unlike
                            // Dispatched.
                            this.ServicesHandler.State = GatewayState.Ready;
                            break;
                    }
                    // True means the deployment step succeeded, whether or not a state change was
                    // mapped to it.
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception. The message is built with
                // the invariant culture.
                throw new GatewayFatalErrorException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(this.DeploymentSuccess)}."), e);
            }
        }

        /// <summary>
        ///     Validates the deployment configuration When DeploymentMode is set to Local
        /// </summary>
        /// <param name="libraryFiles"> List of external dependency library DLLs</param>
        /// <returns> If successful, True; otherwise, False.</returns>
        public bool Validate(IList<string> libraryFiles) => this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility.Validate(GatewayItem.GatewayClient, libraryFiles);

        /// <summary>
        ///     Gets configuration by the specified adapter name.
        /// </summary>
        /// <param name="adapterName">Adapter name</param>
        /// <returns>If successful, the adapter's configuration; otherwise, 'null'.</returns>
        public ConfigItem GetAdapterConfiguration(string adapterName) => this.ServicesHandler.GetService<IConfigurationManagerService>().GetClientAdapterConfiguration(adapterName);

        /// <summary>
        ///     Indicates if performance run should be enabled in a performance test environment; otherwise, false.
        /// </summary>
        /// <returns>True if the gateway console is configured to run in performance-run enabled; otherwise, false.</returns>
        public bool IsPerformanceRunEnabled() => this.ServicesHandler.GetService<IConfigurationManagerService>().IsPerformanceRunEnabled();

        #endregion

        #region Adapter Data Management

        /// <summary>
        ///     Save specified adapter's data to data file.
        /// </summary>
        /// <param name="adapterName">Adapter name</param>
        /// <param name="adapterDataNode">Data node of adapter to be saved</param>
        public void StoreAdapterData(string adapterName, XPathNavigator adapterDataNode) => this.ServicesHandler.GetService<IPersistentStorageService>().SaveModuleData(adapterName, adapterDataNode);

        /// <summary>
        ///     Load specified adapter's data from data file.
        /// </summary>
        /// <param name="adapterName">Adapter name</param>
        /// <returns>If successful, the adapter's data; otherwise, 'null'.</returns>
        public IXPathNavigable LoadAdapterData(string adapterName) => this.ServicesHandler.GetService<IPersistentStorageService>().GetModuleData(adapterName);

        #endregion

        #region Adapter Manager

        /// <summary>
        ///     Gets an adapter by adapter type and adapter name.
        /// </summary>
        /// <param name="adapterType">Configured gateway item type.</param>
        /// <param name="adapterName">Name of adapter object.</param>
        /// <returns>If successful, an instance of the specific adapter; otherwise, 'null'.</returns>
        public IAdapter GetAdapter(GatewayItem adapterType, string adapterName)
        {
            // Only admin, client and data source items have adapter services. Any other
            // GatewayItem value throws NotSupportedException instead of returning null.
            switch (adapterType)
            {
                case GatewayItem.GatewayAdmin:
                    // The name is passed through unchanged. How a null or unknown name is handled
                    // is left to each service.
                    return this.ServicesHandler.GetService<IAdminAdapterService>().GetAdapter(adapterName);
                case GatewayItem.GatewayClient:
                    return this.ServicesHandler.GetService<IClientAdapterService>().GetAdapter(adapterName);
                case GatewayItem.DataSource:
                    return this.ServicesHandler.GetService<IDataSourceAdapterService>().GetAdapter(adapterName);
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        ///     Gets a list of adapters by adapter capabilities.
        /// </summary>
        /// <param name="capabilities">The required adapter capabilities.</param>
        /// <returns>
        ///     If successful, list of adapters; otherwise, an empty list.
        /// </returns>
        public IList<IAdapter> GetAdapters(IList<string> capabilities)
        {
            // Results are appended in a fixed order: admin, then client, then data source.
            // Duplicates across services are kept. AddRange throws if any service returns null.
            var adapterCollection = new List<IAdapter>();
            adapterCollection.AddRange(this.ServicesHandler.GetService<IAdminAdapterService>().GetAdapters(capabilities));
            adapterCollection.AddRange(this.ServicesHandler.GetService<IClientAdapterService>().GetAdapters(capabilities));
            adapterCollection.AddRange(this.ServicesHandler.GetService<IDataSourceAdapterService>().GetAdapters(capabilities));
            // A new list is built on every call, so callers may modify it freely.
            return adapterCollection;
        }

        #endregion

        #region Component Manager

        /// <summary>
        ///     Retrieves Gateway component with given name.
        /// </summary>
        /// <param name="componentName">Unique name of Gateway component to be returned.</param>
        /// <returns>Returns Gateway component if found; otherwise, 'null'.</returns>
        public IComponentBase GetComponent(string componentName)
        {
            // The component service is resolved per call. A missing component comes back as
            // whatever that service returns for it.
            var compService = this.ServicesHandler.GetService<IComponentManagerService>();
            return compService.GetComponent(componentName);
        }

        #endregion
    }
}
