using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.GatewayLogger;
using Mimera.GatewayCore.PDC;
using Mimera.GatewayCore.PDC.Configuration;
using Mimera.GatewayCore.PDC.Exceptions;

namespace Mimera.GatewayCore
{
    // <summary>
    // All functionality interface available from GatewayCore also in GatewayCoreAPI.
    // </summary>
    public interface IGatewayCore : IDisposable
    {

        #region Events

        /// <summary>
        // Notify the client about changes to the state of the Gateway. An event is
        // generated any time at least one property of the state has change.
        // </summary>
        event EventHandler<GatewayStateChangedEventArgs> GatewayStateChanged;

        #endregion


        #region Properties

        /// <summary>
        /// Gets the GatewayCore version.
        /// </summary>
        string Version { get; }

        /// <summary>
        /// Gets the Gateway State.
        /// </summary>
        GatewayState State { get; }

        /// <summary>
        /// Gets the value indicating whether GatewayCore is initialized.
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Gets the value indicating whether GatewayCore is in starting state.
        /// </summary>
        bool IsStarting { get; }

        /// <summary>
        /// Gets the value indicating whether GatewayCore is started.
        /// </summary>
        bool IsStarted { get; }

        /// <summary>
        /// Gets the value indicating whether GatewayCore is stopped.
        /// </summary>
        bool IsStopped { get; }

        #endregion


        #region Methods

        /// <summary>
        /// Initialize the Gateway core.
        /// </summary>
        /// <param name="callback">Reference to the callback implementation.</param>
        /// <returns>The status of the Initialize() request for the Gateway.</returns>
        GatewayCoreReply Initialize(IGatewayCoreCallback callback);

        /// <summary>
        /// Start tha Gateway core.
        /// </summary>
        /// <returns>The status of the Start() request for the Gateway.</returns>
        GatewayCoreReply Start();

        /// <summary>
        /// Stop the Gateway core while also flushing the outputs and closing the pending connections
        /// between Gateway and devices and between Gateway and Mimera software (BioProcess,
        /// Data Collector, UNICORN Proxy).
        /// </summary>
        void Stop();

        /// <summary>
        /// Stop the Gateway core without flushing the outputs and closing pending connections
        /// between Gateway and devices and between Gateway and Mimera software (BioProcess,
        /// Data Collector, UNICORN Proxy).
        /// </summary>
        void Shutdown();

        #endregion
    }

    // <summary>
    // Return codes for Initialize and Start requests for the Gateway. RequestGranted is returned
    // when an Initialize or Start request is accepted. RequestRejected is returned otherwise.
    // </summary>
    public enum GatewayCoreReply
    {
        /// <summary>
        /// Request accepted.
        /// </summary>
        RequestGranted,

        /// <summary>
        /// Initialize request rejected.
        /// </summary>
        InitializeRequestRejected,

        /// <summary>
        /// Initialize request failed.
        /// </summary>
        InitializeRequestFailed,

        /// <summary>
        /// Start request rejected.
        /// </summary>
        StartRequestRejected,

        /// <summary>
        /// Start request failed.
        /// </summary>
        StartRequestFailed

    }

    // <summary>
    // Callback interface intended to be implemented by the entity\module which owns and uses the
    // Gateway core, normally the Gateway Core Manager (GCM).
    // </summary>
    public interface IGatewayCoreCallback
    {

        #region Properties

        /// <summary>
        /// Contains information about the product name and the product version. The GatewayCore
        /// class is not intended to be versioned independently to each other (for now).
        /// </summary>
        string ProductInformation { get; }

        /// <summary>
        /// Settings used by the ConfigurationManagerService to initialize the current deployment.
        /// </summary>
        IDictionary<DeploymentSetting, string> ConfigurationSettings { get; }

        /// <summary>
        /// Indicates whether the service is running for the Console mode.
        /// </summary>
        bool IsRunningService { get; }

        #endregion


        #region Methods

        /// <summary>
        /// Method allows GatewayCore to requests a callback from the client (GCM) to stop the Window service.
        /// </summary>
        void StopRunningService();

