using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.PDC.Configuration;
using Mimera.GatewayCore.PDC.DataSource;
using Mimera.GatewayCore.PDC.Exceptions;
using Mimera.GatewayCore.PDC.Persistent;
using Mimera.GatewayCore.PDC.Queue;
using Mimera.GatewayCore.PDC.Reports;
using Mimera.GatewayCore.PDC.Router;

using IServicesHandler = Mimera.GatewayCore.PDC.IServicesHandler;
using IClientAdapterService = Mimera.GatewayCore.PDC.Client.IClientAdapterService;

namespace Mimera.GatewayCore.PDC.Admin
{
	/// <summary>Represents the admin management API of the gateway.</summary>
	public class AdminManagementAPI : IGatewayAdmin
	{
		/// <summary>Gets the <see cref="IServicesHandler"/> for calling gateway methods.</summary>
		public IServicesHandler ServicesHandler { get; }

		/// <summary>Initializes a new instance of the <see cref="AdminManagementAPI"/> class.</summary>
		/// <param name="servicesHandler">The <see cref="IServicesHandler"/> for calling gateway methods.</param>
		public AdminManagementAPI(IServicesHandler servicesHandler)
		{
			// Services are resolved through this handler on every call and never cached here.
			ServicesHandler = servicesHandler;
		}

		/// <summary>Registers an <see cref="IAdminAdapter"/>.</summary>
		/// <param name="adapter">The <see cref="IAdminAdapter"/> to be registered.</param>
		public void RegisterAdapter(IAdminAdapter adapter)
		{
			ServicesHandler.GetService<IAdminAdapterService>().RegisterAdapter(adapter);
		}

		/// <summary>Gets the <see cref="IAdminAdapter"/> with the specified <paramref name="name"/>.</summary>
		/// <param name="name">The name of the <see cref="IAdminAdapter"/>.</param>
		/// <returns>The <see cref="IAdminAdapter"/> with the specified <paramref name="name"/>.</returns>
		public IAdminAdapter GetAdapterByName(string name)
		{
			return ServicesHandler.GetService<IAdminAdapterService>().GetAdapter(name);
		}

		/// <summary>Gets all <see cref="IAdminAdapter"/> with the specified <paramref name="contractName"/>.</summary>
		/// <param name="contractName">The contract name of the <see cref="IAdminAdapter"/>.</param>
		/// <returns>The <see cref="System.Collections.Generic.IList{T}"/> of <see cref="IAdminAdapter"/> with the specified <paramref name="contractName"/>.</returns>
		public IList<IAdminAdapter> GetAdapterByContract(string contractName)
		{
			return ServicesHandler.GetService<IAdminAdapterService>().GetAdapters(contractName);
		}

		/// <summary>Gets the <see cref="IClientAdapter"/> with the specified <paramref name="name"/>.</summary>
		/// <param name="name">The name of the <see cref="IClientAdapter"/>.</param>
		/// <returns>The <see cref="IClientAdapter"/> with the specified <paramref name="name"/>.</returns>
		public IClientAdapter GetClientAdapterByAdapterName(string name)
		{
			return ServicesHandler.GetService<IClientAdapterService>().GetAdapter(name);
		}

		/// <summary>Gets the <see cref="IDataSourceAdapter"/> with the specified <paramref name="name"/>.</summary>
		/// <param name="name">The name of the <see cref="IDataSourceAdapter"/>.</param>
		/// <returns>The <see cref="IDataSourceAdapter"/> with the specified <paramref name="name"/>.</returns>
		public IDataSourceAdapter GetDataSourceAdapterByAdapterName(string name)
		{
			return ServicesHandler.GetService<IDataSourceAdapterService>().GetAdapter(name);
		}

		/// <summary>Gets all <see cref="IClientAdapter"/> with the specified <paramref name="contractName"/>.</summary>
		/// <param name="contractName">The contract name of the <see cref="IClientAdapter"/>.</param>
		/// <returns>The <see cref="System.Collections.Generic.IList{T}"/> of <see cref="IClientAdapter"/> with the specified <paramref name="contractName"/>.</returns>
		public IList<IClientAdapter> GetClientAdaptersByContractName(string contractName)
		{
			return ServicesHandler.GetService<IClientAdapterService>().GetAdapters(contractName);
		}

		/// <summary>Gets all <see cref="IDataSourceAdapter"/> with the specified <paramref name="contractName"/>.</summary>
		/// <param name="contractName">The contract name of the <see cref="IDataSourceAdapter"/>.</param>
		/// <returns>The <see cref="System.Collections.Generic.IList{T}"/> of <see cref="IDataSourceAdapter"/> with the specified <paramref name="contractName"/>.</returns>
		public IList<IDataSourceAdapter> GetDataSourceAdaptersByContractName(string contractName)
		{
			return ServicesHandler.GetService<IDataSourceAdapterService>().GetAdapters(contractName);
		}

