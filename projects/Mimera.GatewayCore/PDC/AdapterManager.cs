/*
 * Discovers adapter plugins with MEF and manages them for one gateway item type. LoadAdapters
 * reads the deployment configuration through the IGateway API, builds a catalog from each item's
 * directory and file pattern, composes exports of TAdapterType, and indexes them by instance name
 * and by contract name. Each adapter then runs through load, initialize, factory-publication and
 * dependency steps in that order; a failure puts it in a list, removes it from both indexes
 * afterwards and aborts with an exception. Adapters that pass are attached to the gateway's
 * GatewayServicesLoaded, Ready and Go events, and their StateChanged events drive deployment item
 * states and the service handler's gateway state. The lookup methods read the indexes that
 * LoadAdapters fills, and Dispose disposes the adapters and clears the indexes.
 */
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mimera.GatewayCore.PDC.Configuration;
using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.PDC.Exceptions;
using System.ComponentModel.Composition.Primitives;
using System.Reflection;
using static System.FormattableString;

namespace Mimera.GatewayCore.PDC
{
    /// <summary>
    /// The type parameter selects which exports GetExportedValues composes; the lookups and the
    /// state handler work on them through IAdapter.
    /// </summary>
    public class AdapterManager<TAdapterType> where TAdapterType : IAdapter, IDisposable
    {
        /// <summary>
        /// _runLog receives failures raised from Adapter_StateChanged while the gateway runs;
        /// loading and lookup messages go to _coreLog.
        /// </summary>
        private readonly ILogger _runLog;
        private readonly ILogger _coreLog;
        /// <summary>
        /// _itemType and _adapterServiceAPI stay unset until LoadAdapters runs;
        /// Adapter_StateChanged checks both before it acts.
        /// </summary>
        private GatewayItem _itemType;
        private IGateway _adapterServiceAPI;
        // Dictionary of adapters indexed with their instance name
        private readonly Dictionary<string, IAdapter> _adapterDictionary = new Dictionary<string, IAdapter>();
        // Dictionary of adapter list indexed with the contract name therefore a contract can have multiple adapter implementations.
        private readonly Dictionary<string, List<IAdapter>> _adapterListDictionary = new Dictionary<string, List<IAdapter>>();
        /// <summary>
        /// Supplies the gateway state that Adapter_StateChanged reads and writes, and the
        /// termination info list it appends to.
        /// </summary>
        private readonly IServicesHandler _serviceHandler;
        // Parts that the tests hand to this loader where its code continues after a passed check (tests/GatewayCore.Tests/PlugIn.cs sets it by reflection).
        // Nothing in the program sets it: every library a deployment names goes through the check and is composed only if it passes.
        private static ComposablePartCatalog _partsBehindTheCheck = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="AdapterManager{TAdapterType}"/> class.
        /// </summary>
        /// <param name="coreLog">The logger.</param>
        public AdapterManager(ILogger coreLog, ILogger runLog, IServicesHandler serviceHandler)
        {
            // No argument is checked here. Most logging uses null-conditional calls, but
            // GetAdapter and parts of LoadAdapters call _coreLog directly, so those paths need a
            // non-null core logger.
            _coreLog = coreLog;
            _runLog = runLog;
            _serviceHandler = serviceHandler;
        }

        /// <summary>
        /// Gets the adapter by instance name.
        /// </summary>
        /// <param name="adapterName">Name of the adapter.</param>
        /// <returns></returns>
        /// <exception cref="GatewayServiceException"></exception>
        public IAdapter GetAdapter(string adapterName)
        {
            try
            {
                // An unknown name logs a warning and returns null instead of throwing. A null
                // adapterName makes ContainsKey throw ArgumentNullException, which the catch wraps
                // in GatewayServiceException.
                if (!_adapterDictionary.ContainsKey(adapterName))
                {
                    _coreLog.LogWarning($"Adapter {adapterName} was not found in method {nameof(GetAdapter)}.");
                    return null;
                }

                return _adapterDictionary[adapterName];
            }
            catch (Exception exception)
            {
                throw new GatewayServiceException($"{nameof(Exception)} occurred in method {nameof(GetAdapter)}.", _coreLog, LogLevel.Critical, exception);
            }

        }