        #endregion
    }

    // <summary>
    // The GatewayCore class main purpose is to hide complexity from any client by exposing this
    // public interface. The client might be any application who want to embedded the GatewayCore
    // class into his software and be able to initialize, start and stop the data acquisition
    // process.
    // </summary>
    public class GatewayCore : IGatewayCore
    {


        #region Fields

        /// <summary>
        /// This static logger is shared by every instance and created when the type is first used.
        /// </summary>
        private static readonly ILogger mCoreLog = Logger.CreateCoreLogger(typeof(GatewayCore));
        private readonly string mUniqueGatewayCoreName;
        private Thread mGatewayWorkerThread;
        private readonly Semaphore mGatewayStopSemaphore;
        private IConfigurationHandler mConfigurationHandler;
        private IGatewayCoreCallback mCallback;
        private bool mDisposed;

        #endregion


        #region Construction

        /// <summary>
        /// GatewayCore facade for creating only one instance of the class having its own runner
        /// thread.
        /// </summary>
        /// <param name="uniqueGatewayCoreName">Unique name of gateway in whole system of gateways.</param>
        /// <exception cref="ArgumentNullException"><paramref name="uniqueGatewayCoreName"/> is null or empty.</exception>
        public GatewayCore(string uniqueGatewayCoreName)
        {
            if(string.IsNullOrEmpty(uniqueGatewayCoreName))
            {
                // The name must be non-empty because it also names the system-wide semaphore.
                throw new ArgumentNullException(nameof(uniqueGatewayCoreName));
            }

            mUniqueGatewayCoreName = uniqueGatewayCoreName;
            // This is a named semaphore, so instances in other processes that use the same gateway
            // name share it. The initial count is 0 so that Runnable blocks until a release. The
            // maximum is 1, so a second Release with no wait between them throws
            // SemaphoreFullException.
            mGatewayStopSemaphore = new Semaphore(0, 1, mUniqueGatewayCoreName);
        }

        #endregion


        #region Initialization

        // <summary>
        // Initialization of the Gateway core.
        // </summary>
        private void Initializer()
        {
            // This runs on a thread-pool task, so no exception reaches the caller. A failure is
            // turned into InitializedWithError instead.
            try
            {
                IsInitializing = true;

                mCoreLog.LogInformation($"Gateway Core { ConfigurationManagerService.CoreVersion } initializing.");

                ConfigurationManagerService.ProductInformation = mCallback.ProductInformation;
                ConfigurationManagerService.ConfigurationSettings = mCallback.ConfigurationSettings;

                ConfigurationManagerService.GetEventLogSettings();

                // Ensures the Gateway PD creates the event sources for each Micro Gateway; so that
                // dated custom event logs are present for error reporting, when the Gateway PD is
                // not started.
                ConfigurationManagerService.CreateEventSources();

                mConfigurationHandler = new ConfigurationHandler(Assembly.GetExecutingAssembly().Location);

                mCoreLog.LogInformation($"### Gateway Core App.config ###{Environment.NewLine}{ mConfigurationHandler.EntireAppConfiguration }");

                mServiceHandler.Initialize(mUniqueGatewayCoreName);
                // InitializeConfiguration requires the Initializing state, so that state is set
                // between creating the services and configuring them.
                mServiceHandler.State = GatewayState.Initializing;
                mServiceHandler.InitializeConfiguration();

                ConfigurationManagerService.WriteToEventLog($"Gateway Core { ConfigurationManagerService.CoreVersion } is initialized.", EventLogEntryType.Information);

                // The flags are set before the state change, so a handler of the Initialized
                // change already sees IsInitialized true and can call Start.
                IsInitialized = true;
                IsInitializing = false;
                mServiceHandler.State = GatewayState.Initialized;
            }
            catch(Exception e)
            {
                mCoreLog.LogError("Gateway Core failed to initialize.");

                mServiceHandler.TerminationInfo.Add($"Fatal error occurred at during initialize of Gateway Core: { e.Message }");
                InitializedWithError = true;
                // A failed initialization still counts as initialized. This lets Start run, and
                // Runnable then throws on InitializedWithError, so the error ends in the stop path
                // with this termination info.
                IsInitialized = true;
                IsInitializing = false;
                mServiceHandler.State = GatewayState.Initialized;
            }
        }