		/// <summary>Gets the data values for the specified data name from the <see cref="IDataSourceAdapter"/> with the specified <paramref name="adapterName"/>.</summary>
		/// <param name="adapterName">The name of the <see cref="IDataSourceAdapter"/>.</param>
		/// <param name="dataName">The name of the data value.</param>
		/// <returns>The <see cref="System.Collections.Generic.IList{T}"/> of data values for the specified data name.</returns>
		public IList<string> GetDataSourceDataValuesForAdapterByDataName(string adapterName, string dataName)
		{
			return ServicesHandler.GetService<IDataSourceAdapterService>().GetDataValuesByAdapterDataName(adapterName, dataName);
		}

		/// <summary>Sets the <see cref="IConfiguration"/> for the specified <paramref name="configuration"/> type and adapter.</summary>
		/// <param name="adapterName">The name of the <see cref="IAdminAdapter"/>.</param>
		/// <param name="configuration">The <see cref="ConfigItem"/> representing the <see cref="IConfiguration"/>.</param>
		/// <returns>True if the adapter configuration has been set.</returns>
		public bool SetAdapterConfiguration(string adapterName, ConfigItem configuration)
		{
			// This sets the configuration of an admin adapter, unlike the data-source and client
			// variants below, which go through their own service methods.
			return ServicesHandler.GetService<IConfigurationManagerService>().SetAdminAdapterConfiguration(adapterName, configuration);
		}

		/// <summary>Gets the <see cref="IConfiguration"/> for the specified <paramref name="adapterName"/>.</summary>
		/// <param name="adapterName">The name of the <see cref="IDataSourceAdapter"/>.</param>
		/// <returns>The <see cref="IConfiguration"/> for the specified <paramref name="adapterName"/>.</returns>
		public ConfigItem GetDataSourceAdapterConfiguration(string adapterName)
		{
			return ServicesHandler.GetService<IConfigurationManagerService>().GetDataSourceAdapterConfiguration(adapterName);
		}

		/// <summary>Sets the <see cref="IConfiguration"/> for the specified <paramref name="configuration"/> type and adapter.</summary>
		/// <param name="adapterName">The name of the <see cref="IDataSourceAdapter"/>.</param>
		/// <param name="configuration">The <see cref="ConfigItem"/> representing the <see cref="IConfiguration"/>.</param>
		/// <returns>True if the adapter configuration has been set.</returns>
		public bool SetDataSourceAdapterConfiguration(string adapterName, ConfigItem configuration)
		{
			return ServicesHandler.GetService<IConfigurationManagerService>().SetDataSourceAdapterConfiguration(adapterName, configuration);
		}

		/// <summary>Gets the <see cref="IConfiguration"/> for the specified <paramref name="adapterName"/>.</summary>
		/// <param name="adapterName">The name of the <see cref="IClientAdapter"/>.</param>
		/// <returns>The <see cref="IConfiguration"/> for the specified <paramref name="adapterName"/>.</returns>
		public ConfigItem GetClientAdapterConfiguration(string adapterName)
		{
			return ServicesHandler.GetService<IConfigurationManagerService>().GetClientAdapterConfiguration(adapterName);
		}

		/// <summary>Sets the <see cref="IConfiguration"/> for the specified <paramref name="configuration"/> type and adapter.</summary>
		/// <param name="adapterName">The name of the <see cref="IClientAdapter"/>.</param>
		/// <param name="configuration">The <see cref="ConfigItem"/> representing the <see cref="IConfiguration"/>.</param>
		/// <returns>True if the adapter configuration has been set.</returns>
		public bool SetClientAdapterConfiguration(string adapterName, ConfigItem configuration)
		{
			return ServicesHandler.GetService<IConfigurationManagerService>().SetClientAdapterConfiguration(adapterName, configuration);
		}

		/// <summary>Occurs when the gateway has created a notification.</summary>
		public event EventHandler<GatewayNotificationEventArgs> Notification
		{
			// Handlers are attached to the IReportService, not to this object. Remove must resolve
			// the same service instance that add used, or the handler stays subscribed.
			add => ServicesHandler.GetService<IReportService>().Notification += value;
			remove => ServicesHandler.GetService<IReportService>().Notification -= value;
		}