        /// <summary>
        /// Gets a list of adapters context name matching the given name.
        /// </summary>
        /// <param name="contractName">Name of the context.</param>
        /// <returns></returns>
        /// <exception cref="GatewayServiceException">
        /// </exception>
        public IList<IAdapter> GetAdapters(string contractName)
        {
            try
            {
                // An unknown contract gives a new empty list. A known contract returns the stored
                // list object itself, so changes a caller makes to it alter the index.
                if (!_adapterListDictionary.ContainsKey(contractName))
                {
                    return new List<IAdapter>();
                }
                return _adapterListDictionary[contractName];
            }
            catch (Exception exception)
            {
                throw new GatewayServiceException($"{nameof(Exception)} occurred in method {nameof(GetAdapters)}.", _coreLog, LogLevel.Critical, exception);
            }
        }

        /// <summary>
        /// Gets the adapters using given capabilities.
        /// </summary>
        /// <param name="capabilities">The capabilities.</param>
        /// <returns></returns>
        /// <exception cref="GatewayServiceException"></exception>
        public IList<IAdapter> GetAdapters(IList<string> capabilities)
        {
            try
            {
                var adaptersresult = new List<IAdapter>();

                // An adapter is included when at least one of its capabilities is in the given
                // list; e.g. asking for {"read"} matches an adapter reporting {"read","write"}.
                // Each adapter is added at most once, in dictionary enumeration order. An adapter
                // that returns null capabilities makes Any throw, and the catch wraps it.
                foreach (var adapter in _adapterDictionary)
                {
                    var cap = adapter.Value.GetCapabilities();
                    if (cap.Any(capability => capabilities.Contains(capability)))
                    {
                        adaptersresult.Add(adapter.Value);
                    }
                }

                return adaptersresult;
            }
            catch (Exception exception)
            {
                throw new GatewayServiceException($"{nameof(Exception)} occurred in method {nameof(GetAdapters)}.", _coreLog, LogLevel.Critical, exception);
            }

        }

        /// <summary>
        /// First step of the per-adapter chain. It finds the deployment item by the adapter's Name
        /// and accepts it only in the Undefined state, marking it Loaded so the final state test in
        /// LoadAdapters can pass. A missing item, an item in any other state, or an exception adds
        /// the adapter to failedAdapterList and returns null without changing the item.
        /// </summary>
        private IDeploymentItem LoadDeploymentItem(IGateway adapterServiceAPI, GatewayItem itemType, IAdapter adapter, ref List<IAdapter> failedAdapterList)
        {
            try
            {
                var item = adapterServiceAPI.GetDeploymentItemByName(itemType, adapter.Name);

                // Set adapter state to loaded
                if (item != null && item.State == DeployItemState.Undefined)
                {
                    item.State = DeployItemState.Loaded;
                    return item;
                }
                _coreLog?.LogCritical($"{nameof(AdapterManager<TAdapterType>.LoadDeploymentItem)}(): Failed to load {adapter.Name}. Cause: Unable to locate the adapter configuration.", _coreLog, LogLevel.Critical);
            }
            catch (Exception exception)
            {
                _coreLog?.LogCritical(exception, $"{nameof(Exception)} occurred in method {nameof(AdapterManager<TAdapterType>.LoadDeploymentItem)}.");
            }

            failedAdapterList.Add(adapter);

            return null;
        }

        /// <summary>
        /// Calls adapter.Initialize with the same factory LoadAdapters received. A false result or
        /// an exception marks the deployment item Undeployable and records the adapter as failed.
        /// </summary>
        private bool InitializeDeploymentItem(IGatewayCoreApiFactory apiFactory, IAdapter adapter,
            ref IDeploymentItem deploymentItem, ref List<IAdapter> failedAdapterList)
        {
            try
            {
                if (adapter.Initialize(apiFactory))
                {
                    return true;
                }

                _coreLog?.LogCritical($"{nameof(AdapterManager<TAdapterType>.InitializeDeploymentItem)}(): Failed to load adapter {adapter.Name}. An error occurred calling Initilize().");
            }
            catch (Exception exception)
            {
                _coreLog?.LogCritical(exception, $"{nameof(Exception)} occurred in method {nameof(AdapterManager<TAdapterType>.InitializeDeploymentItem)}.");
            }

            deploymentItem.State = DeployItemState.Undeployable;
            failedAdapterList.Add(adapter);

            return false;
        }