        #endregion


        #region Properties

        /// <summary>
        /// Gets the GatewayCore version.
        /// </summary>
        public string Version
        {
            get
            {
                return ConfigurationManagerService.CoreVersion;
            }
        }

        // <summary>
        // Lock to serialize access to method changing state of the GatewayCore.
        // </summary>
        private object GatewayAccessLock { get; } = new object();

        /// <summary>
        /// Set by Stop and Shutdown. It keeps Runnable from asking the host to stop a service that
        /// the host is already stopping.
        /// </summary>
        private bool ExternalTermination { get; set; } = false;
        private bool InitializedWithError { get; set; } = false;
        private bool IsInitializing { get; set; } = false;

        /// <summary>
        /// Gets the value indicating whether GatewayCore is initialized.
        /// </summary>
        public bool IsInitialized { get; private set; } = false;

        /// <summary>
        /// Gets the value indicating whether GatewayCore is in starting state.
        /// </summary>
        public bool IsStarting { get; private set; } = false;

        /// <summary>
        /// Gets the value indicating whether GatewayCore is started.
        /// </summary>
        public bool IsStarted { get; private set; } = false;

        /// <summary>
        /// Gets the value indicating whether GatewayCore is stopped.
        /// </summary>
        public bool IsStopped { get; private set; } = false;


        /// <summary>
        /// Created at field initialization, before Initialize, so State reads Undefined until
        /// Initializer runs.
        /// </summary>
        private readonly ServicesHandler mServiceHandler = new ServicesHandler(new List<string>());

        #endregion


        #region Exposed internal properties

        public GatewayState State
        {
            get
            {
                return mServiceHandler.State;
            }
        }

        #endregion


        #region Exposed internal events

        /// <summary>
        /// Notify the Api service about changes to the state of the Gateway. An event is
        /// generated any time at least one property of the state has change.
        /// </summary>
        public event EventHandler<GatewayStateChangedEventArgs> GatewayStateChanged
        {
            // Subscriptions are kept by the services handler. This class holds no handler list of
            // its own.
            add
            {
                mServiceHandler.GatewayStateChanged += value;
            }

            remove
            {
                mServiceHandler.GatewayStateChanged -= value;
            }
        }

        #endregion


        #region Startup

