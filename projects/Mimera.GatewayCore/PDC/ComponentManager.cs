/*
 * Loads plugin components of the generic type with MEF. LoadComponents reads the deployment items
 * for one gateway item type, builds a directory catalog for each item whose folder and file
 * pattern resolve and whose files pass the component service's Validate check, and composes the
 * exports. Each exported component is registered by name and by contract, then taken through load,
 * initialize, publication check and dependency loading in that order, and its gateway events are
 * wired up. Component_StateChanged, subscribed per component, turns later component state changes
 * into deployment item states and gateway service state, using the item type and service API that
 * LoadComponents stored.
 */
using Mimera.GatewayCore.Api.Component;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Mimera.GatewayCore.PDC.Configuration;
using Mimera.GatewayCore.PDC.Exceptions;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;
using static System.FormattableString;


namespace Mimera.GatewayCore.PDC
{
    /// <summary>
    /// The class ComponentManager logs the filenames of plugins it identifies, as well as the names of plugins it successfully loads.
    /// It also logs any errors encountered identifying plugins, as well as errors instantiating and initializing loaded plugins.
    /// Initialize of the plugin components is the responsibility of the gateway services.
    /// </summary>
    public class ComponentManager<TComponentType> where TComponentType : IComponentBase, IDisposable
    {
        /// <summary>
        /// Run log, used only for the exceptions raised by the state change handler.
        /// </summary>
        private readonly ILogger mRunLog;
        /// <summary>
        /// Core log, used for loading, lookup and dictionary failures.
        /// </summary>
        private readonly ILogger mCoreLog;

        /// <summary>
        /// Stored by LoadComponents and read by Component_StateChanged to find the deployment item
        /// that belongs to the component raising the event.
        /// </summary>
        private GatewayItem mGatewayItemType;
        /// <summary>
        /// Stays null until LoadComponents runs; the state change handler throws if it is still
        /// null when a component reports a change.
        /// </summary>
        private IGatewayComponentManager mComponentServiceAPI;
        private readonly IServicesHandler mServiceHandler;

        // Parts that the tests hand to this loader where its code continues after a passed check (tests/GatewayCore.Tests/PlugIn.cs sets it by reflection).
        // Nothing in the program sets it: every library a deployment names goes through the check and is composed only if it passes.
        private static ComposablePartCatalog mPartsBehindTheCheck = null;

        /// <summary>
        /// Keyed by component name; when two exports share a name, only the first is kept here.
        /// </summary>
        private readonly Dictionary<string, IComponentBase> mComponentDictionary = new Dictionary<string, IComponentBase>();
        /// <summary>
        /// Keyed by contract name; each list holds every exported component of that contract in
        /// composition order, duplicates of a name included.
        /// </summary>
        private readonly Dictionary<string, List<IComponentBase>> mComponentListDictionary = new Dictionary<string, List<IComponentBase>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentManager{TComponentType}"/> class.
        /// </summary>
        public ComponentManager(ILogger coreLog, ILogger runLog, IServicesHandler serviceHandler)
        {
            mCoreLog = coreLog;
            mRunLog = runLog;
            mServiceHandler = serviceHandler;
        }

        /// <summary>
        /// Returns the component that was loaded with the specified component name
        /// </summary>
        /// <returns>IComponentBase</returns>
        public IComponentBase GetComponent(string componentName)
        {
            try
            {
                // A name that was never loaded, or was removed after a failed load, gives a
                // warning and null rather than an exception; a null name makes ContainsKey throw,
                // which is wrapped below.
                if (!mComponentDictionary.ContainsKey(componentName))
                {
                    mCoreLog.LogWarning(Invariant($"Component {componentName} was not found in method {nameof(GetComponent)}."));
                    return null;
                }

                return mComponentDictionary[componentName];
            }
            catch (Exception e)
            {
                throw new GatewayServiceException(Invariant($"{nameof(Exception)} occurred in method {nameof(GetComponent)}."), mCoreLog, LogLevel.Critical, e);
            }
        }