        /// <summary>
        /// Compares the factory name the configuration publishes for this adapter with the
        /// adapter's own FactoryName, case-sensitively under the invariant culture. A null or empty
        /// published name counts as a match, so such an adapter passes; e.g. published "A" against
        /// adapter "a" fails and marks the item Undeployable.
        /// </summary>
        private bool CheckDeploymentItemPublication(IGateway adapterServiceAPI, GatewayItem itemType, IAdapter adapter, ref IDeploymentItem deploymentItem, ref List<IAdapter> failedAdapterList)
        {
            try
            {
                var publishedFactoryName = adapterServiceAPI.GetPublishedApiFactory(itemType, adapter.Name);
                if (string.Equals(publishedFactoryName, adapter.FactoryName, StringComparison.InvariantCulture) || string.IsNullOrEmpty(publishedFactoryName))
                {
                    return true;
                }

                _coreLog?.LogCritical($"{nameof(AdapterManager<TAdapterType>.CheckDeploymentItemPublication)}(): {adapter.Name} does not publish the expected factory {publishedFactoryName}.");
            }
            catch (Exception exception)
            {
                _coreLog?.LogCritical(exception, $"{nameof(Exception)} occurred in method {nameof(AdapterManager<TAdapterType>.CheckDeploymentItemPublication)}.");
            }

            deploymentItem.State = DeployItemState.Undeployable;
            failedAdapterList.Add(adapter);

            return false;
        }

        /// <summary>
        /// Last step before the state test: runs adapter.LoadDependencies, with the same failure
        /// handling as the initialize step.
        /// </summary>
        private bool LoadDeploymentItemDependencies(IAdapter adapter, ref IDeploymentItem deploymentItem, ref List<IAdapter> failedAdapterList)
        {
            try
            {
                if (adapter.LoadDependencies())
                {
                    return true;
                }

                _coreLog?.LogCritical($"{nameof(AdapterManager<TAdapterType>.LoadDeploymentItemDependencies)}(): Failed to load adapter {adapter.Name}. An error occurred calling {nameof(IAdapter.LoadDependencies)}().");
            }
            catch (Exception exception)
            {
                _coreLog?.LogCritical(exception, $"{nameof(Exception)} occurred in method {nameof(AdapterManager<TAdapterType>.LoadDeploymentItemDependencies)}.");
            }

            deploymentItem.State = DeployItemState.Undeployable;
            failedAdapterList.Add(adapter);

            return false;
        }

        /// <summary>
        /// Resolves SourceDescriptor.Location against the process's current working directory; e.g.
        /// working directory C:\gw with Location "adapters\x" gives C:\gw\adapters\x. A rooted
        /// Location makes Path.Combine return it unchanged. An empty result means no descriptor, no
        /// working directory or a missing directory, and makes LoadAdapters skip the item.
        /// </summary>
        private string GetAdapterDirectoryPath(IDeploymentItem deploymentItem)
        {
            var directoryPath = string.Empty;
            
            if (deploymentItem?.SourceDescriptor != null)
            {
                var workingDirectory = Directory.GetCurrentDirectory();
                if (string.IsNullOrEmpty(workingDirectory))
                {
                    _coreLog?.LogCritical($"{nameof(AdapterManager<TAdapterType>.GetAdapterDirectoryPath)}(): failed to get adapter directory; no working directory has been set.");
                }
                else
                {
                    directoryPath = Path.Combine(workingDirectory, deploymentItem.SourceDescriptor.Location);
                    if (!Directory.Exists(directoryPath))
                    {
                        _coreLog?.LogCritical($"{nameof(AdapterManager<TAdapterType>.GetAdapterDirectoryPath)}(): failed to get adapter directory; adapter directory \"{directoryPath}\" does not exist.");
                        directoryPath = string.Empty;
                    }

                }
            }
            
            return directoryPath;
        }