        // <summary>
        // Implementation of the worker thread entry function.
        // </summary>
        private void Runnable()
        {
            try
            {
                // Process initialization errors
                if(InitializedWithError)
                {
                    // An initialization error is raised here so that it takes the same termination
                    // path as a failed start.
                    throw new GatewayFatalErrorException($"{nameof( ServicesHandler )}: An error occurred during initialize. Abort from method {nameof( Runnable )}()", mCoreLog, LogLevel.Critical);
                }

                // StartPdc requires the Initialized state, which Initializer sets on both success
                // and failure.
                mServiceHandler.StartPdc();

                // IsStarted is set before IsStarting is cleared, so a Start checking both under
                // the lock never sees both false while the gateway runs.
                IsStarted = true;
                IsStarting = false;
                ConfigurationManagerService.WriteToEventLog($"Gateway Core { ConfigurationManagerService.CoreVersion } successfully started.", EventLogEntryType.Information);
            }
            catch(GatewayFatalErrorException e)
            {
                mCoreLog?.LogCritical(e, $"Thread: { Thread.CurrentThread.Name }, { nameof( Runnable ) } - An unrecoverable error occurred during startup of Gateway Core.");
                mServiceHandler.TerminationInfo.Add($"Fatal error occurred at during startup of Gateway Core: { e.Message }.");
                // On failure IsStarting stays true and IsStarted false, so further Start calls are
                // rejected. UnexpectedError equals Terminating.
                mServiceHandler.State = GatewayState.UnexpectedError;
            }
            catch(Exception e)
            {
                mCoreLog?.LogCritical(e, $"Thread: { Thread.CurrentThread.Name }, { nameof( Runnable ) } - An exception was raised during startup of Gateway Core.");
                mServiceHandler.TerminationInfo.Add($"Fatal error occurred at during startup of Gateway Core: { e.Message }.");
                mServiceHandler.State = GatewayState.UnexpectedError;
            }

            // <summary>
            // Runnable is blocked here till an external signal is received, either from
            // Stop() or Shutdown() or the Control key is pressed.
            // </summary>
            mGatewayStopSemaphore.WaitOne(-1);

            // Reached only after the semaphore is released. In service mode, an internal stop has
            // the host stop the service, while an external stop came from the host already.
            if(mCallback.IsRunningService)
            {
                if(!ExternalTermination)
                {
                    mCoreLog?.LogInformation($"Thread: { Thread.CurrentThread.Name }, { nameof( Runnable ) } is terminated due to an internal stop.");

                    // An internal stop will shutdown the Gateway process using a direct call.
                    mCallback?.StopRunningService();
                }
                else
                {
                    mCoreLog?.LogInformation($"Thread: { Thread.CurrentThread.Name }, { nameof( Runnable ) } is terminated due to an external stop.");
                }
            }
            else
            {
                Console.WriteLine($"\nThread: { Thread.CurrentThread.Name } terminated.\n\nPress 'Enter' to stop the application.");
            }

            mCoreLog.LogDebug($"{ Thread.CurrentThread.Name } thread: { nameof( Runnable ) } terminated.");

            // IsStopped is set only after the semaphore wait. If the start failed, IsStarting
            // remains true.
            IsStarted = false;
            IsStopped = true;
        }

        /// <summary>
        /// Initialize the Gateway core. This method will return when the initialization process has
        /// been trigged and not when it has been completed.
        /// </summary>
        /// <param name="callback">Reference to the callback implementation.</param>
        /// <returns>The status of the Initialize() request for the Gateway.</returns>
        public GatewayCoreReply Initialize(IGatewayCoreCallback callback)
        {
            // Returns once Initializer has been queued, not when it has finished. Callers watch
            // IsInitialized or the state changes.
            if(IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof( GatewayCore )}.{nameof( Initialize )}({ callback })"));
            }

            // A failed initialization also sets IsInitialized, so Initialize cannot be repeated on
            // the same instance.
            if(IsInitializing || IsInitialized)
            {
                ConfigurationManagerService.WriteToEventLog($"A request to initialize Gateway Core rejected. Cause: Gateway Core { ConfigurationManagerService.CoreVersion } already initialized.", EventLogEntryType.Warning);

                return GatewayCoreReply.InitializeRequestRejected;
            }

            // A null callback changes no flag, so a later call with a callback can still be
            // granted.
            if(callback == null )
            {
                mCoreLog.LogCritical(FormattableString.Invariant($"{nameof( GatewayCore )}.{nameof( Initialize )}(callback) Callback reference not supplied."));

                return GatewayCoreReply.InitializeRequestFailed;
            }

            try
            {
                lock(GatewayAccessLock)
                {
                    // Save the execution context
                    mCallback = callback;
                    // IsInitializing is set before the task is queued, so a second Initialize is
                    // rejected at once.
                    IsInitializing = true;

                    // The task is discarded because Initializer catches its own exceptions.
                    _ = Task.Run(() => Initializer());
                }

                return GatewayCoreReply.RequestGranted;
            }
            catch(Exception e)
            {
                throw new GatewayFatalErrorException($"{nameof( GatewayCore )}: Fatal error in method {nameof( Initialize )}({ callback }).", mCoreLog, LogLevel.Critical, e);
            }
        }

        /// <summary>
        /// Start tha Gateway core.
        /// </summary>
        /// <returns>The status of the Start() request for the Gateway.</returns>
        public GatewayCoreReply Start()
        {
            if(IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof( GatewayCore )}.{nameof( Start )}()"));
            }

