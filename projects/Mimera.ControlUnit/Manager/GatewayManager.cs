/*
 * Owns one GatewayCore created in the constructor and drives its lifetime. StartGatewayCoreSession
 * stores the host callback, subscribes to the core's state changes and initializes the core with
 * this object as its callback. When the core reports Initialized, the handler starts it, and later
 * states are only logged and tracked. Stop and shutdown requests are forwarded to the core, and
 * the core's StopRunningService request is passed back to the host. After Dispose, the three
 * session methods throw ObjectDisposedException.
 */
using Mimera.ExecutableHelper.Exceptions;
using Mimera.GatewayCore;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Gateway;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using static Mimera.ExecutableHelper.Support.Utilities;
using static System.FormattableString;

namespace Mimera.ExecutableHelper.Manager
{
    /// <summary>
    /// Class for managing the GatewayCore instance along with all of its event handlers and lifetime.
    /// </summary>
    public sealed class GatewayManager : IGatewayCoreCallback, IGatewayManager, IDisposable
    {
        #region private properties

        /// <summary>
        /// Taken from the callback in StartGatewayCoreSession; until then it is null and the log
        /// messages show empty quotes.
        /// </summary>
        private string mServiceName;
        /// <summary>
        /// Null until StartGatewayCoreSession runs, so StopRunningService called earlier fails
        /// inside its try and is logged and rethrown.
        /// </summary>
        private IGatewayManagerCallback mCallback;
        /// <summary>
        /// Created once in the constructor and disposed only by an explicit Dispose.
        /// </summary>
        private readonly IGatewayCore mGatewayCore;
        /// <summary>
        /// Written only in Dispose and read through IsDisposed, both under DisposeLock.
        /// </summary>
        private bool mDisposed;

        /// <summary>
        /// Set only by the state handler on Initialized and never reset, so a second
        /// StartGatewayCoreSession after a successful initialization fails the guard in
        /// CreateAndInitializeGatewayCore.
        /// </summary>
        private bool IsInitialized { get; set; }

        /// <summary>
        /// Set from the core's Started notification rather than after Start returns, so it reflects
        /// the state the core reports.
        /// </summary>
        private bool IsStarted { get; set; }

        /// <summary>
        /// Guards every read and write of mDisposed.
        /// </summary>
        private object DisposeLock { get; } = new object();

        #endregion private properties

        #region private methods

        /// <summary>
        /// Turns each reported state into one information log line, and for Initialized also
        /// triggers the start; any exception is logged as critical and not rethrown to the core.
        /// </summary>
        private void OnGatewayCoreStateChanged(object sender, GatewayStateChangedEventArgs eventArgs)
        {
            try
            {
                // States without a case leave this empty and the check below skips logging.
                string logMessage = string.Empty;

                switch (eventArgs.NewState)
                {
                    case GatewayState.Initialized:

                        logMessage = Invariant($"\"{mServiceName}\" - Gateway Core initialized.");

                        // Must be set before the call below, because StartAndDeployGatewayCore
                        // throws when IsInitialized is false.
                        IsInitialized = true;

                        /*
                         * Initialization has completed successfully (IsInitialized == true).
                         * Now, start and deploy engines and processing units using GatewayCore.Start() in StartAndDeployGatewayCore().
                         */
                        StartAndDeployGatewayCore();
                        // A failure in StartAndDeployGatewayCore is logged there, rethrown, and
                        // logged again by this handler's catch, so it appears twice as critical.
                        break;
                    case GatewayState.Started:

                        logMessage = Invariant($"\"{mServiceName}\" - Gateway Core started.");

                        IsStarted = true;
                        break;
                    case GatewayState.Deployed:

                        logMessage = Invariant($"\"{mServiceName}\" - Gateway Core deployed.");
                        break;
                    case GatewayState.ShuttingDown:

                        logMessage = Invariant($"\"{mServiceName}\" - Gateway Core terminating.");
                        break;
                    case GatewayState.ShutDown:

                        logMessage = Invariant($"\"{mServiceName}\" - Gateway Core termination.");
                        break;
                }

                if (!string.IsNullOrEmpty(logMessage))
                {
                    RunLog?.LogInformation(logMessage);
                }
            }
            catch (Exception ex)
            {
                RunLog.LogCritical(ex, Invariant($"{nameof(OnGatewayCoreStateChanged)} - an exception was thrown: {ex.Message}."));
            }
        }