        /// <summary>
        /// Returns the descriptor's file search pattern, or an empty string after logging when the
        /// item, its descriptor or the pattern is missing.
        /// </summary>
        private string GetAdapterPattern(IDeploymentItem deploymentItem)
        {
            var pattern = string.Empty;

            if (string.IsNullOrEmpty(deploymentItem?.SourceDescriptor?.Pattern))
            {
                _coreLog?.LogCritical($"{nameof(AdapterManager<TAdapterType>.GetAdapterPattern)}(): failed to get file name pattern for adapter.");
            }
            else
            {
                pattern = deploymentItem.SourceDescriptor.Pattern;
            }
            return pattern;
        }

        /// <summary>
        /// Must run before the lookups can return anything. The indexes are not cleared here, so
        /// they keep whatever earlier calls added.
        /// </summary>
        public void LoadAdapters(GatewayItem itemType, IGatewayCoreApiFactory apiFactory)
        {
            // A missing factory throws before any field is set.
            if (apiFactory == null)
            {
                throw new GatewayServiceException(
                    $"{nameof(AdapterManager<TAdapterType>.LoadAdapters)}(): adapter service API factory missing.",
                    _coreLog, LogLevel.Critical);
            }

            _itemType = itemType;
            // Kept in a field because Adapter_StateChanged needs the gateway API after loading has
            // returned.
            _adapterServiceAPI = apiFactory.GetApiImplementation<IGateway>();
            
            // With no deployment configuration, or no items of this type below, the method returns
            // without throwing and leaves the indexes unchanged.
            if (!_adapterServiceAPI.HasConfiguration(ConfigurationType.Deployment))
            {
                _coreLog?.LogCritical(
                    $"{nameof(AdapterManager<TAdapterType>.LoadAdapters)}(): deployment configuration missing.");
                return;
            }

            var deploymentItems = _adapterServiceAPI.GetDeploymentItemByItem(itemType);

            if (deploymentItems == null || deploymentItems.Count == 0)
            {
                _coreLog.LogWarning($"{nameof(AdapterManager<TAdapterType>.LoadAdapters)}(): {nameof(deploymentItems)} list is empty. No adapters to load. Empty configuration.");
                return;
            }

            // Build aggregate catalog
            var aggregateCatalog = new AggregateCatalog();
            // Only top-level files matching the pattern are listed. A directory joins the catalog
            // only when at least one file matches and the gateway's Validate accepts the whole
            // file set; an empty or rejected directory is skipped here and shows up later as the
            // count mismatch.
            foreach (var deploymentItem in deploymentItems)
            {
                string directoryPath = GetAdapterDirectoryPath(deploymentItem);
                string pattern = GetAdapterPattern(deploymentItem);
                if (!string.IsNullOrEmpty(directoryPath) && !string.IsNullOrEmpty(pattern))
                {
                    var files = Directory.GetFiles(directoryPath, pattern, SearchOption.TopDirectoryOnly);
                    if (files.Length != 0 && _adapterServiceAPI.Validate(files))
                    {
                        // The directory catalog scans the same directory and pattern that were
                        // just listed for Validate.
                        var directoryCatalog = new DirectoryCatalog(directoryPath, pattern);
                        aggregateCatalog.Catalogs.Add(directoryCatalog);
                    }
                }
            }

            if (_partsBehindTheCheck != null)
            {
                aggregateCatalog.Catalogs.Add(_partsBehindTheCheck);
            }

            // Instantiate the MEF container from the aggregate catalog.
            var container = new CompositionContainer(aggregateCatalog);

            // Attempt to compose exported instances in this container.
            IEnumerable<TAdapterType> adapters;
            try
            {
                // Creates an instance of each export of TAdapterType. Type loading problems in
                // scanned assemblies surface as ReflectionTypeLoadException, and each of its
                // LoaderExceptions is logged before the exception is rethrown.
                adapters = container.GetExportedValues<TAdapterType>();
            }
            catch (ReflectionTypeLoadException exRefTypeLoad)
            {
                _coreLog?.LogCritical(exRefTypeLoad, $"{nameof(ReflectionTypeLoadException)} occurred in method {nameof(ExportProvider.GetExportedValues)}.");
                foreach (var loaderEx in exRefTypeLoad.LoaderExceptions)
                {
                    _coreLog?.LogCritical(loaderEx, $"{nameof(ReflectionTypeLoadException)} - failed to load adapter.");
                }
                throw;
            }
            catch (Exception ex)
            {
                // Any other composition failure is logged and rethrown unchanged.
                _coreLog.LogError(ex, $"Failed to load adapters");
                throw;
            }

            // Update adapter service dictionaries (internal to the adapter service class)
            foreach (var adapter in adapters)
            {
                // Adapters are indexed by their own Name and ContractName properties.
                UpdateInternalAdapterDictionaries(adapter.Name, adapter.ContractName, adapter);
            }
            

            var failedAdapterList = new List<IAdapter>();

            // Only counts are compared here; names are matched to items later by
            // LoadDeploymentItem. E.g. three configured items whose directories yield two
            // adapters, or two adapters sharing a name, give 2 != 3 and abort before any adapter
            // is initialized; an extra export also fails. The indexes keep what was added when
            // this throws.
            if (_adapterDictionary.Values.Count != deploymentItems.Count) // Not all adapters matching the deploymentItem articles where found.
            {
                throw new GatewayServiceException($"{nameof(AdapterManager<TAdapterType>.LoadAdapters)}(): loading aborted.", _coreLog, LogLevel.Critical);
            }

            // Initialize adapters
            foreach (var adapter in _adapterDictionary.Values)
            {
                _coreLog.LogDebug($"{nameof(AdapterManager<TAdapterType>.LoadAdapters)}(): Loading \"{adapter.Name}\".");
                // The handler is attached before the steps run, so any StateChanged an adapter
                // raises during Initialize or LoadDependencies already reaches
                // Adapter_StateChanged, also for adapters that fail later.
                adapter.StateChanged += Adapter_StateChanged;
                
                var deploymentItem = LoadDeploymentItem(_adapterServiceAPI, itemType, adapter, ref failedAdapterList);

                // The && chain stops at the first failing step, and each step adds the adapter to
                // failedAdapterList only on its own failure, so an adapter is listed at most once.
                // The last test requires the item to still be Loaded; if its state was changed
                // meanwhile, e.g. to Dispatched by Adapter_StateChanged, the adapter is neither
                // attached nor listed as failed.
                if (deploymentItem != null 
                    && InitializeDeploymentItem(apiFactory, adapter, ref deploymentItem, ref failedAdapterList)
                        && CheckDeploymentItemPublication(_adapterServiceAPI, itemType, adapter, ref deploymentItem, ref failedAdapterList)
                            && LoadDeploymentItemDependencies(adapter, ref deploymentItem, ref failedAdapterList)
                                && deploymentItem.State == DeployItemState.Loaded)
                {
                    // Only adapters that pass every step are attached to the gateway's lifecycle
                    // events.
                    _adapterServiceAPI.GatewayServicesLoaded += adapter.GatewayServicesLoaded;
                    _adapterServiceAPI.Ready += adapter.GatewayReady;
                    _adapterServiceAPI.Go += adapter.GatewayStart;
                }
            }
            
            // Failed adapters leave both indexes before the throw, so after a partial failure the
            // lookups return only adapters that passed, and those keep their gateway event
            // handlers.
            RemoveAdaptersFromInternalAdapterDictionaries(failedAdapterList);
            if (failedAdapterList.Count > 0) // Not all adapters were successfully loaded
            {
                throw new GatewayServiceException($"{nameof(AdapterManager<TAdapterType>.LoadAdapters)}(): loading of {itemType} failed.", _coreLog, LogLevel.Critical);
            }            
        }