            // Start is rejected until Initializer has finished, whether it succeeded or failed.
            if(!IsInitialized)
            {
                ConfigurationManagerService.WriteToEventLog($"A request to start Gateway Core rejected. Cause: Gateway Core { ConfigurationManagerService.CoreVersion } not initialized.", EventLogEntryType.Warning);

                return GatewayCoreReply.StartRequestRejected;
            }

            lock(GatewayAccessLock)
            {
                if(IsStarting || IsStarted)
                {
                    ConfigurationManagerService.WriteToEventLog($"A request to start Gateway Core rejected. Cause: Gateway Core { ConfigurationManagerService.CoreVersion } already started.", EventLogEntryType.Warning);

                    return GatewayCoreReply.StartRequestRejected;
                }

                // IsStarting is set under the lock before the thread exists, so a concurrent Start
                // is rejected.
                IsStarting = true;

                // <summary>
                // Create the Gateway runner thread.
                // </summary>
                try
                {
                    ConfigurationManagerService.WriteToEventLog($"Gateway Core { ConfigurationManagerService.CoreVersion } is starting.", EventLogEntryType.Information);

                    // As a background thread, the runner does not keep the process alive after the
                    // host exits.
                    mGatewayWorkerThread = new Thread(Runnable)
                    {
                        Name = "Gateway Core Runnable",
                        IsBackground = true
                    };

                    mGatewayWorkerThread.Start();
                }
                catch(Exception e)
                {
                    // If the thread cannot be created or started, IsStarting stays true and every
                    // later Start is rejected.
                    throw new GatewayFatalErrorException($"{nameof( GatewayCore )}: Fatal error in method {nameof( Start )}().", mCoreLog, LogLevel.Critical, e);
                }
            }