        /// <summary>
        /// The already-initialized check sits outside the try, so that exception logs itself at
        /// Critical level and skips the extra log in the catch.
        /// </summary>
        private void CreateAndInitializeGatewayCore()
        {
            if (IsInitialized)
            {
                throw new ControlUnitFatalErrorException(
                    Invariant($"{nameof(CreateAndInitializeGatewayCore)} - Gateway Core is already initialized."),
                    RunLog, LogLevel.Critical);
            }

            try
            {
                RunLog.LogDebug(Invariant($"\"{mServiceName}\" {AssemblyVersion} - request to initialize Gateway Core."));

                /* make sure the reference exists */
                AssertNotNull();

                // Subscribing before Initialize ensures the Initialized notification, which drives
                // the start, reaches the handler.
                mGatewayCore.GatewayStateChanged += OnGatewayCoreStateChanged;
                // Passing this lets the core call back into StopRunningService.
                mGatewayCore.Initialize(this);
            }
            catch (Exception ex)
            {
                RunLog.LogCritical(ex, Invariant($"{nameof(CreateAndInitializeGatewayCore)} - an exception was thrown: {ex.Message}."));
                throw;
            }
        }

        /// <summary>
        /// Reached only from the Initialized state notification; both guards throw fatal exceptions
        /// that log themselves through RunLog at Critical level.
        /// </summary>
        private void StartAndDeployGatewayCore()
        {
            if (!IsInitialized)
            {
                throw new ControlUnitFatalErrorException(
                    Invariant($"{nameof(StartAndDeployGatewayCore)} - Gateway Core is not initialized."), RunLog, LogLevel.Critical);
            }

            if (IsStarted)
            {
                throw new ControlUnitFatalErrorException(
                    Invariant($"{nameof(StartAndDeployGatewayCore)} - Gateway Core is already started."), RunLog, LogLevel.Critical);
            }

            try
            {
                RunLog.LogDebug(Invariant($"\"{mServiceName}\" {AssemblyVersion} - request to start Gateway Core."));

                /* make sure the reference exists */
                AssertNotNull();

                // IsStarted is set later, when the core reports the Started state.
                mGatewayCore.Start();
            }
            catch (Exception ex)
            {
                RunLog.LogCritical(ex, Invariant($"{nameof(StartAndDeployGatewayCore)} - an exception was thrown: {ex.Message}."));
                throw;
            }
        }

        /// <summary>
        /// Thrown without a logger, so the base class logs it through the core logger at Error
        /// level.
        /// </summary>
        private void AssertNotNull()
        {
            if (mGatewayCore == null)
            {
                throw new ControlUnitFatalErrorException(Invariant($"{nameof(GatewayCore)} does not exist."));
            }
        }

        #endregion private methods

        /// <summary>
        /// Each manager owns exactly one core, named by the argument; a null or empty name throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public GatewayManager(string uniqueGatewayCoreName)
        {
            if (string.IsNullOrEmpty(uniqueGatewayCoreName))
            {
                throw new ArgumentOutOfRangeException(nameof(uniqueGatewayCoreName));
            }

            mGatewayCore = new GatewayCore.GatewayCore(uniqueGatewayCoreName);
        }

        #region IGatewayManager Implementation

        /// <summary>
        /// GatewayCore startup procedure, which can be called only once.
        /// This call will block until we stop it or it halts with a fatal error.
        /// </summary>
        /// <param name="callback">To be used when GatewayCore request host to start/stop its service (runs indefinitely until a stop request is issued).</param>
        /// <remarks>
        /// This method will block when called, so make sure to call it by its own thread.
        /// This allows the host to listen to the process's exit events.
        /// </remarks>
        /// <exception cref="ControlUnitFatalErrorException">An exception is thrown when the callback is missing or the startup fails.</exception>
        public void StartGatewayCoreSession(IGatewayManagerCallback callback)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(Invariant($"{nameof(GatewayManager)}.{nameof(StartGatewayCoreSession)}({mServiceName})"));
            }

            // Thrown outside the try, so it is not wrapped and is logged by the base class through
            // the core logger at Error level.
            if (callback == null)
            {
                throw new ControlUnitFatalErrorException(Invariant($"{nameof(GatewayCore)}.{nameof(StartGatewayCoreSession)}(callback) Callback reference not supplied."));
            }