		/// <summary>Gets the <see cref="IConfiguration"/> as <see cref="ConfigItem"/>.</summary>
		/// <returns>The <see cref="IConfiguration"/> as <see cref="ConfigItem"/>.</returns>
		public ConfigItem GetConfiguration()
		{
			return ServicesHandler.GetService<IConfigurationManagerService>().GetConfiguration();
		}

		/// <summary>Sets the <see cref="IConfiguration"/> for the specified <paramref name="configuration"/> type.</summary>
		/// <param name="configuration">The <see cref="ConfigItem"/> representing the <see cref="IConfiguration"/>.</param>
		/// <returns>True if the configuration has been set.</returns>
		public bool SetConfiguration(ConfigItem configuration)
		{
			return ServicesHandler.GetService<IConfigurationManagerService>().SetConfiguration(configuration);
		}

		/// <summary>Occurs when the gateway has created all services from its configuration.</summary>
		public event EventHandler<EventArgs> GatewayServicesLoaded
		{
			// Subscriptions live on the shared IServicesHandler. A handler added through one
			// AdminManagementAPI instance can therefore be removed through another instance that
			// wraps the same handler.
			add => ServicesHandler.GatewayServicesLoaded += value;
			remove => ServicesHandler.GatewayServicesLoaded -= value;
		}

		/// <summary>Occurs when the gateway has initialized and is waiting for the fetch and deposit queues to be ready before informing all administration adapters.</summary>
		public event EventHandler<EventArgs> Ready
		{
			add => ServicesHandler.Ready += value;
			remove => ServicesHandler.Ready -= value;
		}

		/// <summary>Occurs when the fetch and deposit queues are ready and all administration adapters (including hosts) have been informed.</summary>
		public event EventHandler<EventArgs> Go
		{
			add => ServicesHandler.Go += value;
			remove => ServicesHandler.Go -= value;
		}

		/// <summary>Gets the data directory path of the gateway.</summary>
		public string DataDirectoryPath => ServicesHandler.GetService<IAdminAdapterService>().DataDirectoryPath;

		/// <summary>Perform a controlled shutdown with the stated reason.</summary>
		public bool StopRequest(string message)
		{
			// Only the message is forwarded. The admin adapter service decides whether the stop is
			// accepted, as shown by the returned flag.
			return ServicesHandler.GetService<IAdminAdapterService>().StopRequest(message);
		}

		/// <summary>Returns whether a component is enabled of not.</summary>
		public bool RoutingEnabled(string name)
		{
		    // The utility is dereferenced without '?.', so a missing utility throws
		    // NullReferenceException here. The lookup is always scoped to
		    // GatewayItem.AdminAdapter, whatever component the name refers to.
		    return ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility.RoutingEnabled(GatewayItem.AdminAdapter, name);
		}

		/// <summary>Gets the queue factory currently used.</summary>
		public string QueueFactory => ServicesHandler.GetService<IQueueService>().FactoryName;

		/// <summary>Gets the router factory currently used.</summary>
		public string RouterFactory => ServicesHandler.GetService<IRouterService>().FactoryName;

		/// <summary>Returns whether configuration of type exists.</summary>
		/// <param name="configurationType">The configuration type would like to query.</param>
		/// <returns>True ifconfiguration of type exists.</returns>
		public bool HasConfiguration(ConfigurationType configurationType)
		{
			return ServicesHandler.GetService<IConfigurationManagerService>().HasConfiguration(configurationType);
		}

		/// <summary>Returns list of supplier queues.</summary>
		/// <returns>Supplier queue list.</returns>
		public IList<IDeploymentQueue> GetSupplierQueues()
		{
			// With '?.', this returns null instead of throwing when no deployment utility is
			// available. Callers must handle a null list. The same holds for the next three
			// deployment queries.
			return ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetSupplierQueues();
		}

		/// <summary>Returns the list of deposit queues.</summary>
		/// <returns>Deposit queue list.</returns>
		public IList<IDeploymentQueue> GetDepositQueues()
		{
			return ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetDepositQueues();
		}

		/// <summary>Gets the name of the API factory for the given functional group and deployed item.</summary>
		public string GetPublishedApiFactory(GatewayItem item, string name)
		{
			return ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetPublishedApiFactory(item, name);
		}

		/// <summary>Gets the deployment item of the functional item and given name.</summary>
		/// <param name="item">The identified functional item.</param>
		/// <param name="name">The given name.</param>
		/// <returns>The <see cref="IDeploymentItem"/> with the given name.</returns>
		public IDeploymentItem GetDeploymentItemByName(GatewayItem item, string name)
		{
			return ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetDeploymentItemByName(item, name);
		}

