namespace Mimera.GatewayCore.PDC.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Mimera.GatewayCore.Api.Adapter;
    using Mimera.GatewayCore.Api.Configuration;
    using Mimera.GatewayCore.GatewayCoreAbstractApi;
    using Mimera.GatewayCore.PDC.Exceptions;
    using Microsoft.Extensions.Logging;

    /// <summary>
    ///     The client adapter manager component.
    ///     It is responsible for managing the Gateway client adapters.
    /// </summary>
    public class ClientAdapterService : AdapterService, IClientAdapterService
    {
        // Create a log and set the relevant parameters
        private static readonly ILogger mRunLog = GatewayLogger.Logger.CreateRunLogger(typeof(ClientAdapterService));

        /// <summary>
        /// The core log goes to the base class and to the adapter manager, while the run log goes
        /// only to the adapter manager.
        /// </summary>
        private static readonly ILogger mCoreLog = GatewayLogger.Logger.CreateCoreLogger(typeof(ClientAdapterService));

        /// <summary>
        ///     Reference to the services handler
        /// </summary>
        private IServicesHandler mServicesHandler;

        // Adapter Manager instance
        private AdapterManager<IClientAdapter> mAdapterManager;

        // api factory name
        private const string ApiFactoryName = "GatewayClientAPIFactory";

        /// <summary>
        ///     Initializes a new instance of the <see cref="ClientAdapterService" /> class.
        /// </summary>
        public ClientAdapterService()
            : base(ClientAdapterService.mCoreLog)
        {
        }

        /// <summary>
        ///     Initialize(IServicesHandler)
        ///     Initialize the list of client adapters
        /// </summary>
        /// <param name="serviceHandler">Reference to the services handler</param>
        public void Initialize(IServicesHandler serviceHandler)
        {
            // Ensure the object has not been disposed
            if (this.IsDisposed)
            {
                // The disposal check sits outside the try, so callers get a plain
                // ObjectDisposedException rather than a wrapped GatewayServiceException. The same
                // pattern is used in every public method below.
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ClientAdapterService)}.{nameof(this.Initialize)}({serviceHandler})"));
            }

            // The handler must be stored before the factory is created, because ClientAPIFactory
            // captures mServicesHandler in its constructor. Reversing the order would hand the
            // factory the previous value, which is null on the first call.
            try
            {
                // Save services handler reference
                this.mServicesHandler = serviceHandler;

                // Create and register the client API factory
                var apiFactory = this.CreateAndRegisterfactory();

                // Create the adapter manager
                this.mAdapterManager = new AdapterManager<IClientAdapter>(ClientAdapterService.mCoreLog, ClientAdapterService.mRunLog, serviceHandler);
                if (this.mAdapterManager == null)
                {
                    throw new GatewayServiceException(FormattableString.Invariant($"Failed to create {nameof(AdapterManager<IClientAdapter>)} in method {nameof(this.Initialize)}."), ClientAdapterService.mCoreLog, LogLevel.Critical);
                }

                // Load client adapters
                this.mAdapterManager.LoadAdapters(GatewayItem.GatewayClient, apiFactory);
            }
            catch (Exception e)
            {
                // The failure reason is recorded for termination before rethrowing. The "?." skips
                // recording when a null handler was passed in.
                this.mServicesHandler?.TerminationInfo.Add(FormattableString.Invariant($"Fatal error occurred loading {GatewayItem.GatewayClient} in {nameof(ClientAdapterService)}: {e.Message}"));

                // Failures from factory registration are already wrapped there, so they arrive
                // here as a GatewayServiceException nested inside another.
                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(this.Initialize)}."), ClientAdapterService.mCoreLog, LogLevel.Critical, e);
            }
        }

        /// <summary>
        ///     Creates and registers API factory
        /// </summary>
        private IGatewayCoreApiFactory CreateAndRegisterfactory()
        {
            // The factory is registered under a fixed name on a process-wide singleton. The
            // instance returned is the one read back from that registry, not the one just created.
            try
            {
                // Get the factory
                var apiFactory = GatewayCoreAbstractApiFactory.UniqueInstance;

                // Register the client API factory
                apiFactory.RegisterApiFactory(ApiFactoryName, new ClientAPIFactory(this.mServicesHandler));
                ClientAdapterService.mCoreLog.LogDebug(FormattableString.Invariant($"Factory '{ApiFactoryName}' created and registered."));

                // Return the API factory
                return apiFactory.GetApiFactory(ApiFactoryName);
            }
            catch (Exception e)
            {
                ClientAdapterService.mCoreLog?.LogCritical(e, $"{nameof(Exception)} occurred in method {nameof(this.CreateAndRegisterfactory)}.");

                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(this.CreateAndRegisterfactory)}."), ClientAdapterService.mCoreLog, LogLevel.Critical, e);
            }
        }

        /// <summary>
        ///     Unregisters API factory
        /// </summary>
        private static void UnregisterAPIFactory()
        {
            // Errors are logged and swallowed so that Dispose still goes on to dispose the adapter
            // manager.
            try
            {
                // Get the factory
                var coreApiFactory = GatewayCoreAbstractApiFactory.UniqueInstance;
                // Returning early when nothing is registered lets Dispose run after an Initialize
                // that failed or never ran.
                if (coreApiFactory.GetApiFactory(ApiFactoryName) is null)
                {
                    return;
                }

                // unregister the factory
                coreApiFactory.UnregisterApiFactory(ApiFactoryName);
                ClientAdapterService.mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(UnregisterAPIFactory)}(): Factory \"{ApiFactoryName}\" unregistered."));
            }
            catch (GatewayCoreApiNotInitializedException ee)
            {
                ClientAdapterService.mCoreLog?.LogError(ee, $"{nameof(GatewayCoreApiNotInitializedException)} occurred in method {nameof(UnregisterAPIFactory)}.");
            }
            catch (Exception e)
            {
                ClientAdapterService.mCoreLog?.LogError(e, $"{nameof(Exception)} occurred in method {nameof(UnregisterAPIFactory)}.");
            }
        }

        /// <summary>
        ///     Gets the directory where the gateway data files are being stored
        /// </summary>
        public string DataDirectoryPath
        {
            // This value comes from the static configuration service, not from the services
            // handler, so it is available before Initialize.
            get { return Configuration.ConfigurationManagerService.DataDirectoryPath; }
        }

        /// <summary>
        ///     Request that the gateway stop
        /// </summary>
        /// <param name="message">Reason the gateway is asked to stop</param>
        /// <returns>True if the request is honored, False otherwise.</returns>
        public bool StopRequest(string message)
        {
            // The services handler is set only by Initialize, which must have run first. The
            // requester is identified by the class name.
            return this.mServicesHandler.StopRequest(FormattableString.Invariant($"{nameof(ClientAdapterService)}"), message);
        }

        /// <summary>
        ///     Get information of an XML string that contains the current state of the gateway.
        /// </summary>
        /// <param name="adapterList">Specified adapter list</param>
        /// <returns>Specified adapter list information in XML format; otherwise, an empty string.</returns>
        public string GetAdapterInformation(IList<IDeploymentItem> adapterList)
        {
            // Ensure the object has not been disposed
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ClientAdapterService)}.{nameof(this.GetAdapterInformation)}({adapterList})"));
            }

            try
            {
                // A null or empty list yields the self-closing element "<ClientAdapter/>".
                if (adapterList == null || !adapterList.Any())
                {
                    return "<ClientAdapter/>";
                }

                var info = new StringBuilder("<ClientAdapter>");
                foreach (var item in adapterList)
                {
                    // Items whose GUID matches no adapter are skipped. For example, two items with
                    // one unknown give "<ClientAdapter>" plus one adapter's text plus
                    // "</ClientAdapter>". GetAdapter wraps its own errors, so a failure here is
                    // wrapped twice.
                    var adapter = this.GetAdapter(item.GUID);
                    if (adapter != null)
                    {
                        // The adapter's text is appended without escaping, so the result is
                        // well-formed only if each adapter returns a well-formed XML fragment.
                        var adapterInfo = adapter.GetInformation;
                        info.Append(adapterInfo);
                    }
                }

                info.Append("</ClientAdapter>");
                return info.ToString();
            }
            catch (Exception e)
            {
                ClientAdapterService.mCoreLog?.LogCritical(e, $"{nameof(Exception)} occurred in method {nameof(this.GetAdapterInformation)}.");

                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(this.GetAdapterInformation)}."), ClientAdapterService.mCoreLog, LogLevel.Critical, e);
            }
        }

        #region Client adapter data

        /// <summary>
        ///     Registers client adapter (supplier or depositor)
        /// </summary>
        /// <param name="adapter">Reference to the adapter</param>
        public void RegisterAdapter(IClientAdapter adapter)
        {
            // Ensure the object has not been disposed
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ClientAdapterService)}.{nameof(this.RegisterAdapter)}({adapter})"));
            }

            try
            {
                this.AddAdapter(adapter);
            }
            catch (Exception e)
            {
                ClientAdapterService.mCoreLog?.LogCritical(e, $"{nameof(Exception)} occurred in method {nameof(this.RegisterAdapter)}.");

                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(this.RegisterAdapter)}."), ClientAdapterService.mCoreLog, LogLevel.Critical, e);
            }
        }

        /// <summary>
        ///     Registers client adapter contract data.
        /// </summary>
        /// <param name="adapter">Client adapter instance</param>
        /// <param name="dataName">Data name</param>
        /// <param name="dataValue">Data value</param>
        public void RegisterAdapterData(IClientAdapter adapter, string dataName, string dataValue)
        {
            // Ensure the object has not been disposed
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ClientAdapterService)}.{nameof(this.RegisterAdapterData)}({adapter}, {dataName}, {dataValue})"));
            }

            try
            {
                this.AddAdapterData(adapter, dataName, dataValue);
            }
            catch (Exception e)
            {
                ClientAdapterService.mCoreLog?.LogCritical(e, $"{nameof(Exception)} occurred in method {nameof(this.RegisterAdapterData)}.");

                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(this.RegisterAdapterData)}."), ClientAdapterService.mCoreLog, LogLevel.Critical, e);
            }
        }

        #endregion

        #region Client adapter manager

        /// <summary>
        ///     Get a client adapter that is identified by an adapter key.
        /// </summary>
        /// <param name="adapterName">The global unique id of the deployment item</param>
        /// <returns>Reference to the client adapter instance found; otherwise, 'null'.</returns>
        public IClientAdapter GetAdapter(string adapterName)
        {
            // Ensure the object has not been disposed
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ClientAdapterService)}.{nameof(this.GetAdapter)}({adapterName})"));
            }

            try
            {
                // Initialize must have run, or the adapter manager is null. The explicit cast
                // throws (and is wrapped) if the stored adapter is not an IClientAdapter; a null
                // result passes through.
                return (IClientAdapter)this.mAdapterManager.GetAdapter(adapterName);
            }
            catch (Exception e)
            {
                ClientAdapterService.mCoreLog?.LogCritical(e, $"{nameof(Exception)} occurred in method {nameof(this.GetAdapter)}.");

                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(this.GetAdapter)}."), ClientAdapterService.mCoreLog, LogLevel.Critical, e);
            }
        }

        /// <summary>
        ///     Gets a list of client adapters with the specified 'contract' name.
        /// </summary>
        /// <param name="contractName">Contract name</param>
        /// <returns>
        ///     If successful, list of client adapters; otherwise, an empty list.
        /// </returns>
        public IList<IClientAdapter> GetAdapters(string contractName)
        {
            // Ensure the object has not been disposed
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ClientAdapterService)}.{nameof(this.GetAdapters)}({contractName})"));
            }

            try
            {
                // Unlike GetAdapter, "as" turns a non-client adapter into a null entry instead of
                // throwing. ToList returns a snapshot, so later registrations do not change it.
                return this.mAdapterManager.GetAdapters(contractName).Select(adapter => adapter as IClientAdapter).ToList();
            }
            catch (Exception e)
            {
                ClientAdapterService.mCoreLog?.LogCritical(e, $"{nameof(Exception)} occurred in method {nameof(this.GetAdapters)}.");

                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(this.GetAdapters)}."), ClientAdapterService.mCoreLog, LogLevel.Critical, e);
            }
        }

        /// <summary>
        ///     Gets a list of client adapters that have the specified capabilities.
        /// </summary>
        /// <param name="capabilities">List of capability strings</param>
        /// <returns>
        ///     If successful, list of client adapters; otherwise, an empty list.
        /// </returns>
        public IList<IClientAdapter> GetAdapters(IList<string> capabilities)
        {
            // Ensure the object has not been disposed
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ClientAdapterService)}.{nameof(this.GetAdapters)}({capabilities})"));
            }

            try
            {
                return this.mAdapterManager.GetAdapters(capabilities).Select(adapter => adapter as IClientAdapter).ToList();
            }
            catch (Exception e)
            {
                ClientAdapterService.mCoreLog?.LogCritical(e, $"{nameof(Exception)} occurred in method {nameof(this.GetAdapters)}.");

                throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(this.GetAdapters)}."), ClientAdapterService.mCoreLog, LogLevel.Critical, e);
            }
        }

        #endregion

        #region Dispose

        /// <summary>Performs application-defined tasks associated with
        ///     freeing, releasing, or resetting unmanaged resources.</summary>
        /// <param name="disposing">If called from Dispose, true else from finalizer</param>
        protected override void Dispose(bool disposing)
        {
            // The lock plus the flag check make concurrent or repeated Dispose calls run the
            // cleanup once. Returning here also skips base.Dispose.
            lock (this.LockDispose)
            {
                if (this.IsDisposed)
                {
                    return;
                }

                // On the finalizer path the factory registration and the adapter manager are left
                // alone, since managed objects may already have been finalized.
                if (disposing)
                {
                    // Clear resource
                    ClientAdapterService.UnregisterAPIFactory();
                    // The factory is unregistered before the adapter manager is disposed. Clearing
                    // the field makes the "?." safe on a later call.
                    this.mAdapterManager?.Dispose();
                    this.mAdapterManager = null;
                }
            }

            // This runs outside the lock, after the cleanup above has completed.
            base.Dispose(disposing);
        }

        #endregion Dispose
    }
}