            return GatewayCoreReply.RequestGranted;
        }

        #endregion


        #region Shutdown

        /// <summary>
        /// Stop the Gateway core while also flushing the outputs and closing the pending connections
        /// between Gateway and devices and between Gateway and Mimera software (BioProcess,
        /// Data Collector, UNICORN Proxy).
        /// </summary>
        public void Stop()
        {
            if(IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof( GatewayCore )}.{nameof( Stop )}()"));
            }

            // The worker thread check makes a Stop from the runner thread do nothing, since it
            // would otherwise Join itself.
            try
            {
                // Stopping the PDC is only possible after it was started first.
                if((mGatewayWorkerThread != null) && (Thread.CurrentThread.ManagedThreadId != mGatewayWorkerThread.ManagedThreadId))
                {
                    mCoreLog.LogDebug($"{ nameof( Stop ) } - Gateway Core requested to stop.");

                    ExternalTermination = true;

                    // Unknown equals Undefined. With no state set, there is no transition to start
                    // and no wait before the release.
                    if(mServiceHandler.State != GatewayState.Unknown)
                    {
                        mServiceHandler.TerminationInfo.Add($"Gateway Core { ConfigurationManagerService.CoreVersion } stopping.");
                        // The reason is set before the state, so it is in place when the state
                        // changes. Stop selects index 1, StopOccurred.
                        mServiceHandler.SelectedReason = GatewayReasonSelection.Stop;
                        mServiceHandler.State = GatewayState.UnexpectedError;

                        // Wait for the process to terminate before of releasing the semaphore.
                        mGatewayStopSemaphore.WaitOne(MaxStopWaitTime);
                    }

                    // Unlock Run() from the WaitOne call so that the worker run can exit normally.
                    _ = mGatewayStopSemaphore.Release();

                    // The join waits 2 × 5000 = 10000 ms. With the semaphore wait before it, Stop
                    // can take about 15 s before the abort.
                    if(!mGatewayWorkerThread.Join(MaxStopWaitTime * 2))
                    {
                        mCoreLog.LogWarning($"{ nameof( Stop ) } - the stop procedure timed out; the runner thread will be aborted.");

                        mGatewayWorkerThread.Abort();
                    }

                    mCoreLog.LogInformation($"{ nameof( Stop ) } - Gateway Core stopped successfully.");
                }
            }
            catch(Exception e)
            {
                mCoreLog.LogError(e, $"{ nameof( Stop ) } - Gateway Core failed to stop.");

                throw;
            }
        }

        /// <summary>
        /// In milliseconds: 5000 for the semaphore wait, and twice that for the join.
        /// </summary>
        private const int MaxStopWaitTime = 5000;

        /// <summary>
        /// Stop the Gateway core without flushing the outputs and closing pending connections
        /// between Gateway and devices and between Gateway and Mimera software (BioProcess,
        /// Data Collector, UNICORN Proxy).
        /// </summary>
        public void Shutdown()
        {
            if(IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof( GatewayCore )}.{nameof( Shutdown )}()"));
            }

            try
            {
                // Shutting down the PDC is only possible after it was started first.
                if((mGatewayWorkerThread != null) && (Thread.CurrentThread.ManagedThreadId != mGatewayWorkerThread.ManagedThreadId))
                {
                    mCoreLog.LogDebug($"{ nameof( Shutdown ) } - Gateway Core requested to shutdown.");

                    ExternalTermination = true;

                    // As in Stop, an unset state skips the termination step and goes straight to
                    // the release.
                    if(mServiceHandler.State != GatewayState.Unknown)
                    {
                        mServiceHandler.TerminationInfo.Add($"Gateway Core { ConfigurationManagerService.CoreVersion } shutdown.");
                        // Shutdown selects index 2, ShutdownOccurred. It is set before the state
                        // for the same reason as in Stop.
                        mServiceHandler.SelectedReason = GatewayReasonSelection.Shutdown;
                        mServiceHandler.State = GatewayState.UnexpectedError;

                        // Wait for the process to terminate before of releasing the semaphore.
                        _ = mGatewayStopSemaphore.WaitOne(MaxStopWaitTime);
                    }

                    // Unlock Run() from the WaitOne call so that the worker run can exit normally.
                    _ = mGatewayStopSemaphore.Release();

                    // The join is bounded by 10000 ms, as in Stop.
                    if(!mGatewayWorkerThread.Join(MaxStopWaitTime * 2))
                    {
                        mCoreLog.LogWarning($"{ nameof( Shutdown ) } - the shutdown procedure timed out; the runner thread will be aborted.");
                        mGatewayWorkerThread.Abort();
                    }

                    mCoreLog.LogInformation($"{ nameof( Shutdown ) } - Gateway Core shutdown successfully.");
                }
            }
            catch(Exception e)
            {
                mCoreLog.LogError(e, $"{ nameof( Shutdown ) } - Gateway Core failed to shutdown.");

                throw;
            }
        }

        #endregion


        #region IDisposable Implementation

        /// <summary>
        /// Monitor locks are reentrant, so Dispose can read IsDisposed while it already holds
        /// DisposeLock.
        /// </summary>
        private bool IsDisposed
        {
            get
            {
                lock(DisposeLock)
                {
                    return mDisposed;
                }
            }
        }

        // <summary>
        // Implement IDisposable.
        // </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so the handler and semaphore are left untouched on that
        /// path.
        /// </summary>
        ~GatewayCore()
        {
            Dispose(false);
        }

        // <summary>
        // Lock to serialize access Dispose() virtual method.
        // </summary>
        private object DisposeLock { get; } = new object();

        protected virtual void Dispose(bool disposing)
        {
            // The trace is written on every call, including repeated calls and the finalizer.
            mCoreLog.LogTrace("Disposing Gateway Core");

            lock(DisposeLock)
            {
                // A second Dispose returns here without disposing anything again.
                if(IsDisposed)
                {
                    return;
                }

                if(disposing)
                {
                    mCoreLog.LogTrace("Disposing Gateway Core, disposing is true");

                    mServiceHandler.Dispose();
                    mGatewayStopSemaphore.Dispose();
                }

                // The flag is also set on the finalizer path, so the public methods then throw
                // ObjectDisposedException.
                mDisposed = true;
            }
        }

        #endregion
    }
}