        /// <summary>
        /// Returns the list of components that were loaded with the specified contract.
        /// </summary>
        /// <returns>IList<IComponentBase></returns>
        public IList<IComponentBase> GetComponents(string contractName)
        {
            try
            {
                // A known contract returns the internal list itself, so changes a caller makes to
                // it change this manager's registry; an unknown contract gets a fresh empty list
                // on each call.
                return mComponentListDictionary.ContainsKey(contractName) ? mComponentListDictionary[contractName] : new List<IComponentBase>();
            }
            catch (Exception e)
            {
                throw new GatewayServiceException(Invariant($"{nameof(Exception)} occurred in method {nameof(GetComponents)}."), mCoreLog, LogLevel.Critical, e);
            }
        }

        private IDeploymentItem LoadDeploymentItem(IGatewayComponentManager componentServiceAPI,
            GatewayItem itemType, IComponentBase component, ref List<IComponentBase> failedComponentList)
        {
            try
            {
                IDeploymentItem deploymentItem = componentServiceAPI.GetDeploymentItemByName(itemType, component.Name);
                // Only an item still in the Configured state is moved on to Loaded; a missing
                // item, or one already in any other state, counts as a failed load.
                if (deploymentItem != null && deploymentItem.State == DeployItemState.Configured)
                {
                    deploymentItem.State = DeployItemState.Loaded;
                    return deploymentItem;
                }

                mCoreLog?.LogCritical(Invariant($"{nameof(LoadDeploymentItem)}(): Failed to load {component.Name}. Cause: Unable to locate the component configuration."), mCoreLog, LogLevel.Critical);
            }
            catch (Exception e)
            {
                mCoreLog?.LogCritical(e, Invariant($"{nameof(Exception)} occurred in method {nameof(LoadDeploymentItem)}."));
            }

            // The failure path sets no state because the deployment item may be null here; the
            // caller stops the remaining steps when null comes back.
            failedComponentList.Add(component);
            return null;
        }

        private bool InitializeDeploymentItem(IGatewayCoreApiFactory apiFactory, IComponentBase component, ref IDeploymentItem deploymentItem, ref List<IComponentBase> failedComponentList)
        {
            try
            {
                // The component gets the same API factory that LoadComponents received, so it can
                // resolve gateway APIs while it initializes.
                if (component.Initialize(apiFactory))
                {
                    return true;
                }

                mCoreLog?.LogCritical(Invariant($"{nameof(InitializeDeploymentItem)}(): Failed to load adapter {component.Name}. An error occurred calling Initilize()."));
            }
            catch (Exception e)
            {
                mCoreLog?.LogCritical(e, Invariant($"{nameof(Exception)} occurred in method {nameof(InitializeDeploymentItem)}."));
            }

            // Reached when Initialize returns false or throws; the item is marked Interrupted so
            // its state no longer reads Loaded.
            deploymentItem.State = DeployItemState.Interrupted;
            failedComponentList.Add(component);
            return false;
        }

        private bool CheckDeploymentItemPublication(IGatewayComponentManager componentServiceAPI, GatewayItem itemType,
            IComponentBase component, ref IDeploymentItem deploymentItem, ref List<IComponentBase> failedComponentList)
        {
            try
            {
                string publishedFactory = componentServiceAPI.GetPublishedApiFactory(itemType, component.Name);
                // A null or empty published factory counts as a match, so components with no
                // published factory always pass.
                if (string.Equals(publishedFactory, component.FactoryName, StringComparison.InvariantCulture) || string.IsNullOrEmpty(publishedFactory))
                {
                    return true;
                }

                // A factory name that does not match only logs a warning and still lets loading
                // continue.
                mCoreLog?.LogWarning(Invariant($"{nameof(CheckDeploymentItemPublication)}(): {component.Name} does not publish the expected factory {publishedFactory}."));
                return true;
            }
            catch (Exception e)
            {
                mCoreLog?.LogCritical(e, Invariant($"{nameof(Exception)} occurred in method {nameof(CheckDeploymentItemPublication)}."));
            }

            // Only an exception from the lookup or the comparison reaches this point.
            deploymentItem.State = DeployItemState.Interrupted;
            failedComponentList.Add(component);
            return false;
        }