		/// <summary>Gets all deployment items of the functional item.</summary>
		/// <param name="item">The identified functional item.</param>
		/// <returns>The <see cref="IList{T}"/> of  <see cref="IDeploymentItem"/>.</returns>
		public IList<IDeploymentItem> GetDeploymentItemByItem(GatewayItem item)
		{
			return ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetDeploymentItemByItem(item);
		}

		/// <summary>Indicates the success of the fetch and deposit queue deployment.</summary>
		/// <param name="state">State to distinguish fetch and deposit queues.</param>
		/// <returns>True if success, false otherwise.</returns>
		public bool DeploymentSuccess(DeployItemState state)
		{
			// Every exception thrown inside this block is rethrown as GatewayFatalErrorException.
			// That includes exceptions from OnReady/OnGo handlers and a null
			// GatewayDeploymentUtility, which is dereferenced here without '?.'.
			try
			{
				// The state-specific reaction below runs only when the deployment utility confirms
				// the state. A false result returns without raising Ready/Go or changing State.
				if (ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility.DeploymentSuccess(state))
				{
					switch (state)
					{
						// Ready and Go are raised from here, so subscribers to the Ready and Go
						// events run synchronously inside this call.
						case DeployItemState.Ready:
							ServicesHandler.OnReady();
							break;
						case DeployItemState.Go:
							ServicesHandler.OnGo();
							break;
						// Queue failures do not raise an event. They set the handler's State,
						// which is the path that raises GatewayStateChanged.
						case DeployItemState.FetchQueueFailure:
							ServicesHandler.State = GatewayState.FetchSequenceFailure;
							break;
						case DeployItemState.DepositQueueFailure:
							ServicesHandler.State = GatewayState.DepositSequenceFailure;
							break;
					}

					// This returns true for any confirmed state, including states with no case in
					// the switch, which cause no side effect.
					return true;
				}

				return false;
			}
			catch (Exception e)
			{
				// The message is built with invariant culture so it reads the same on every host
				// locale. The original exception is kept as InnerException.
				throw new GatewayFatalErrorException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(DeploymentSuccess)}."), e);
			}
		}

		/// <summary>Validate the deployment properties for the specified library files.</summary>
		/// <param name="libraryFiles">The <see cref="IList{T}"/> of library files to be used for deployment.</param>
		/// <returns>True if the validation succeeds.</returns>
		public bool Validate(IList<string> libraryFiles)
		{
			// Library files are always validated as an admin adapter deployment. A missing utility
			// throws NullReferenceException, with no wrapping.
			return ServicesHandler.GetService<IConfigurationManagerService>().GatewayDeploymentUtility.Validate(GatewayItem.AdminAdapter, libraryFiles);
		}

		/// <summary>Gets the <see cref="IConfiguration"/> for the specified <paramref name="adapterName"/>.</summary>
		/// <param name="adapterName">The name of the <see cref="IAdminAdapter"/>.</param>
		/// <returns>The <see cref="IConfiguration"/> for the specified <paramref name="adapterName"/>.</returns>
		public ConfigItem GetAdapterConfiguration(string adapterName)
		{
			return ServicesHandler.GetService<IConfigurationManagerService>().GetAdminAdapterConfiguration(adapterName);
		}

		/// <summary>Indicates whether the performance run is enabled or not.</summary>
		/// <returns>True if performance run is enabled, false otherwise.</returns>
		public bool IsPerformanceRunEnabled()
		{
			return ServicesHandler.GetService<IConfigurationManagerService>().IsPerformanceRunEnabled();
		}

		/// <summary>Stores the persistent data of the given adapter.</summary>
		/// <param name="adapterName">The name of the adapter the data is being stored for.</param>
		/// <param name="adapterDataNode">The node containing the adapter data to be stored.</param>
		public void StoreAdapterData(string adapterName, XPathNavigator adapterDataNode)
		{
			// Data is stored under adapterName. LoadAdapterData must be called with the same name
			// to get it back.
			IPersistentStorageService persistentStorageService = ServicesHandler.GetService<IPersistentStorageService>();
			persistentStorageService.SaveModuleData(adapterName, adapterDataNode);
		}

		/// <summary>Loads the persistent data associated to the given adapter.</summary>
		/// <param name="adapterName">The name of the adapter the data is being loaded for.</param>
		/// <returns>An XPathNavigable object containing the adapter data.</returns>
		public IXPathNavigable LoadAdapterData(string adapterName)
		{
			// What comes back for a name that was never stored depends entirely on the persistent
			// storage service.
			IPersistentStorageService persistentStorageService = ServicesHandler.GetService<IPersistentStorageService>();
			return persistentStorageService.GetModuleData(adapterName);
		}
	}
}