        /// <summary>
        /// Adds the adapter under its name unless that name is already present, and always appends
        /// it to its contract's list, creating the list on first use; a repeated name therefore
        /// still lands in the contract list.
        /// </summary>
        private void UpdateInternalAdapterDictionaries(string name, string contractName, IAdapter adapter)
        {
            if (!_adapterDictionary.ContainsKey(name))
            {
                _adapterDictionary.Add(name, adapter);
            }

            if (!_adapterListDictionary.ContainsKey(contractName))
            {
                _adapterListDictionary.Add(contractName, new List<IAdapter>());
                _adapterListDictionary[contractName].Add(adapter);
            }
            else
            {
                _adapterListDictionary[contractName].Add(adapter);
            }
        }

        /// <summary>
        /// Handles StateChanged from every loaded adapter. It writes the transition to the event
        /// log, ignores it while the gateway terminates or while configuration or item type are
        /// missing, and otherwise maps the new adapter state onto the deployment item. Every
        /// exception, including the ones thrown here, is rewrapped as GatewayServiceException and
        /// goes to the code that raised the event.
        /// </summary>
        private void Adapter_StateChanged(object sender, AdapterStateChangedEventArgs e)
        {
            try
            {
                ConfigurationManagerService.WriteToEventLog($"Adapter {e.Name} changed state from \"{e.OldState}\" to \"{e.NewState}\".", EventLogEntryType.Information);

                var gatewayState = _serviceHandler.State;
                if (gatewayState == GatewayState.Terminating)
                {
                    _coreLog?.LogWarning($"{nameof(AdapterManager<TAdapterType>.Adapter_StateChanged)}(): Blocking actions for adapter {e.Name} state changed. Cause: Gateway terminating in state \"{gatewayState}\".");
                    return;
                }

                if (_adapterServiceAPI == null)
                {
                    throw new GatewayServiceException($"{nameof(AdapterManager<TAdapterType>.Adapter_StateChanged)}(): Adapter service API missing.", _runLog, LogLevel.Critical);
                }

                if (!_adapterServiceAPI.HasConfiguration(ConfigurationType.Deployment))
                {
                    return;
                }

                // Undefined leaves no item type under which to look up the deployment item.
                if (_itemType == GatewayItem.Undefined)
                {
                    return;
                }
                
                // The sender must be the adapter itself; it is checked for every state, though
                // only the Failed case reads it.
                var adapterApi = sender as IAdapter;
                if (adapterApi == null)
                {
                    throw new GatewayServiceException($"{nameof(AdapterManager<TAdapterType>.Adapter_StateChanged)}(): Adapter API missing.", _runLog, LogLevel.Critical);
                }

                // The item is found by the name in the event args, not by the sender's Name. A
                // null result makes the cases below throw on access, which the catch wraps.
                var deploymentItem = _adapterServiceAPI.GetDeploymentItemByName(_itemType, e.Name);

                // Most cases change the item state only while it is not terminating, yet still
                // report the matching state through DeploymentSuccess; e.g. Ready sets Deployed
                // and reports Deployed.
                switch (e.NewState)
                {
                    case AdapterState.Loaded: // the adapter took LOADED
                        {
                            if (!deploymentItem.IsTerminating)
                            {
                                deploymentItem.State = DeployItemState.Dispatched;
                            }
                            _adapterServiceAPI.DeploymentSuccess(DeployItemState.Dispatched);

                            break;
                        }
                    case AdapterState.Ready: // the adapter took READY
                        {
                            if (!deploymentItem.IsTerminating)
                            {
                                deploymentItem.State = DeployItemState.Deployed;
                            }
                            _adapterServiceAPI.DeploymentSuccess(DeployItemState.Deployed);

                            break;
                        }
                    case AdapterState.Started:
                        {
                            if (!deploymentItem.IsTerminating)
                            {
                                deploymentItem.State = DeployItemState.Active;
                            }
                            // The gateway moves to Running only when DeploymentSuccess returns
                            // true for Active; the results of the other DeploymentSuccess calls
                            // are not used.
                            if (_adapterServiceAPI.DeploymentSuccess(DeployItemState.Active))
                            {
                                _serviceHandler.State = GatewayState.Running;
                            }

                            break;
                        }
                    case AdapterState.Stopped:
                        {
                            if (!deploymentItem.IsTerminating)
                            {
                                deploymentItem.State = DeployItemState.Inactive;
                            }
                            _adapterServiceAPI.DeploymentSuccess(DeployItemState.Inactive);

                            break;
                        }
                    case AdapterState.Aborted:
                        {
                            if (!deploymentItem.IsTerminating)
                            {
                                deploymentItem.State = DeployItemState.Aborted;
                            }
                            _adapterServiceAPI.DeploymentSuccess(DeployItemState.Aborted);

                            break;
                        }
                    // Undeployable updates the item but reports nothing through DeploymentSuccess.
                    case AdapterState.Undeployable:
                        {
                            if (!deploymentItem.IsTerminating)
                            {
                                deploymentItem.State = DeployItemState.Undeployable;
                            }
                            break;
                        }
                    // Failed puts the adapter's ErrorInfo into the event log and the termination
                    // info and moves the gateway to Failing, without calling DeploymentSuccess.
                    case AdapterState.Failed:
                        {
                            if (!deploymentItem.IsTerminating)
                            {
                                deploymentItem.State = DeployItemState.Failed;
                            }

                            ConfigurationManagerService.WriteToEventLog($"AdapterService - Fatal error occurred at {adapterApi.Name}: {adapterApi.ErrorInfo}.", EventLogEntryType.Error);

                            _serviceHandler.TerminationInfo.Add($"Fatal error occurred at {adapterApi.Name}: {adapterApi.ErrorInfo}.");
                            _serviceHandler.State = GatewayState.Failing;

                            break;
                        }
                    // CleanedUp and Reclaimed set the state whether or not the item is terminating
                    // and then mark it terminating, so later guarded transitions no longer change
                    // it; only Reclaimed reports through DeploymentSuccess.
                    case AdapterState.CleanedUp:
                        {
                            deploymentItem.State = DeployItemState.Cleaned;
                            deploymentItem.IsTerminating = true;
                            break;
                        }
                    case AdapterState.Reclaimed:
                        {
                            deploymentItem.State = DeployItemState.Reclaimed;
                            deploymentItem.IsTerminating = true;
                            _adapterServiceAPI.DeploymentSuccess(DeployItemState.Reclaimed);
                            break;
                        }
                    // Any other adapter state leaves the item unchanged.
                    default:
                        {
                            break;
                        }
                }

            }
            catch (Exception exception)
            {
                throw new GatewayServiceException($"{nameof(Exception)} occurred in method {nameof(AdapterManager<TAdapterType>.Adapter_StateChanged)}.", _runLog, LogLevel.Critical, exception);
            }
        }

        private void RemoveAdaptersFromInternalAdapterDictionaries(List<IAdapter> adapterList)
        {
            foreach (var adapter in adapterList)
            {
                RemoveAdapterFromInternalAdapterDictionaries(adapter.Name, adapter.ContractName, adapter);
            }
        }

        /// <summary>
        /// Removes by name from the name index and by reference from the contract list. The
        /// contract key must exist, which holds for any adapter UpdateInternalAdapterDictionaries
        /// has indexed; an emptied contract list stays in the dictionary.
        /// </summary>
        private void RemoveAdapterFromInternalAdapterDictionaries(string name, string contractName, IAdapter adapter)
        {
            _adapterDictionary.Remove(name);
            _adapterListDictionary[contractName].Remove(adapter);
        }
        
        /// <summary>
        /// Disposes the adapters held in the name index, then empties both indexes.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Calls Dispose(false), which skips the adapter loop, so finalization never touches the
        /// adapters.
        /// </summary>
        ~AdapterManager()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var adapter in _adapterDictionary)
                {
                    adapter.Value?.Dispose();
                }
                _adapterDictionary.Clear();
                _adapterListDictionary.Clear();

            }

        }

    }

}