        private bool LoadDeploymentItemDependencies(IComponentBase component, ref IDeploymentItem deploymentItem, ref List<IComponentBase> failedComponentList)
        {
            try
            {
                // Runs after publication has been checked, so the dependencies of a component that
                // failed an earlier step are never loaded.
                if (component.LoadDependencies())
                {
                    return true;
                }

                mCoreLog?.LogCritical(Invariant($"{nameof(LoadDeploymentItemDependencies)}(): Failed to load component {component.Name}. An error occurred calling LoadDependencies()."));
            }
            catch (Exception e)
            {
                mCoreLog?.LogCritical(e, Invariant($"{nameof(Exception)} occurred in method {nameof(LoadDeploymentItemDependencies)}."));
            }

            deploymentItem.State = DeployItemState.Interrupted;
            failedComponentList.Add(component);
            return false;
        }

        private string GetComponentDirectoryPath(IDeploymentItem deploymentItem)
        {
            string directory = string.Empty;
            // A null item or source descriptor returns an empty string, which makes LoadComponents
            // skip that item.
            if (deploymentItem?.SourceDescriptor != null)
            {
                string currentDirectory = Directory.GetCurrentDirectory();
                if (string.IsNullOrEmpty(currentDirectory))
                {
                    mCoreLog?.LogCritical(Invariant($"{nameof(GetComponentDirectoryPath)}(): failed to get adapter directory; no working directory has been set."));
                }
                else
                {
                    // Location is taken relative to the working directory; if Location is already
                    // rooted, Path.Combine returns it unchanged.
                    directory = Path.Combine(currentDirectory, deploymentItem.SourceDescriptor.Location);
                    if (!Directory.Exists(directory))
                    {
                        mCoreLog?.LogCritical(Invariant($"{nameof(GetComponentDirectoryPath)}(): failed to get adapter directory; adapter directory \"{directory}\" does not exist."));
                        // Reset to empty so the caller sees a missing folder the same way as a
                        // missing descriptor.
                        directory = string.Empty;
                    }
                }
            }

            return directory;
        }

        private string GetComponentPattern(IDeploymentItem deploymentItem)
        {
            var filePattern = string.Empty;
            // A null item, descriptor or pattern, or an empty pattern, all give an empty result,
            // and the item is skipped.
            if (string.IsNullOrEmpty(deploymentItem?.SourceDescriptor?.Pattern))
            {
                mCoreLog?.LogCritical(Invariant($"{nameof(GetComponentPattern)}(): failed to get file name pattern for adapter."));
            }
            else
            {
                filePattern = deploymentItem.SourceDescriptor.Pattern;
            }

            return filePattern;
        }

