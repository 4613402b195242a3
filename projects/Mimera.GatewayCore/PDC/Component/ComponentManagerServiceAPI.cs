/*
 * Exposes the gateway component-manager API to components as a thin facade over the services
 * handler. It keeps no state beyond the handler. Each member resolves the service it needs
 * (configuration, queue, router, report, adapter or component-manager service) at call time and
 * forwards the call. Events are not stored here; add and remove attach handlers directly to the
 * services handler or the report service. DeploymentSuccess is the only member with its own logic,
 * turning confirmed deployment states into Ready/Go signals or a gateway failure state.
 */
using System;
using System.Collections.Generic;

using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace Mimera.GatewayCore.PDC.Component
{
    #region Class: ComponentManagerServiceAPI

    /// <summary>
    /// This class represents the API implementation of IGatewayComponentManager.
    /// </summary>
    public class ComponentManagerServiceAPI : IGatewayComponentManager
    {
        #region Constructor
        /// <summary>
        /// No member checks ServicesHandler for null, so a null handler makes every call fail.
        /// </summary>
        public ComponentManagerServiceAPI(IServicesHandler servicesHandler)
        {
            ServicesHandler = servicesHandler;
        }
        #endregion Constructor

        #region Properties
        /// <summary>
        /// Gets the Process Data Container service handler interface.
        /// </summary>
        public IServicesHandler ServicesHandler { get; }
        #endregion Properties

        #region Public methods
        /// <inheritdoc />
        public event EventHandler<GatewayNotificationEventArgs> Notification
        {
            // Subscriptions go straight to the report service. Remove resolves the service again,
            // so it detaches the handler only if the same instance is returned as on add.
            add { ServicesHandler.GetService<Reports.IReportService>().Notification += value; }
            remove { ServicesHandler.GetService<Reports.IReportService>().Notification -= value; }
        }

        /// <summary>
        /// Event fired when all gateway PDC services are loaded.
        /// </summary>
        public event EventHandler<EventArgs> GatewayServicesLoaded
        {
            add
            {
                // Handlers attach to the services handler's own event, so they stay subscribed
                // independently of this wrapper object.
                ServicesHandler.GatewayServicesLoaded += value;
            }
            remove
            {
                ServicesHandler.GatewayServicesLoaded -= value;
            }
        }

        /// <summary>
        /// Event fired when the gateway has completed initialization and is ready to deposit or settle.
        /// </summary>
        public event EventHandler<EventArgs> Ready
        {
            add
            {
                // DeploymentSuccess calls ServicesHandler.OnReady for a confirmed
                // ConfigurationSuccess.
                ServicesHandler.Ready += value;
            }
            remove
            {
                ServicesHandler.Ready -= value;
            }
        }

        /// <summary>
        /// Event fired when the gateway has completed recovery and is ready to deposit or settle.
        /// </summary>
        public event EventHandler<EventArgs> Go
        {
            add
            {
                // DeploymentSuccess calls ServicesHandler.OnGo for a confirmed ComponentSuccess.
                ServicesHandler.Go += value;
            }
            remove
            {
                ServicesHandler.Go -= value;
            }
        }

        /// <summary>
        /// This method tests whether routing is enabled
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool RoutingEnabled(string name)
        {
            // The check is always made for GatewayItem.Library, so name must identify a library
            // item.
            return ServicesHandler.GetService<Configuration.IConfigurationManagerService>()
                                  .GatewayDeploymentUtility.RoutingEnabled(GatewayItem.Library, name);
        }

        public string QueueFactory
        {
            // The queue service is resolved fresh on each read, so the value follows whatever
            // service the handler currently returns.
            get { return ServicesHandler.GetService<Queue.IQueueService>().FactoryName; }
        }

        public string RouterFactory
        {
            get { return ServicesHandler.GetService<Router.IRouterService>().FactoryName; }
        }

        /// <exception cref="Exceptions.GatewayServiceException" />
        public bool HasConfiguration(ConfigurationType configurationType)
        {
            return ServicesHandler.GetService<Configuration.IConfigurationManagerService>().HasConfiguration(configurationType);
        }

        public IList<IDeploymentQueue> GetSupplierQueues()
        {
            // The null-conditional operator makes this lookup and the three after it return null
            // when the configuration service has no GatewayDeploymentUtility.
            return ServicesHandler.GetService<Configuration.IConfigurationManagerService>().GatewayDeploymentUtility?.GetSupplierQueues();
        }

        public IList<IDeploymentQueue> GetDepositQueues()
        {
            return ServicesHandler.GetService<Configuration.IConfigurationManagerService>().GatewayDeploymentUtility?.GetDepositQueues();
        }

        public string GetPublishedApiFactory(GatewayItem item, string name)
        {
            return ServicesHandler.GetService<Configuration.IConfigurationManagerService>().GatewayDeploymentUtility?.GetPublishedApiFactory(item, name);
        }

        public IDeploymentItem GetDeploymentItemByName(GatewayItem item, string name)
        {
            return ServicesHandler.GetService<Configuration.IConfigurationManagerService>().GatewayDeploymentUtility?.GetDeploymentItemByName(item, name);
        }

        public IList<IDeploymentItem> GetDeploymentItemByItem(GatewayItem item)
        {
            return ServicesHandler.GetService<Configuration.IConfigurationManagerService>().GatewayDeploymentUtility?.GetDeploymentItemByItem(item);
        }

        /// <summary>
        /// Validate deployment success considering the specified state.
        /// </summary>
        /// <param name="state"></param>
        /// <exception cref="Exceptions.GatewayFatalErrorException" />
        /// <returns></returns>
        public bool DeploymentSuccess(DeployItemState state)
        {
            try
            {
                // Side effects happen only when the deployment utility confirms the state;
                // otherwise false is returned and nothing changes.
                if (ServicesHandler.GetService<Configuration.IConfigurationManagerService>().GatewayDeploymentUtility.DeploymentSuccess(state))
                {
                    // A confirmed ConfigurationSuccess calls OnReady and a confirmed
                    // ComponentSuccess calls OnGo. A confirmed failure sets the gateway state
                    // instead. Any other state value changes nothing but still returns true, so
                    // true means the utility confirmed the state, not that deployment succeeded.
                    switch (state)
                    {
                        case DeployItemState.ConfigurationSuccess:
                            ServicesHandler.OnReady();
                            break;
                        case DeployItemState.ComponentSuccess:
                            ServicesHandler.OnGo();
                            break;
                        case DeployItemState.ConfigurationFailure:
                            ServicesHandler.State = GatewayState.ConfigurationFailure;
                            break;
                        case DeployItemState.ComponentFailure:
                            ServicesHandler.State = GatewayState.ComponentFailure;
                            break;
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Every failure becomes a GatewayFatalErrorException, including one thrown from
                // OnReady, OnGo or the State setter.
                throw new Exceptions.GatewayFatalErrorException($"{nameof(Exception)} occurred in method {nameof(DeploymentSuccess)}.", ex);
            }
        }

        /// <summary>
        /// Validate the deployment
        /// </summary>
        /// <param name="libraryFiles"></param>
        public bool Validate(IList<string> libraryFiles)
        {
            // Validation is always run for GatewayItem.Library against the given file list.
            return ServicesHandler.GetService<Configuration.IConfigurationManagerService>()
                                  .GatewayDeploymentUtility.Validate(GatewayItem.Library, libraryFiles);
        }

        /// <summary>
        /// Add the specified component in the list.
        /// </summary>
        /// <param name="component"></param>
        public void RegisterComponent(Api.Component.IManagedComponent component)
        {
            // Forwarded to the IComponentManagerService resolved from the handler, so that
            // service's disposal check and exception wrapping apply.
            ServicesHandler.GetService<IComponentManagerService>().RegisterComponent(component);
        }

        /// <summary>
        /// Set component data to the specified component in the list.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="dataName"></param>
        /// <param name="dataValue"></param>
        public void RegisterComponentData(Api.Component.IManagedComponent component, string dataName, string dataValue)
        {
            ServicesHandler.GetService<IComponentManagerService>().RegisterComponentData(component, dataName, dataValue);
        }

        /// <exception cref="NotSupportedException" />
        public Api.Adapter.IAdapter GetAdapter(GatewayItem adapterType, string adapterName)
        {
            // Only the three adapter kinds below are served; every other GatewayItem value ends in
            // NotSupportedException.
            switch (adapterType)
            {
                case GatewayItem.AdminAdapter:
                    return ServicesHandler.GetService<Admin.IAdminAdapterService>().GetAdapter(adapterName);
                case GatewayItem.ClientAdapter:
                    return ServicesHandler.GetService<Client.IClientAdapterService>().GetAdapter(adapterName);
                case GatewayItem.DataSourceAdapter:
                    return ServicesHandler.GetService<DataSource.IDataSourceAdapterService>().GetAdapter(adapterName);
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get the component according to the specified name.
        /// </summary>
        /// <returns>
        /// Will return null if component is not found
        /// </returns>
        /// <param name="componentName"></param>
        public Api.Component.IComponentBase GetComponent(string componentName)
        {
            // The managed component is returned typed as IComponentBase; the result is null when
            // no component is found.
            return ServicesHandler.GetService<IComponentManagerService>().GetComponent(componentName);
        }

        public string DataDirectoryPath
        {
            get { return ServicesHandler.GetService<IComponentManagerService>().DataDirectoryPath; }
        }

        public bool StopRequest(string message)
        {
            // Forwarded through the component manager service, so the stop request is attributed
            // to ComponentManagerService rather than to the calling component.
            return ServicesHandler.GetService<IComponentManagerService>().StopRequest(message);
        }

        #endregion Public methods
    }
    #endregion Class: ComponentManagerServiceAPI
}
