using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.PDC.Configuration;
using Mimera.GatewayCore.PDC.Exceptions;
using Mimera.GatewayCore.PDC.Persistent;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
                                                                                                         
namespace Mimera.GatewayCore.PDC.DataSource
{
    /// <summary>
    /// Class to manage the data source adapters.
    /// </summary>
    public class DataSourceAdapterService : AdapterService, IDataSourceAdapterService
    {
        #region Member Data

        /// <summary>
        /// Logging interface for run logging.
        /// </summary>
        private static readonly ILogger mRunLog = GatewayLogger.Logger.CreateRunLogger(typeof(DataSourceAdapterService));

        /// <summary>
        /// Logging interface for core logging.
        /// </summary>
        private static readonly ILogger mCoreLog = GatewayLogger.Logger.CreateCoreLogger(typeof(DataSourceAdapterService));

        /// <summary>
        /// Service handler.
        /// </summary>
        private IServicesHandler mServicesHandler;

        /// <summary>
        /// Adapter manager.
        /// </summary>
        private AdapterManager<IDataSourceAdapter> mAdapterManager;

        /// <summary>
        /// Name of the API factory.
        /// </summary>
        private const string ApiFactoryName = "GatewayDataSourceAPIFactory";

        #endregion

        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public DataSourceAdapterService() : base(mCoreLog)
        {
        }

        #endregion


        #region IService Members

        /// <summary>
        /// Initializes the Adapter Service.
        /// </summary>
        /// <param name="serviceHandler">Service handler.</param>
        public void Initialize(IServicesHandler serviceHandler)
        {
            if (this.IsDisposed)
            {
                // The exception message carries the argument's ToString() so the log shows which
                // call hit a disposed service.
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DataSourceAdapterService)}.{nameof(Initialize)}({serviceHandler})"));
            }