        public void LoadComponents(GatewayItem itemType, IGatewayCoreApiFactory apiFactory)
        {
            // Checked before any state is stored, so a failed call leaves the item type and
            // service API as they were.
            if (apiFactory == null)
            {
                throw new GatewayServiceException(Invariant($"{nameof(LoadComponents)}(): component service API factory missing."), mCoreLog, LogLevel.Critical);
            }

            // Stored before loading starts because state changes raised during Initialize arrive
            // at Component_StateChanged, which needs the item type to look up deployment items.
            mGatewayItemType = itemType;

            mComponentServiceAPI = apiFactory.GetApiImplementation<IGatewayComponentManager>();
            if (!mComponentServiceAPI.HasConfiguration(ConfigurationType.Deployment))
            {
                mCoreLog?.LogCritical(Invariant($"{nameof(LoadComponents)}(): deployment configuration missing."));
                // Without deployment configuration nothing is composed and no exception is raised;
                // the caller sees an empty registry.
                return;
            }

            IList<IDeploymentItem> deploymentItems = mComponentServiceAPI.GetDeploymentItemByItem(itemType);
            if (deploymentItems == null || deploymentItems.Count == 0)
            {
                mCoreLog.LogWarning(Invariant($"{nameof(LoadComponents)}(): {nameof(deploymentItems)} list is empty. No components to load."));
                return;
            }

            var catalog = new AggregateCatalog();

            // Items with a missing folder or pattern are skipped only here; they still count in
            // the comparison against the number of loaded components further down.
            foreach (IDeploymentItem deploymentItem in deploymentItems)
            {
                string directory = GetComponentDirectoryPath(deploymentItem);
                string filePattern = GetComponentPattern(deploymentItem);

                if (!string.IsNullOrEmpty(directory) && !string.IsNullOrEmpty(filePattern))
                {
                    // Only the top folder is searched, which matches DirectoryCatalog, since it
                    // does not search subfolders either.
                    string[] filenames = Directory.GetFiles(directory, filePattern, SearchOption.TopDirectoryOnly);

                    if (!filenames.Length.Equals(0))
                    { 
                        // The whole set of matched files is validated together; if Validate
                        // rejects it, none of that item's assemblies are added to the catalog.
                        if (mComponentServiceAPI.Validate(filenames))
                        {
                            var dc = new DirectoryCatalog(directory, filePattern);
                            catalog.Catalogs.Add(dc);
                        }
                    }
                }
            }

            if (mPartsBehindTheCheck != null)
            {
                catalog.Catalogs.Add(mPartsBehindTheCheck);
            }

            // Composition is lazy: assemblies are inspected and parts created only when exported
            // values are requested.
            var container = new CompositionContainer(catalog);

            IEnumerable<TComponentType> components;
            try
            {
                components = container.GetExportedValues<TComponentType>();
            }
            catch (ReflectionTypeLoadException e)
            {
                // A ReflectionTypeLoadException holds one loader exception per type that could not
                // be loaded, so each is logged on its own before rethrowing.
                mCoreLog?.LogCritical(e, Invariant($"{nameof(ReflectionTypeLoadException)} occurred in method {nameof(container.GetExportedValues)}."));

                foreach (Exception loaderException in e.LoaderExceptions)
                {
                    mCoreLog?.LogCritical(loaderException, Invariant($"{nameof(ReflectionTypeLoadException)} - failed to load component."));
                }
                throw;
            }
            catch (Exception e)
            {
                mCoreLog.LogError(e, Invariant($"Failed to load components"));
                throw;
            }

            // Components are registered before any load step runs, so the removal below can find
            // failed ones by name and contract.
            foreach (TComponentType component in components)
            {
                UpdateInternalComponentDictionaries(component.Name, component.ContractName, component);
            }

            var failedComponentList = new List<IComponentBase>();
            // The count of distinct registered names must equal the count of deployment items; for
            // example 3 deployment items with 2 composed components, or 2 exports sharing one
            // name, leave 2 names against 3 items and abort before any component is initialized.
            if (mComponentDictionary.Values.Count != deploymentItems.Count)
            {
                throw new GatewayServiceException(Invariant($"{nameof(LoadComponents)}(): loading aborted."), mCoreLog, LogLevel.Critical);
            }

            foreach (IComponentBase component in mComponentDictionary.Values)
            {
                mCoreLog.LogDebug(Invariant($"{nameof(LoadComponents)}(): Loading \"{component.Name}\"."));
                // Subscribed before the load steps so that any state change a component raises
                // while initializing or loading dependencies is already handled.
                component.StateChanged += Component_StateChanged;
                
                IDeploymentItem deploymentItem = LoadDeploymentItem(mComponentServiceAPI, itemType, component, ref failedComponentList);
                // The steps short-circuit in order, so a failed step stops the later ones; every
                // helper has already added the component to the failed list, and a state other
                // than Loaded at the end, for example one changed by the state handler while the
                // component initialized, also skips wiring.
                if (deploymentItem == null || !InitializeDeploymentItem(apiFactory, component, ref deploymentItem, ref failedComponentList) ||
                    !CheckDeploymentItemPublication(mComponentServiceAPI, itemType, component, ref deploymentItem, ref failedComponentList) ||
                    !LoadDeploymentItemDependencies(component, ref deploymentItem, ref failedComponentList) ||
                    deploymentItem.State != DeployItemState.Loaded)
                {
                    continue;
                }

                // Only components that got through every step are wired to the gateway's loaded,
                // ready and start events.
                mComponentServiceAPI.GatewayServicesLoaded += component.GatewayServicesLoaded;
                mComponentServiceAPI.Ready += component.GatewayReady;
                mComponentServiceAPI.Go += component.GatewayStart;
            }

            // Failed components are removed first so that GetComponent and GetComponents no longer
            // return them, even though the exception below aborts the load.
            RemoveComponentsFromInternalComponentDictionaries(failedComponentList);
            if (failedComponentList.Count > 0)
            {
                throw new GatewayServiceException(Invariant($"{nameof(LoadComponents)}(): loading of {itemType} failed."), mCoreLog, LogLevel.Critical);
            }
        }