            try
            {
                mCallback = callback;
                mServiceName = mCallback.RunningServiceName;

                RunLog.LogInformation(Invariant($"{nameof(StartGatewayCoreSession)} - \"{mServiceName}\" {AssemblyVersion} starting as a {AssemblyRunMode}."));

                /* Create and Initialize GatewayCore will call GatewayCore.Initialize() which will block until the GatewayCore stops. */
                CreateAndInitializeGatewayCore();
            }
            catch (Exception ex)
            {
                // Wraps any failure. If the inner exception is an already logged
                // ControlUnitException, such as the already-initialized error, its IsLogged flag
                // carries over and nothing more is logged. Any other exception, for example one
                // from Initialize, is logged at the catch in CreateAndInitializeGatewayCore and
                // logged again here.
                throw new ControlUnitFatalErrorException(
                    Invariant($"{nameof(GatewayManager)}: Fatal error in method {nameof(StartGatewayCoreSession)}({mServiceName})."),
                    RunLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Unlike start, a failure is logged at Error level and rethrown as it is, without
        /// wrapping.
        /// </summary>
        public void StopGatewayCoreSession()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(Invariant($"{nameof(GatewayManager)}.{nameof(StopGatewayCoreSession)}({mServiceName})"));
            }

            try
            {
                /* make sure the reference exists */
                AssertNotNull();

                RunLog.LogInformation(Invariant($"{nameof(StopGatewayCoreSession)} - \"{mServiceName}\" {AssemblyVersion} stopping as a {AssemblyRunMode}."));

                mGatewayCore.Stop();
            }
            catch (Exception ex)
            {
                RunLog.LogError(ex, Invariant($"{nameof(StopGatewayCoreSession)} - \"{mServiceName}\" failed to stop."));
                throw;
            }
        }

        /// <summary>
        /// Same pattern as StopGatewayCoreSession, but it calls the core's Shutdown.
        /// </summary>
        public void ShutdownGatewayCoreSession()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(Invariant($"{nameof(GatewayManager)}.{nameof(ShutdownGatewayCoreSession)}({mServiceName})"));
            }

            try
            {
                /* make sure the reference exists */
                AssertNotNull();

                RunLog.LogInformation(Invariant($"{nameof(ShutdownGatewayCoreSession)} - \"{mServiceName}\" {AssemblyVersion} shutdown as a {AssemblyRunMode}."));

                mGatewayCore.Shutdown();
            }
            catch (Exception ex)
            {
                RunLog.LogError(ex, Invariant($"{nameof(ShutdownGatewayCoreSession)} - \"{mServiceName}\" failed to shutdown."));
                throw;
            }
        }

        /// <summary>
        /// These pass through to the static FileManagerUtility and give null until Utilities has
        /// created it.
        /// </summary>
        public string ProductInformation => FileManagerUtility?.ProductInformation;
        public IDictionary<DeploymentSetting, string> ConfigurationSettings => FileManagerUtility?.ConfigurationSettings;
        /// <summary>
        /// True when the process is not user-interactive, that is, when AssemblyRunMode is
        /// WindowsService.
        /// </summary>
        public bool IsRunningService => Support.Utilities.IsRunningAsService;

        #endregion IGatewayManager Implementation

        #region Callback Implementation

        /// <summary>
        /// Called by the core through IGatewayCoreCallback and forwarded to the host callback
        /// stored at session start.
        /// </summary>
        public void StopRunningService()
        {
            try
            {
                RunLog.LogDebug(Invariant($"{nameof(StopRunningService)} - Request to stop running service \"{mServiceName}\" {AssemblyVersion}."));

                mCallback.StopRunningService();
            }
            catch (Exception ex)
            {
                RunLog.LogError(ex, Invariant($"{nameof(StopRunningService)} - failed to stop running service."));
                throw;
            }
        }
        #endregion Callback Implementation

        /// <summary>
        /// Dispose reads this while already holding DisposeLock; this works because C# lock is
        /// reentrant on the same thread.
        /// </summary>
        private bool IsDisposed
        {
            get
            {
                lock (DisposeLock)
                {
                    return mDisposed;
                }
            }
        }

        #region Disposable Implementation

        public void Dispose()
        {
            Dispose(true);
            // The object is fully cleaned up here, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer only marks the object as disposed and does not touch the core.
        /// </summary>
        ~GatewayManager()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            lock (DisposeLock)
            {
                if (!IsDisposed)
                {
                    if (disposing)
                    {
                        // The core is disposed only on an explicit Dispose call.
                        mGatewayCore?.Dispose();
                    }
                    // Set on both paths, so any later Dispose call does nothing.
                    mDisposed = true;
                }
            }
        }
        #endregion Disposable Implementation
    }
}
