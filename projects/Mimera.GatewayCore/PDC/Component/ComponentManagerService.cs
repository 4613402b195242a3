/*
 * Hosts the gateway's component registry as a disposable service. Initialize stores the services
 * handler and publishes an API factory under a fixed name in the process-wide
 * GatewayCoreAbstractApiFactory singleton. It then builds a ComponentManager and has it load the
 * Library components with that factory. The lookup and registration methods delegate to the
 * manager or to base-class helpers, and all of them except StopRequest and DataDirectoryPath
 * refuse to run once IsDisposed is set. Failures are logged at critical level and rethrown wrapped
 * in GatewayServiceException. Dispose removes the published factory, then disposes and clears the
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

using Mimera.GatewayCore.PDC.Configuration;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace Mimera.GatewayCore.PDC.Component
{
    #region Class: ComponentManagerService

    /// <summary>
    /// Mainly manages components. 
    /// 
    /// Simply maintains a list of components.
    /// </summary>
    public class ComponentManagerService : ComponentService, IComponentManagerService
    {
        #region Attributes
        /// <summary>
        /// Set by Initialize before the API factory is built, because CreateAndRegisterfactory
        /// passes this field, not the parameter, to the factory. StopRequest dereferences it
        /// without a null check, so Initialize must run first.
        /// </summary>
        private IServicesHandler mServicesHandler;
        /// <summary>
        /// Created in Initialize and cleared in Dispose. GetComponent and GetComponents dereference
        /// it directly, so calling them before Initialize or after Dispose fails, and that failure
        /// is rethrown wrapped in GatewayServiceException.
        /// </summary>
        private ComponentManager<Api.Component.IManagedComponent> mComponentManager;
        /// <summary>
        /// Registry key shared by CreateAndRegisterfactory and UnregisterAPIFactory; both must use
        /// the same name for Dispose to remove what Initialize published.
        /// </summary>
        private const string ApiFactoryName = "GatewayComponentAPIFactory";
        /// <summary>
        /// Static; it is only passed on to the ComponentManager in Initialize.
        /// </summary>
        private static readonly ILogger mRunLog = GatewayLogger.Logger.CreateRunLogger(typeof(ComponentManagerService));
        /// <summary>
        /// Static because it is handed to the base constructor and is also used by the static
        /// UnregisterAPIFactory.
        /// </summary>
        private static readonly ILogger mCoreLog = GatewayLogger.Logger.CreateCoreLogger(typeof(ComponentManagerService));
        #endregion Attributes

        #region Constructor
        /// <summary>
        /// Creates a new <see cref="ComponentManagerService"/>.
        /// </summary>
        public ComponentManagerService() : base(mCoreLog) { }
        #endregion Constructor

        #region Public methods
        /// <summary>
        /// This method initializes the service, creates the component manager,
        /// and initiates the loading of all the components.
        /// </summary>
        /// <param name="serviceHandler"></param>
        /// <exception cref="ObjectDisposedException" />
        /// <exception cref="GatewayServiceException" />
        public void Initialize(IServicesHandler serviceHandler)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException($"{nameof(ComponentManagerService)}.{nameof(Initialize)}({serviceHandler})");
            }

            try
            {                            
                // Must be assigned before the next line, since the API factory is constructed from
                // mServicesHandler and would otherwise capture null.
                mServicesHandler = serviceHandler;
                // The factory is published before LoadComponents runs, so the object passed to the
                // manager is the same one reachable by name in the shared registry.
                IGatewayCoreApiFactory factory = CreateAndRegisterfactory();
                mComponentManager = new ComponentManager<Api.Component.IManagedComponent>(mCoreLog, mRunLog, serviceHandler);
                if (mComponentManager == null)
                {
                    throw new Exceptions.GatewayServiceException($"Failed to create {nameof(ComponentManager<Api.Component.IManagedComponent>)} in method {nameof(Initialize)}.", mCoreLog, LogLevel.Critical);
                }
                // Loads the components configured as GatewayItem.Library, passing the factory that
                // creates ComponentManagerServiceAPI and the other API wrappers.
                mComponentManager.LoadComponents(Api.Configuration.GatewayItem.Library, factory);
            }
            catch (Exception e)
            {
                // Every failure is recorded in the handler's termination info, skipped only when
                // the handler is null, and then wrapped again. An exception already wrapped by
                // CreateAndRegisterfactory therefore reaches the caller as a
                // GatewayServiceException whose inner exception is another
                // GatewayServiceException.
                mServicesHandler?.TerminationInfo.Add($"Fatal error occurred loading {Api.Configuration.GatewayItem.Library} in {nameof(ComponentManagerService)}: {e.Message}");
                throw new Exceptions.GatewayServiceException($"{nameof(Exception)} occurred in method {nameof(Initialize)}.", mCoreLog, LogLevel.Critical, e);
            }
        }

        private IGatewayCoreApiFactory CreateAndRegisterfactory()
        {
            try
            {
                // The registry is a single shared instance, so registering under ApiFactoryName
                // affects every user of that name in the process.
                GatewayCoreAbstractApiFactory uniqueFactory = GatewayCoreAbstractApiFactory.UniqueInstance;
                uniqueFactory.RegisterApiFactory(ApiFactoryName, new ComponentManagerServiceAPIFactory(mServicesHandler));
                mCoreLog.LogDebug($"Factory '{ApiFactoryName}' created and registered.");
                // Returns the object the registry holds for the name rather than the local
                // instance just created.
                return uniqueFactory.GetApiFactory(ApiFactoryName);
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, $"{nameof(Exception)} occurred in method {nameof(CreateAndRegisterfactory)}.");
                throw new Exceptions.GatewayServiceException($"{nameof(Exception)} occurred in method {nameof(CreateAndRegisterfactory)}.", mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Catches and only logs every exception, so Dispose always continues on to dispose the
        /// manager even when unregistering fails.
        /// </summary>
        private static void UnregisterAPIFactory()
        {
            try
            {
                GatewayCoreAbstractApiFactory uniqueFactory = GatewayCoreAbstractApiFactory.UniqueInstance;
                // When the lookup yields null there is nothing to remove, and no log entry is
                // written.
                if (uniqueFactory.GetApiFactory(ApiFactoryName) == null)
                {
                    return;
                }
                uniqueFactory.UnregisterApiFactory(ApiFactoryName);
                mCoreLog.LogDebug($"{nameof(UnregisterAPIFactory)}(): Factory \"{ApiFactoryName}\" unregistered.");
            }
            catch (GatewayCoreApiNotInitializedException ex)
            {
                mCoreLog?.LogError(ex, $"{nameof(GatewayCoreApiNotInitializedException)} occurred in method {nameof(UnregisterAPIFactory)}.");
            }
            catch (Exception ex)
            {
                mCoreLog?.LogError(ex, $"{nameof(Exception)} occurred in method {nameof(UnregisterAPIFactory)}.");
            }
        }

        /// <summary>
        /// Directory path for data files.
        /// </summary>
        public string DataDirectoryPath
        {
            // Read from a static ConfigurationManagerService property, so it does not depend on
            // Initialize or on this instance's disposal state.
            get { return ConfigurationManagerService.DataDirectoryPath; }
        }

        /// <summary>
        /// Request stopping the gateway system from a Backend component.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        /// <exception cref="Exceptions.GatewayFatalErrorException" />
        public bool StopRequest(string message)
        {
            // No disposed check is made here. The request is forwarded with this class's name as
            // the requester, and any exception from the handler propagates unwrapped.
            return mServicesHandler.StopRequest($"{nameof(ComponentManagerService)}", message);
        }

        /// <summary>
        /// Get information about the requested components
        /// </summary>
        /// <param name="componentList"></param>
        /// <returns></returns>
        /// <exception cref="ObjectDisposedException" />
        /// <exception cref="Exceptions.GatewayFatalErrorException" />
        /// <exception cref="Exceptions.GatewayServiceException" />
        public string GetComponentInformation(IList<Api.Configuration.IDeploymentItem> componentList)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException($"{nameof(ComponentManagerService)}.{nameof(GetComponentInformation)}({componentList})");
            }

            try
            {
                // A null or empty list yields the self-closing element "<Component/>" instead of
                // an empty open/close pair.
                if (componentList == null || !componentList.Any())
                {
                    return "<Component/>";
                }
                System.Text.StringBuilder result = new System.Text.StringBuilder("<Component>");
                foreach (Api.Configuration.IDeploymentItem item in componentList)
                {
                    // The item's GUID is used as the component name. Items with no matching
                    // component are skipped without notice. Because GetComponent wraps its own
                    // failures, an error here reaches the caller wrapped twice.
                    Api.Component.IManagedComponent component = GetComponent(item.GUID);
                    if (component != null)
                    {
                        string information = component.GetInformation;
                        // Fragments are appended exactly as returned, with no separator: fragments
                        // "A" and "B" give "<Component>AB</Component>".
                        result.Append(information);
                    }
                }
                result.Append("</Component>");
                return result.ToString();
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, $"{nameof(Exception)} occurred in method {nameof(GetComponentInformation)}.");
                throw new Exceptions.GatewayServiceException($"{nameof(Exception)} occurred in method {nameof(GetComponentInformation)}.", mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Add the specified component in the list.
        /// </summary>
        /// <param name="component"></param>
        /// <exception cref="ObjectDisposedException" />
        /// <exception cref="Exceptions.GatewayServiceException" />
        public void RegisterComponent(Api.Component.IManagedComponent component)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException($"{nameof(ComponentManagerService)}.{nameof(RegisterComponent)}({component})");
            }

            try
            {
                // AddComponent comes from the base class; any failure there is logged and rethrown
                // wrapped in GatewayServiceException.
                AddComponent(component);
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, $"{nameof(Exception)} occurred in method {nameof(RegisterComponent)}.");
                throw new Exceptions.GatewayServiceException($"{nameof(Exception)} occurred in method {nameof(RegisterComponent)}.", mCoreLog, LogLevel.Critical, ex);
            }
        }               

        /// <summary>
        /// Add the specified data name/value for the specified component in the list.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="dataName"></param>
        /// <param name="dataValue"></param>
        /// <exception cref="ObjectDisposedException" />
        /// <exception cref="Exceptions.GatewayServiceException" />
        public void RegisterComponentData(Api.Component.IManagedComponent component, string dataName, string dataValue)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException($"{nameof(ComponentManagerService)}.{nameof(RegisterComponentData)}({component}, {dataName}, {dataValue})");
            }

            try
            {
                // Delegates to the base-class AddComponentData; failures are logged and rethrown
                // wrapped, as in RegisterComponent.
                AddComponentData(component, dataName, dataValue);
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, $"{nameof(Exception)} occurred in method {nameof(RegisterComponentData)}.");
                throw new Exceptions.GatewayServiceException($"{nameof(Exception)} occurred in method {nameof(RegisterComponentData)}.", mCoreLog, LogLevel.Critical, ex);
            }                     
        }

        /// <summary>
        /// Get the component according to the specified name.
        /// </summary>
        /// <returns>
        /// Will return null if component is not found
        /// </returns>
        /// <param name="componentName"></param>
        /// <exception cref="ObjectDisposedException" />
        /// <exception cref="Exceptions.GatewayServiceException" />
        public Api.Component.IManagedComponent GetComponent(string componentName)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException($"{nameof(ComponentManagerService)}.{nameof(GetComponent)}({componentName})");
            }

            try
            {
                // The direct cast throws when the stored object is not an IManagedComponent, and
                // that exception is wrapped like any other. A null result from the manager stays
                // null.
                return (Api.Component.IManagedComponent) mComponentManager.GetComponent(componentName);
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, $"{nameof(Exception)} occurred in method {nameof(GetComponent)}.");
                throw new Exceptions.GatewayServiceException($"{nameof(Exception)} occurred in method {nameof(GetComponent)}.", mCoreLog, LogLevel.Critical, ex);
            }                      
        }

        /// <summary>
        /// Get all component corresponding to the specified contract name.
        /// </summary>
        /// <param name="contractName"></param>
        /// <returns></returns>
        /// <exception cref="ObjectDisposedException" />
        /// <exception cref="Exceptions.GatewayServiceException" />
        public IList<Api.Component.IManagedComponent> GetComponents(string contractName)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException($"{nameof(ComponentManagerService)}.{nameof(GetComponents)}({contractName})");
            }

            try
            {
                // The 'as' conversion keeps the list length equal to the manager's result: an
                // entry that is not an IManagedComponent becomes a null element rather than being
                // dropped. ToList builds a new list, so callers can change it without touching the
                // manager's collection.
                return mComponentManager.GetComponents(contractName).Select(component => { return component as Api.Component.IManagedComponent;  }).ToList();
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, $"{nameof(Exception)} occurred in method {nameof(GetComponents)}.");
                throw new Exceptions.GatewayServiceException($"{nameof(Exception)} occurred in method {nameof(GetComponents)}.", mCoreLog, LogLevel.Critical, ex);
            }                      
        }
        #endregion Public methods

        #region Protected methods
        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // DisposeLock comes from the base class and keeps two threads from running this
            // cleanup at the same time.
            lock (DisposeLock)
            {
                if (!IsDisposed)
                {
                    // Managed cleanup runs only on an explicit Dispose. The factory is
                    // unregistered first, then the manager is disposed and the field cleared, so
                    // later lookups cannot reach a disposed manager.
                    if (disposing)
                    {
                        UnregisterAPIFactory();
                        mComponentManager?.Dispose();
                        mComponentManager = null;
                    }
                }
            }
            // Free any base class unmanaged resources.
            base.Dispose(disposing);
        }
        #endregion Protected methods
    }
    #endregion Class: ComponentManagerService
}