        private void Component_StateChanged(object sender, ComponentStateChangedEventArgs e)
        {
            try
            {
                // Every state change goes to the event log, before any of the checks below.
                ConfigurationManagerService.WriteToEventLog(Invariant($"Component {e.Name} changed state from \"{e.OldState}\" to \"{e.NewState}\"."), EventLogEntryType.Information);

                GatewayState serviceState = mServiceHandler.State;
                // While the gateway is quitting, state changes are logged and not applied to
                // deployment items or to gateway state.
                if (serviceState == GatewayState.Quit)
                {
                    mCoreLog?.LogWarning(Invariant($"{nameof(Component_StateChanged)}(): Blocking actions for adapter {e.Name} state changed. Cause: Gateway terminating in state \"{serviceState}\"."));
                    return;
                }

                if (mComponentServiceAPI == null)
                {
                    throw new GatewayServiceException(Invariant($"{nameof(Component_StateChanged)}(): Component service API missing."), mRunLog, LogLevel.Critical);
                }

                // Changes raised before deployment configuration exists, or before an item type
                // has been set, are ignored.
                if (!mComponentServiceAPI.HasConfiguration(ConfigurationType.Deployment))
                {
                    return; // Bootstrap
                }

                if (mGatewayItemType == GatewayItem.None)
                {
                    return; // Bootstrap
                }

                var component = sender as IComponentBase;
                if (component == null)
                {
                    throw new GatewayServiceException(Invariant($"{nameof(Component_StateChanged)}(): Component service missing."), mRunLog, LogLevel.Critical);
                }

                // The item is looked up by the event's name, not by the sender's Name property.
                IDeploymentItem deploymentItem = mComponentServiceAPI.GetDeploymentItemByName(mGatewayItemType, e.Name);

                // Each case copies the component state to its deployment item unless the item is
                // terminating; states with no case are ignored.
                switch (e.NewState)
                {
                    case ComponentState.Loaded: // the component took LOADED
                        if (!deploymentItem.IsTerminating)
                        {
                            deploymentItem.State = DeployItemState.Dispatched;
                        }

                        mComponentServiceAPI.DeploymentSuccess(DeployItemState.Dispatched);
                        break;
                    case ComponentState.Idle: // the component took READY
                        if (!deploymentItem.IsTerminating)
                        {
                            deploymentItem.State = DeployItemState.Deployed;
                        }

                        mComponentServiceAPI.DeploymentSuccess(DeployItemState.Deployed);
                        break;
                    case ComponentState.Running:
                        if (!deploymentItem.IsTerminating)
                        {
                            deploymentItem.State = DeployItemState.Active;
                        }

                        // The gateway is moved to Running only when DeploymentSuccess returns true
                        // for Active.
                        if (mComponentServiceAPI.DeploymentSuccess(DeployItemState.Active))
                        {
                            mServiceHandler.State = GatewayState.Running;
                        }
                        break;
                    case ComponentState.Paused:
                        if (!deploymentItem.IsTerminating)
                        {
                            deploymentItem.State = DeployItemState.Paused;
                        }

                        mComponentServiceAPI.DeploymentSuccess(DeployItemState.Paused);
                        break;
                    // Unlike the other states, Interrupted is not reported to DeploymentSuccess.
                    case ComponentState.Interrupted:
                        if (!deploymentItem.IsTerminating)
                        {
                            deploymentItem.State = DeployItemState.Interrupted;
                        }
                        break;
                    case ComponentState.Failed:
                        if (!deploymentItem.IsTerminating)
                        {
                            deploymentItem.State = DeployItemState.Failed;
                        }

                        // The component's error text goes both to the event log and to the service
                        // handler's termination info before the gateway is set to Failed.
                        ConfigurationManagerService.WriteToEventLog(Invariant($"{nameof(ComponentService)} - Fatal error occurred at {component.Name}: {component.ErrorInfo}."), EventLogEntryType.Error);
                        mServiceHandler.TerminationInfo.Add(Invariant($"Fatal error occurred at {component.Name}: {component.ErrorInfo}."));
                        mServiceHandler.State = GatewayState.Failed;
                        break;
                    // Stopped and Exited always overwrite the item state and set IsTerminating, so
                    // later states only change what DeploymentSuccess is told, not the item state.
                    case ComponentState.Stopped:
                        deploymentItem.State = DeployItemState.Stopped;
                        deploymentItem.IsTerminating = true;
                        break;
                    case ComponentState.Exited:
                        deploymentItem.State = DeployItemState.Exited;
                        deploymentItem.IsTerminating = true;
                        mComponentServiceAPI.DeploymentSuccess(DeployItemState.Exited);
                        break;
                }
            }
            catch (Exception exception)
            {
                // Every exception, including the ones thrown above in this method, is wrapped once
                // more and thrown back to whatever raised the event.
                throw new GatewayServiceException(Invariant($"{nameof(Exception)} occurred in method {nameof(Component_StateChanged)}."), mRunLog, LogLevel.Critical, exception);
            }
        }