            // The order matters. The handler is stored first because CreateAndRegisterfactory
            // passes mServicesHandler into the new DataSourceAPIFactory. The factory is created
            // next because LoadAdapters needs it.
            try
            {
                // Store the service handler
                mServicesHandler = serviceHandler;

                // Attach Api factory
                IGatewayCoreApiFactory factory = CreateAndRegisterfactory();

                // Create the adapter manager
                mAdapterManager = new AdapterManager<IDataSourceAdapter>(mCoreLog, mRunLog, serviceHandler);
                if (mAdapterManager == null)
                {
                    throw new GatewayServiceException(FormattableString.Invariant($"Failed to create {nameof(AdapterManager<IDataSourceAdapter>)} in method {nameof(Initialize)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical);
                }

                // Load available adapters
                mAdapterManager.LoadAdapters(GatewayItem.DataSource, factory);
            }
            catch (Exception ex)
            {
                // Uses ?. because a null serviceHandler can reach this catch. In that case no
                // termination reason is recorded, but the wrapped exception is still thrown below.
                mServicesHandler?.TerminationInfo.Add(FormattableString.Invariant($"Fatal error occurred loading {GatewayItem.DataSource} in {nameof(DataSourceAdapterService)}: {ex.Message}"));
                // Every failure leaves Initialize as a GatewayServiceException, including one
                // already thrown by CreateAndRegisterfactory, which ends up nested one level
                // deeper as the inner exception.
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(Initialize)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical, ex);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Creates and attaches API factory.
        /// </summary>
        private IGatewayCoreApiFactory CreateAndRegisterfactory()
        {
            try
            {
                // Attach Api factory
                GatewayCoreAbstractApiFactory factoryManager = GatewayCoreAbstractApiFactory.UniqueInstance;
                // The registry is a process-wide singleton keyed by the fixed ApiFactoryName, so
                // it holds at most one data source factory under that name. Dispose removes it
                // again through UnregisterAPIFactory.
                factoryManager.RegisterApiFactory(ApiFactoryName, new DataSourceAPIFactory(mServicesHandler));
                mCoreLog.LogDebug(FormattableString.Invariant($"Factory '{ApiFactoryName}' created and registered."));

                // Returns whatever the shared registry holds under the name, not the local
                // instance just constructed, so callers see the same object as any other registry
                // lookup.
                return factoryManager.GetApiFactory(ApiFactoryName);
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(CreateAndRegisterfactory)}."));
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(CreateAndRegisterfactory)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Unregisters API factory.
        /// </summary>
        private static void UnregisterAPIFactory()
        {
            try
            {
                // Unregister Api factory
                GatewayCoreAbstractApiFactory factoryManager = GatewayCoreAbstractApiFactory.UniqueInstance;
                // Unregisters only what is present, so disposing a service whose Initialize never
                // reached registration does not attempt to remove a missing factory.
                if (factoryManager.GetApiFactory(ApiFactoryName) != null)
                {
                    factoryManager.UnregisterApiFactory(ApiFactoryName);
                    mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(UnregisterAPIFactory)}(): Factory \"{ApiFactoryName}\" unregistered."));
                }
            }
            catch (GatewayCoreApiNotInitializedException ex)
            {
                // Both catches log at Error level and never rethrow, so a failure here cannot stop
                // Dispose from disposing the adapter manager.
                mCoreLog?.LogError(ex, FormattableString.Invariant($"{nameof(GatewayCoreApiNotInitializedException)} occurred in method {nameof(UnregisterAPIFactory)}."));
            }
            catch (Exception ex)
            {
                mCoreLog?.LogError(ex, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(UnregisterAPIFactory)}."));
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns the Gateway data directory path.
        /// </summary>
        public string DataDirectoryPath => ConfigurationManagerService.DataDirectoryPath;
          
        #endregion

        #region IDataSourceAdapterService Implementation

        /// <summary>
        /// Stops the gateway service (to be invoked if a fatal
        /// error occurs in an adapter).
        /// </summary>
        /// <param name="message">Information message to be logged.</param>
        /// <returns>True when requested.</returns>
        public bool StopRequest(string message)
        {
            // Requires a prior Initialize. Before it, mServicesHandler is null and this call
            // throws NullReferenceException. The service name is sent as the requester along with
            // the message.
            return mServicesHandler.StopRequest(FormattableString.Invariant($"{nameof(DataSourceAdapterService)}"), message);
        }

        /// <summary>
        ///  Returns a string in XML format with the adapter information.
        /// </summary>
        /// <param name="adapterList">List of IDeploymentItem for the adapters of this service.</param>
        public string GetAdapterInformation(IList<IDeploymentItem> adapterList)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DataSourceAdapterService)}.{nameof(GetAdapterInformation)}({adapterList})"));
            }

            try
            {
                // A null or empty list yields a self-closing root element rather than an open and
                // close pair.
                if (adapterList == null || !adapterList.Any())
                {
                    return "<DataSourceAdapter/>";
                }

                StringBuilder dataSourceAdapterInformation = new StringBuilder("<DataSourceAdapter>");

                foreach (IDeploymentItem deploymentItem in adapterList)
                {
                    // The deployment item's GUID is the name the adapter manager is looked up by.
                    // Items with no loaded adapter are skipped silently instead of failing the
                    // whole result.
                    IDataSourceAdapter adapter = GetAdapter(deploymentItem.GUID);
                    if (adapter != null)
                    {
                        // The adapter's text is appended as is, with no escaping, so each adapter
                        // must return a well-formed XML fragment. For example, "<A/>" and "<B/>"
                        // give "<DataSourceAdapter><A/><B/></DataSourceAdapter>".
                        string information = adapter.GetInformation;
                        dataSourceAdapterInformation.Append(information);
                    }
                }

                dataSourceAdapterInformation.Append("</DataSourceAdapter>");

                return dataSourceAdapterInformation.ToString();
            }
            catch (Exception ex)
            {
                // Logs at Critical with the original exception before wrapping, so the stack trace
                // is in the core log even if the caller discards the wrapper.
                mCoreLog?.LogCritical(ex, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapterInformation)}."));
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapterInformation)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Registers a adapter.
        /// </summary>
        /// <param name="adapter">Adapter to be registered.</param>
        public void RegisterAdapter(IDataSourceAdapter adapter)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DataSourceAdapterService)}.{nameof(RegisterAdapter)}({adapter})"));
            }

            try
            {
                // Registration is delegated to the base AdapterService. Any failure there reaches
                // the caller only as a GatewayServiceException with the original as inner
                // exception.
                AddAdapter(adapter);
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(RegisterAdapter)}."));
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(RegisterAdapter)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Registers a new data available in an adapter.
        /// </summary>
        /// <param name="adapter">Adapter which exposes data.</param>
        /// <param name="dataName">Name of the data.</param>
        /// <param name="dataValue">Value of the data.</param>
        public void RegisterData(IDataSourceAdapter adapter, string dataName, string dataValue)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DataSourceAdapterService)}.{nameof(RegisterData)}({adapter}, {dataName}, {dataValue})"));
            }

            try
            {
                // Data is stored through the base class against the given adapter. Failures are
                // logged as Critical and rewrapped like every other public member.
                AddAdapterData(adapter, dataName, dataValue);
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(RegisterData)}."));
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(RegisterData)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Returns the data source adapter with name <paramref name="adapterName"/>. If the adapter has not been previously loaded, it is loaded.
        /// </summary>
        /// <param name="adapterName">Name of the adapter to return.</param>
        public IDataSourceAdapter GetAdapter(string adapterName)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DataSourceAdapterService)}.{nameof(GetAdapter)}({adapterName})"));
            }

            try
            {
                // The explicit cast throws InvalidCastException if the manager returns another
                // adapter type, and that exception is wrapped below. Before Initialize,
                // mAdapterManager is null and the resulting NullReferenceException is wrapped the
                // same way.
                return (IDataSourceAdapter)mAdapterManager.GetAdapter(adapterName);
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapter)}."));
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapter)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Returns the list of data source adapters which contract name matchs <paramref name="contractName"/>.
        /// </summary>
        /// <param name="contractName">Name of the contract to match.</param>
        public IList<IDataSourceAdapter> GetAdapters(string contractName)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DataSourceAdapterService)}.{nameof(GetAdapters)}({contractName})"));
            }

            try
            {
                // Uses as instead of a cast, so an adapter of another type becomes a null entry
                // rather than an exception. The list always has as many entries as the base lookup
                // returned.
                return GetAdapterByContract(contractName).Select(adapter => adapter as IDataSourceAdapter).ToList();
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapters)}."));
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapters)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Returns the list of data source adapters which capabilities match <paramref name="capabilities"/>.
        /// </summary>
        /// <param name="capabilities">List of capabilities.</param>
        public IList<IDataSourceAdapter> GetAdapters(IList<string> capabilities)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DataSourceAdapterService)}.{nameof(GetAdapters)}({capabilities})"));
            }

            try
            {
                // Goes straight to the adapter manager rather than a base class helper, so it
                // needs Initialize to have run.
                return mAdapterManager.GetAdapters(capabilities).Select(adapter => adapter as IDataSourceAdapter).ToList();
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapters)}."));
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapters)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical, ex);
            }
        }
        /// <summary>
        /// Returns the list of data source adapters which contract name and data matches <paramref name="contractName"/>, <paramref name="dataName"/>
        /// and <paramref name="dataValue"/>.
        /// </summary>
        /// <param name="contractName">Name of the contract to match.</param>
        /// <param name="dataName">Name of the data.</param>
        /// <param name="dataValue">Value of the data.</param>
        public IList<IDataSourceAdapter> GetAdaptersByData(string contractName, string dataName, string dataValue)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DataSourceAdapterService)}.{nameof(GetAdaptersByData)}({contractName}, {dataName}, {dataValue})"));
            }

            try
            {
                // Same null-for-mismatched-type conversion as the contract lookup. Filtering by
                // contract, data name and data value is left to the base class.
                return GetAdapterByDataValue(contractName, dataName, dataValue).Select(adapter => adapter as IDataSourceAdapter).ToList();
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdaptersByData)}."));
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdaptersByData)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Returns the list of all data names (instrument, devices, etc.) available in an adapter, named <paramref name="adapterName"/>.
        /// </summary>
        /// <param name="adapterName">Name of the adapter.</param>
        public IList<string> GetDataNamesByAdapter(string adapterName)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DataSourceAdapterService)}.{nameof(GetDataNamesByAdapter)}({adapterName})"));
            }

            try
            {
                return GetDataNamesForAdapter(adapterName);
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetDataNamesByAdapter)}."));
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetDataNamesByAdapter)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Returns the list of all data names (instrument, devices, etc.) for all adapter with contract name is <paramref name="contractName"/>.
        /// </summary>
        /// <param name="contractName">Name of the contract.</param>
        public IList<string> GetDataNamesByAdapterContract(string contractName)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DataSourceAdapterService)}.{nameof(GetDataNamesByAdapterContract)}({contractName})"));
            }

            try
            {
                return GetDataNamesByContract(contractName);
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetDataNamesByAdapterContract)}."));
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetDataNamesByAdapterContract)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Returns the list of data value(s) of data <paramref name="dataName"/> in adapter <paramref name="adapterName"/>.
        /// </summary>
        /// <param name="adapterName">Name of the adapter.</param>
        /// <param name="dataName">Name of the data.</param>
        public IList<string> GetDataValuesByAdapterDataName(string adapterName, string dataName)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DataSourceAdapterService)}.{nameof(GetDataValuesByAdapterDataName)}({adapterName}, {dataName})"));
            }

            try
            {
                return GetDataValuesForAdapter(adapterName, dataName);
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetDataValuesByAdapterDataName)}."));
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetDataValuesByAdapterDataName)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Returns the list of data value(s) of data <paramref name="dataName"/> for all adapter with contract name is <paramref name="contractName"/>.
        /// </summary>
        /// <param name="contractName">Name of the contract name.</param>
        /// <param name="dataName">Name of the data.</param>
        public IList<string> GetDataValuesByContractDataName(string contractName, string dataName)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DataSourceAdapterService)}.{nameof(GetDataValuesByContractDataName)}({contractName}, {dataName})"));
            }

            try
            {
                return GetDataValuesByDataName(contractName, dataName);
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetDataValuesByContractDataName)}."));
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetDataValuesByContractDataName)}."), mCoreLog, Microsoft.Extensions.Logging.LogLevel.Critical, ex);
            }
        }

        #endregion

        #region IDisposable

        #region protected

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        /// <param name="disposing">
        /// True to release both managed and unmanaged resources; false to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // Serializes concurrent Dispose calls so the factory is unregistered and the adapter
            // manager disposed only once. base.Dispose runs outside the lock and on every call, so
            // the base class must tolerate repeated calls.
            lock (this.LockDispose)
            {
                if (!IsDisposed)
                {
                    // Managed members are only touched when called from Dispose(), never from a
                    // finalizer, where they may already be collected.
                    if (disposing)
                    {
                        // Managed cleanup runs only when disposing is true. From a finalizer path
                        // the factory stays registered in the singleton. The factory is removed
                        // before the adapter manager is disposed.
                        UnregisterAPIFactory();

                        mAdapterManager?.Dispose();
                        // Clearing the field makes the ?. above a no-op on any later pass through
                        // this block.
                        mAdapterManager = null;
                    }
                }
            }

            // Base class
            base.Dispose(disposing);
        }

        #endregion

        #endregion
    }
}
