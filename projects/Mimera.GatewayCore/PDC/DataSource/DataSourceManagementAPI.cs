namespace Mimera.GatewayCore.PDC.DataSource
{
    using Mimera.GatewayCore.Api.Adapter;
    using Mimera.GatewayCore.Api.Component;
    using Mimera.GatewayCore.Api.Configuration;
    using Mimera.GatewayCore.Api.Gateway;
    using Mimera.GatewayCore.GatewayCoreAbstractApi;
    using Mimera.GatewayCore.PDC.Admin;
    using Mimera.GatewayCore.PDC.Client;
    using Mimera.GatewayCore.PDC.Component;
    using Mimera.GatewayCore.PDC.Configuration;
    using Mimera.GatewayCore.PDC.Exceptions;
    using Mimera.GatewayCore.PDC.Persistent;
    using Mimera.GatewayCore.PDC.Queue;
    using Mimera.GatewayCore.PDC.Reports;
    using Mimera.GatewayCore.PDC.Router;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml.XPath;

    /// <summary>
    /// Data Source Management API
    /// </summary>
    public class DataSourceManagementAPI : IGatewayDataSource
    {
        /// <summary>
        /// Services Handler
        /// </summary>
        public IServicesHandler ServicesHandler { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSourceManagementAPI" /> class.
        /// </summary>
        /// <param name="servicesHandler">Services Handler</param>

        public DataSourceManagementAPI(IServicesHandler servicesHandler)
        {
            // Services are resolved from this handler on every call and never cached, so each
            // member uses whatever instance the handler returns at that moment.
            this.ServicesHandler = servicesHandler;
        }

        /// <summary>
        /// Register Adapter
        /// </summary>
        /// <param name="adapter">Data Source Adapter</param> 

        public void RegisterAdapter(IDataSourceAdapter adapter)
        {
            this.ServicesHandler.GetService<IDataSourceAdapterService>().RegisterAdapter(adapter);
        }

        /// <summary>
        /// Register Adapter Data
        /// </summary>
        /// <param name="adapter">Data Source Adapter</param> 
        
        /// <param name="dataName">Data Name</param>

        /// <param name="dataValue">Data Value</param>

        public void RegisterAdapterData(IDataSourceAdapter adapter, string dataName, string dataValue)
        {
            this.ServicesHandler.GetService<IDataSourceAdapterService>().RegisterData(adapter, dataName, dataValue);
        }

        /// <summary>
        /// Notification Event
        /// </summary>
        public event EventHandler<GatewayNotificationEventArgs> Notification
        {
            add
            {
                // Subscription is made on the report service instance resolved now; the remove
                // accessor resolves it again, so a different instance by then would leave the
                // original handler attached.
                this.ServicesHandler.GetService<IReportService>().Notification += value;
            }

            remove
            {
                this.ServicesHandler.GetService<IReportService>().Notification -= value;
            }
        }

        /// <summary>
        /// Gateway Services Loaded Event
        /// </summary>
        public event EventHandler<EventArgs> GatewayServicesLoaded
        {
            add
            {
                // Forwarded straight to the handler, so subscribers are invoked by the handler's
                // own event, not by this class.
                this.ServicesHandler.GatewayServicesLoaded += value;
            }

            remove
            {
                this.ServicesHandler.GatewayServicesLoaded -= value;
            }
        }

        /// <summary>
        /// Ready Event
        /// </summary>
        public event EventHandler<EventArgs> Ready
        {
            add
            {
                this.ServicesHandler.Ready += value;
            }

            remove
            {
                this.ServicesHandler.Ready -= value;
            }
        }

        /// <summary>
        /// Go Event
        /// </summary>
        public event EventHandler<EventArgs> Go
        {
            add
            {
                this.ServicesHandler.Go += value;
            }

            remove
            {
                this.ServicesHandler.Go -= value;
            }
        }

        /// <summary>
        /// Get the path to the Gateway Data directory - used by Adapters to load data persisted by the previous execution of the Gateway
        /// </summary>
        public string DataDirectoryPath
        {
            get
            {
                // Read from the adapter service on each access, not captured at construction.
                return this.ServicesHandler.GetService<IDataSourceAdapterService>().DataDirectoryPath;
            }
        }

        /// <summary>
        /// Issue a stop request to the gateway
        /// </summary>
        /// <param name="message">OPTIONAL: Reason for request</param>
        /// <returns>True if stop request is accepted</returns>
        public bool StopRequest(string message)
        {
            // Acceptance is decided by the adapter service; this only relays its answer.
            IDataSourceAdapterService service = this.ServicesHandler.GetService<IDataSourceAdapterService>();

            return service.StopRequest(message);
        }

        /// <summary>
        /// Determine if Routing is enabled
        /// </summary>
        /// <param name="name">Adapter Name to check</param>
        /// <returns>True if enabled, false otherwise</returns>
        public bool RoutingEnabled(string name)
        {
            IConfigurationManagerService service = this.ServicesHandler.GetService<IConfigurationManagerService>();
            // The item kind is fixed to DataSource, so only data source adapters are looked up by
            // this name. The deployment utility is not null-checked here, unlike in the queue and
            // item getters.
            return service.GatewayDeploymentUtility.RoutingEnabled(GatewayItem.DataSource, name);
        }

        /// <summary>
        /// Gets the Queue Factory
        /// </summary>
        public string QueueFactory => this.ServicesHandler.GetService<IQueueService>().FactoryName;

        /// <summary>
        /// Gets the Router Factory
        /// </summary>
        public string RouterFactory => this.ServicesHandler.GetService<IRouterService>().FactoryName;

        /// <summary>
        /// Check if configured
        /// </summary>
        /// <param name="configurationType">Configuration Element</param>

        /// <returns>True if configured</returns>
        public bool HasConfiguration(ConfigurationType configurationType)
        {
            return this.ServicesHandler.GetService<IConfigurationManagerService>().HasConfiguration(configurationType);
        }

        /// <summary>
        /// Gets Supplier Queues
        /// </summary>
        /// <returns>List of Supplier Queues</returns>
        public IList<IDeploymentQueue> GetSupplierQueues()
        {
            // With no deployment utility this returns null, not an empty list, so callers must
            // check for null. The same holds for the getters below that use the null-conditional
            // operator.
            return this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetSupplierQueues();
        }

        /// <summary>
        /// Gets Deposit Queues
        /// </summary>
        /// <returns>List of Deposit Queues</returns>

        public IList<IDeploymentQueue> GetDepositQueues()
        {
            return this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetDepositQueues();
        }

        /// <summary>
        /// Gets the Published Api Factory name
        /// </summary>
        /// <param name="item">Gateway Item</param>
        /// <param name="name">Item Name</param>
        /// <returns>Name of the Published API Factory</returns>
        public string GetPublishedApiFactory(GatewayItem item, string name)
        {
            return this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetPublishedApiFactory(item, name);
        }

        /// <summary>
        /// Gets the Deployment Item by name
        /// </summary>
        /// <param name="item">Gateway Item</param>
        /// <param name="name">Item Name</param>
        /// <returns>Returns the Deployment Item</returns>
        public IDeploymentItem GetDeploymentItemByName(GatewayItem item, string name)
        {
            return this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetDeploymentItemByName(item, name);
        }

        /// <summary>
        /// Gets the Deployment Item By Item
        /// </summary>
        /// <param name="item">Gateway Item</param>
        /// <returns>Returns a list of Deployment Item</returns>
        public IList<IDeploymentItem> GetDeploymentItemByItem(GatewayItem item)
        {
            return this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetDeploymentItemByItem(item);
        }

        /// <summary>
        /// Clients to notify of deployment/dispatch success.
        /// </summary>
        /// <param name="state">Deployment State</param>
        /// <returns>True for success, false otherwise</returns>
        public bool DeploymentSuccess(DeployItemState state)
        {
            try
            {
                // Gateway state changes only when the deployment utility accepts the state; when
                // it refuses, false is returned and nothing is raised or set.
                if (this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility.DeploymentSuccess(state))
                {
                    // Dispatched raises Ready and Deployed raises Go; Suspend and Terminate only
                    // set the state. Any other state is still reported as true without a state
                    // change.
                    switch (state)
                    {
                        case DeployItemState.Dispatched:
                            this.ServicesHandler.OnReady();
                            break;

                        case DeployItemState.Deployed:
                            this.ServicesHandler.OnGo();
                            break;

                        case DeployItemState.Suspend:
                            this.ServicesHandler.State = GatewayState.Suspended;
                            break;

                        case DeployItemState.Terminate:
                            this.ServicesHandler.State = GatewayState.HALT;
                            break;
                    }

                    return true;
                }

                return false;
            }
            catch (Exception exception)
            {
                // Every failure, including a missing deployment utility or an exception thrown
                // from OnReady or OnGo, is rethrown as fatal with the original kept as the inner
                // exception. The message reads "Exception occurred in method DeploymentSuccess.".
                throw new GatewayFatalErrorException(string.Format(CultureInfo.InvariantCulture, "{0} occurred in method {1}.", "Exception", nameof(this.DeploymentSuccess)), exception);
            }
        }

        /// <summary>
        /// Validate the Types loaded against deployment requests.
        /// </summary>
        /// <param name="libraryFiles">Library Files</param>
        /// <returns>True for valid, false otherwise</returns>
        public bool Validate(IList<string> libraryFiles)
        {
            // Validation is always for DataSource items; the utility is dereferenced without a
            // null check, so a missing one ends in NullReferenceException.
            return this.ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility.Validate(GatewayItem.DataSource, libraryFiles);
        }

        /// <summary>
        /// Get an Adapter's Configuration Data
        /// </summary>
        /// <param name="adapterName">Adapter namae</param>
        /// <returns>Requested Configuration data if configured, null otherwise</returns>
        public ConfigItem GetAdapterConfiguration(string adapterName)
        {
            return this.ServicesHandler.GetService<IConfigurationManagerService>().GetDataSourceAdapterConfiguration(adapterName);
        }

        /// <summary>
        /// Check Performance Run Enabled Setting
        /// </summary>
        /// <returns>True if performance run is enabled, false otherwise</returns>
        public bool IsPerformanceRunEnabled()
        {
            return this.ServicesHandler.GetService<IConfigurationManagerService>().IsPerformanceRunEnabled();
        }

        /// <summary>
        /// Persist the Adapter Data in its own context
        /// </summary>
        /// <param name="adapterName">Name of the Adapter to store</param>
        /// <param name="adapterDataNode">Data to persist</param>
        public void StoreAdapterData(string adapterName, XPathNavigator adapterDataNode)
        {
            // The adapter name is the storage key; LoadAdapterData must be given the same name to
            // get this data back.
            this.ServicesHandler.GetService<IPersistentStorageService>().SaveModuleData(adapterName, adapterDataNode);
        }

        /// <summary>
        /// Get the previously persisted data for the Adapter
        /// </summary>
        /// <param name="adapterName">Name of the Adapter to be loaded</param>
        /// <returns>Data stored</returns>
        public IXPathNavigable LoadAdapterData(string adapterName)
        {
            return this.ServicesHandler.GetService<IPersistentStorageService>().GetModuleData(adapterName);
        }

        /// <summary>
        /// Get Adapter by Gateway Item Type and specific name
        /// </summary>
        /// <param name="adapterType">Gateway Item</param>
        /// <param name="adapterName">Item Name</param>
        /// <returns>IAdapter implementing the Adapter Type</returns>
        public IAdapter GetAdapter(GatewayItem adapterType, string adapterName)
        {
            // Only admin, client and data source adapters can be looked up; any other item kind
            // throws NotSupportedException.
            switch (adapterType)
            {
                case GatewayItem.AdminAdapter:
                    return this.ServicesHandler.GetService<IAdminAdapterService>().GetAdapter(adapterName);

                case GatewayItem.ClientAdapter:
                    return this.ServicesHandler.GetService<IClientAdapterService>().GetAdapter(adapterName);

                case GatewayItem.DataSource:
                    return this.ServicesHandler.GetService<IDataSourceAdapterService>().GetAdapter(adapterName);

                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Get Adapters that implement a list of Capabilities.
        /// </summary>
        /// <param name="capabilities">list of Capabilities</param>
        /// <returns>List of IAdapters that implement the Capabilities</returns>
        public IList<IAdapter> GetAdapters(IList<string> capabilities)
        {
            // Results are appended in the order admin, client, data source, with no removal of
            // duplicates. A null result from any service makes AddRange throw.
            List<IAdapter> adapters = new List<IAdapter>();

            // Get Administration Adapters
            adapters.AddRange(this.ServicesHandler.GetService<IAdminAdapterService>().GetAdapters(capabilities));

            // Get Client Adapters
            adapters.AddRange(this.ServicesHandler.GetService<IClientAdapterService>().GetAdapters(capabilities));

            // Get DataSource Adapters
            adapters.AddRange(this.ServicesHandler.GetService<IDataSourceAdapterService>().GetAdapters(capabilities));

            return adapters;
        }

        /// <summary>
        /// Get a Component
        /// </summary>
        /// <param name="componentName">Component Name</param>
        /// <returns>IComponentBase</returns>
        public IComponentBase GetComponent(string componentName)
        {
            return this.ServicesHandler.GetService<IComponentManagerService>().GetComponent(componentName);
        }
    }
}
