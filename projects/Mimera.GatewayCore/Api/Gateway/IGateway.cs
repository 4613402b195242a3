using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace Mimera.GatewayCore.Api.Gateway
{
    public interface IGateway : IGatewayCoreGeneralApi, IGatewayNotification
    {
        /// <summary>
        /// Gets the Data Directory Path.
        /// </summary>
        /// <returns>Returns a fully qualified path, a class object can append additional folders.
        /// Example:
        ///     string dataDirectoryPath = api.DataDirectoryPath;
        ///     dataDirectoryPath = Path.Combine(dataDirectoryPath, "MyAdapterFolder");
        /// </returns>
        string DataDirectoryPath { get; }

        /// <summary>
        /// User request to shutdown the Gateway nicely. Allows the Gateway to perform an
        /// orderly shutdown of the Gateway components. If this method returns true, the Gateway will 
        /// do the shutdown within five seconds. Any long 
        /// running process should unsubscribe to the GatewayStateChanged event.
        /// </summary>
        /// <param name="message">A description of the reason for the stop requested.</param>
        /// <returns>True: if the Gateway is OK to do a shutdown. False: if a shutdown is not possible at this time.</returns>
        /// <remarks>No adapters, QCs, or Identity dispensers should call this.  This call should only 
        /// be called from external means or something to the nature of Gateway Web Admin.</remarks>
        bool StopRequest(string message);

        /// <summary>
        /// Is called by adapters to determine if routing is enabled for an individual queue.
        /// </summary>
        /// <param name="name">The queue name.</param>
        /// <returns>True: if routing is enabled for this queue. False: Routing is disabled.</returns>
        bool RoutingEnabled(string name);

        /// <summary>
        /// Gets the router factory name from the configuration.
        /// </summary>
        string RouterFactory { get; }

        /// <summary>
        /// Gets the queue factory name from the configuration.
        /// </summary>
        string QueueFactory { get; }

        /// <summary>
        /// Is called by internal Gateway core component checking for configuration sections.
        /// </summary>
        /// <param name="configurationType">Types of configurations available</param>
        /// <returns>True: Configuration is available and IGateway can answer query.
        /// False: Error or configuration not available and IGatway will respond with error.</returns>
        bool HasConfiguration(ConfigurationType configurationType);

        /// <summary>
        /// Returns the factoryName for the FactoryType that was found in the apiConfiguration section.
        /// </summary>
        /// <param name="item">Configuration section to search.</param>
        /// <param name="name">The item name to return the associated publishedApiFactory value</param>
        /// <returns>The factory name that this configuration section apis will be provided with.</returns>
        /// <remarks> This is a synchronous call.</remarks>
        string GetPublishedApiFactory(GatewayItem item, string name);

        /// <summary>
        /// Returns the list of queue configurations.
        /// </summary>
        /// <returns>List of configuration instances.</returns>
        /// <remarks> This is a synchronous call.</remarks>
        IList<IDeploymentQueue> GetSupplierQueues();

        /// <summary>
        /// Returns the list of queue configurations.
        /// </summary>
        /// <returns>List of configuration instances.</returns>
        /// <remarks> This is a synchronous call.</remarks>
        IList<IDeploymentQueue> GetDepositQueues();

        /// <summary>
        /// Finds a configuration section by its type and name.
        /// </summary>
        /// <param name="item">The configuration section. Irregardless if the section can contain more then 1 entry, 
        /// only one can be returned by this call</param>
        /// <param name="name">The name of the configuration item within the configuration section.</param>
        /// <returns>The array of configuration items with the name value. If nothing is found an empty array is returned.
        /// Will only return one item.</returns>
        /// <exception cref="ArgumentNullException"> if name is null</exception>
        /// <exception cref="ArgumentException"> if name is empty</exception>
        IDeploymentItem GetDeploymentItemByName(GatewayItem item, string name);

        /// <summary>
        /// Finds a list of configuration section as a list of IGateway Items.
        /// </summary>
        /// <param name="item">The configuration section.</param>
        /// <returns>The list of configuration items.</returns>
        IList<IDeploymentItem> GetDeploymentItemByItem(GatewayItem item);

        /// <summary>
        /// Decodes the passed state value to a simple yes no answer.
        /// </summary>
        /// <param name="state">The state value to decoded and evaluated.</param>
        /// <returns>True: the state value indicates success. False: the state value indicates failure.</returns>
        bool DeploymentSuccess(DeployItemState state);

        /// <summary>
        /// This Method will all executed by the GatewayServices during the start of the application.  The implementing class should make sure
        /// all the implementing methods return in a timely manner.
        /// </summary>
        /// <param name="libraryFiles"> A List of libary file names.  These are the full paths with the Gateway installation directory.
        /// Examples of the file names:  Mimera.GatewayCore.AdapterFactory.dll,
        /// Mimera.GatewayCore.PersistenceProvider.dll etc.
        /// </param>
        /// <returns>True: The Gateway Configuration is valid.  False: The Gateway Configuration is in an error state and the startup will be terminated.</returns>
        bool Validate(IList<string> libraryFiles);

        /// <summary>
        /// Triggered when all the services the Gateway depends are loaded and configured.
        /// </summary>
        event EventHandler<EventArgs> GatewayServicesLoaded;

        /// <summary>
        /// Triggered when the Gateway is loaded and about the enter the ready state.
        /// </summary>
        event EventHandler<EventArgs> Ready;

        /// <summary>
        /// Triggered when the Gateway is transitioning into a running of Started state.
        /// </summary>
        event EventHandler<EventArgs> Go;

        /// <summary>
        /// Get the adapter configuration from the installation file.
        /// </summary>
        /// <param name="adapterName">Name of the adapter in the installation file.</param>
        /// <returns>A reference to the configuration element; null if not configured.</returns>
        ConfigItem GetAdapterConfiguration(string adapterName);

        /// <summary>
        /// Checks the configuration if the PerformanceRun is enabled.
        /// </summary>
        /// <returns>True: Performance Run is enabled. False: Performance Run is disabled.</returns>
        bool IsPerformanceRunEnabled();

        /// <summary>
        /// Privately stores the passed Configuration Item in the gateway for adapter access.
        /// </summary>
        void StoreAdapterData(string adapterName, XPathNavigator adapterDataNode);

        /// <summary>
        /// Privately load the passed Configuration Item for the requesting adapter for access.
        /// </summary>
        IXPathNavigable LoadAdapterData(string adapterName);
    }
}