        private void UpdateInternalComponentDictionaries(string name, string contractName, IComponentBase component)
        {
            // A repeated name keeps the component already stored, but the next step still adds the
            // repeat to its contract list.
            if (!mComponentDictionary.ContainsKey(name))
            {
                mComponentDictionary.Add(name, component);
            }

            if (!mComponentListDictionary.ContainsKey(contractName))
            {
                mComponentListDictionary.Add(contractName, new List<IComponentBase>());
                mComponentListDictionary[contractName].Add(component);
            }
            else
            {
                mComponentListDictionary[contractName].Add(component);
            }
        }

        private void RemoveComponentsFromInternalComponentDictionaries(List<IComponentBase> componentList)
        {
            foreach (IComponentBase component in componentList)
            {
                RemoveComponentFromInternalComponentDictionaries(component.Name, component.ContractName, component);
            }
        }

        private void RemoveComponentFromInternalComponentDictionaries(string name, string contractName, IComponentBase component)
        {
            mComponentDictionary.Remove(name);
            // Assumes the contract key exists, which holds for components registered through
            // UpdateInternalComponentDictionaries; List.Remove drops only the first matching
            // entry.
            mComponentListDictionary[contractName].Remove(component);
        }

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
        }

        ~ComponentManager()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Components are disposed only on an explicit Dispose call; the finalizer path leaves
            // them alone, because other managed objects may already have been finalized by then.
            if (disposing)
            {
                // Only components kept in the name dictionary are disposed here; entries that
                // exist only in contract lists are cleared below without a Dispose call.
                foreach (KeyValuePair<string, IComponentBase> pair in mComponentDictionary)
                {
                    pair.Value?.Dispose();
                }

                mComponentDictionary.Clear();
                mComponentListDictionary.Clear();
            }
        }

        #endregion
    }
}
