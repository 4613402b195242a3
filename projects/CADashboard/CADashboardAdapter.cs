/*
 * Runs a web dashboard inside the gateway as a client adapter, exported through MEF as
 * IClientAdapter. The constructor creates the loggers. Initialize links the adapter to the gateway
 * client API, registers its own API factory and sets its capabilities. The gateway events then
 * advance State, and GatewayStart starts the work on a background task. That work starts the
 * optional daily instrument cleanup, then prepares HTTPS through netsh, exports the root
 * certificate into the web root and starts a Nancy self-host on the configured port. Settings come
 * from CADashboard.dll.config next to the assembly, each with a fallback default. Failures usually
 * go through FatalErrorHandler, which records ErrorInfo and raises StateChanged.
 */
namespace CADashboard
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Configuration;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;

    using Mimera.Certificate.CertificateUtilities;

    using Mimera.GatewayCore.Api.Adapter;
    using Mimera.GatewayCore.Api.Configuration;
    using Mimera.GatewayCore.Api.Gateway;
    using Mimera.GatewayCore.Api.Logger;
    using Mimera.GatewayCore.GatewayCoreAbstractApi;
    using Mimera.UNICORN.Security.AccessControl;
    using Mimera.UNICORN.Security.WebSocket;

    using Microsoft.Extensions.Logging;

    using Nancy.Hosting.Self;

    using static System.FormattableString;

    #region CADashboardAdapter

    /// <summary>
    /// This is the adapter implementation.
    /// </summary>
    [Export(typeof(IClientAdapter))]
    public class CADashboardAdapter : IClientAdapter
    {
        #region Constants

        /// <summary>
        /// The only capability put in mCapabilities by Initialize and reported through
        /// GetCapabilities.
        /// </summary>
        private const string OFFERED_CA_CAPABILITY_SHOW_DASHBOARD_INFO = "ShowDashboardInfo";
        /// <summary>
        /// Returned by Name, so it names both loggers, is used to ask the gateway for the published
        /// factory name, and is carried in every AdapterStateChangedEventArgs.
        /// </summary>
        private const string ADAPTER_NAME = "CADashboard";

        private const string ADAPTER_CONTRACT_NAME = "CADashboardContract";
        /// <summary>
        /// The DER file is written under RootPath, the same folder handed to the Bootstrapper as
        /// its root path.
        /// </summary>
        private const string RootCertificateFileName = "cert.der";

        /// <summary>
        /// In seconds: 60 * 60 * 24 = 86400, which DoCleanupBeat turns into a one-day delay with
        /// TimeSpan.FromSeconds.
        /// </summary>
        private const int CLEANUP_BEAT_INTERVAL = (60 * 60 * 24); // once per day

        #endregion Constants

        #region Data

        // Reference to API factories
        private IGatewayCoreApiFactory mLocalApiFactory = null;
        /// <summary>
        /// Set by Initialize from its argument and used there only to look up the IGatewayClient.
        /// </summary>
        private IGatewayCoreApiFactory mCommonApiFactory = null;

        // The client API for accessing gateway services
        private IGatewayClient mClientServiceAPI = null;
        /// <summary>
        /// Guards mDisposed and the body of Dispose(bool); IsDisposed takes it again inside
        /// Dispose, which works because C# locks are reentrant on the same thread.
        /// </summary>
        private readonly object mLock = new object();
        /// <summary>
        /// One-shot timer that DoCleanupBeat re-arms after each run; stays null when cleanup is
        /// disabled.
        /// </summary>
        private Timer mCleanupTimer;
        private bool mDisposed = false;
        /// <summary>
        /// Null until StartWebserver builds it; Dispose stops it, disposes it and sets it back to
        /// null.
        /// </summary>
        private NancyHost mHost = null;
        /// <summary>
        /// Null until Initialize succeeds, so GetCapabilities returns null before that.
        /// </summary>
        private IList<string> mCapabilities = null;

        #endregion Data

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CADashboardAdapter"/> class.
        /// </summary>
        public CADashboardAdapter()
        {
            // Any failure here is turned into the FatalError state with ErrorInfo, so the
            // constructor itself does not throw.
            try
            {
                this.CreateLoggerInstance();

                // Set adapter to created.
                this.State = AdapterState.ServiceCreated;
            }
            catch (UnrecoverableErrorException unrecoverable)
            {
                // If logger creation failed, LoggerInstance may still be null; FatalErrorHandler
                // copes with that through its null-conditional calls.
                this.FatalErrorHandler(
                    FormattableString.Invariant($"{nameof(UnrecoverableErrorException)} occurred in construction of {this.Name}."),
                    FormattableString.Invariant($"Cause: {unrecoverable.Message}"),
                    unrecoverable);
            }
            catch (Exception ex)
            {
                this.FatalErrorHandler(
                    FormattableString.Invariant($"{nameof(Exception)} occurred in construction of {this.Name}."),
                    FormattableString.Invariant($"Cause: {ex.Message}"),
                    ex);
            }
        }

        /// <summary>
        /// ErrorInfo is set before State so that StateChanged handlers already see the error text.
        /// If a handler throws, the catch only logs again, so the error never reaches the caller.
        /// StartWebserver depends on this: it checks State after CreateRootCertificateFile instead
        /// of catching an exception.
        /// </summary>
        private void FatalErrorHandler(string fatalErrorText, string fatalErrorHelpText, Exception error)
        {
            try
            {
                // Write the error to the right log.
                this.LoggerInstance?.LogCritical(error, $"{fatalErrorText} {fatalErrorHelpText}");

                // Indicate fatal error.
                this.ErrorInfo = $"{fatalErrorText} {fatalErrorHelpText}";
                this.State = AdapterState.FatalError;
            }
            catch (Exception unhandled)
            {
                this.LoggerInstance?.LogCritical(unhandled, $"{fatalErrorText} {fatalErrorHelpText}");
            }
        }

        /// <summary>
        /// Gets the "GatewayLoggerFactory" from the global API factory, then its ILoggerProvider,
        /// and creates a run logger and a core logger named after the adapter. The run logger is
        /// also stored in the static Logger.Instance. Every failure leaves as an
        /// UnrecoverableErrorException, which the constructor's first catch handles.
        /// </summary>
        private void CreateLoggerInstance()
        {
            try
            {
                // Get hold of the logger API factory.
                var loggerApiFactory = GatewayCoreAbstractApiFactory.UniqueInstance.GetApiFactory("GatewayLoggerFactory");
                if (loggerApiFactory == null)
                {
                    throw new UnrecoverableErrorException($"{nameof(this.CreateLoggerInstance)} - Failed to create logger factory.");
                }

                // Get hold of the Logger API implementation.
                var loggerProvider = loggerApiFactory.GetApiImplementation<Mimera.GatewayCore.Api.Logger.ILoggerProvider>();
                if (loggerProvider == null)
                {
                    throw new UnrecoverableErrorException($"{nameof(this.CreateLoggerInstance)} - Failed to create logger service.");
                }

                // Create the adapter logger. 
                // Note: It is paramount that the same name is used in the ADAP file.
                if (String.IsNullOrEmpty(this.Name))
                {
                    throw new UnrecoverableErrorException($"{nameof(this.CreateLoggerInstance)} - Adapter name missing.");
                }

                // Initialize the run and core logger.
                Logger.Instance = loggerProvider.CreateRunLogger(this.Name);
                this.LoggerInstance = Logger.Instance;
                this.CoreLoggerInstance = loggerProvider.CreateCoreLogger(this.Name);
            }
            catch (UnrecoverableErrorException ex)
            {
                // LoggerInstance is only set if the run logger was already created, that is, if
                // the core logger creation failed; otherwise nothing is logged here.
                this.LoggerInstance?.LogError(ex, $"{nameof(UnrecoverableErrorException)} occurred in method {nameof(this.CreateLoggerInstance)}.");
                throw;
            }
            catch (Exception ex)
            {
                this.LoggerInstance?.LogError(ex, $"{nameof(Exception)} occurred in method {nameof(this.CreateLoggerInstance)}.");
                // Other exceptions are wrapped so callers only have to handle
                // UnrecoverableErrorException.
                throw new UnrecoverableErrorException($"{nameof(Exception)} occurred in method {nameof(this.CreateLoggerInstance)}.");
            }
        }

        /// <summary>
        /// Flag to indicate if the object has been disposed. 
        /// 
        /// Use to ensure object's disposal is only executed once.
        /// </summary>
        protected bool IsDisposed
        {
            get
            {
                // Reads mDisposed under the same lock Dispose(bool) uses, so a caller never sees a
                // half-finished disposal.
                lock (this.mLock)
                {
                    return this.mDisposed;
                }
            }
        }

        /// <summary>
        /// Disposes of the object.
        /// </summary>
        public void Dispose()
        {
            // SuppressFinalize after a full dispose keeps the finalizer from running
            // Dispose(false) later.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor.
        /// 
        /// Release resources if the user forgot to call dispose.
        /// </summary>
        ~CADashboardAdapter()
        {
            // Passes false: the host and timer are still shut down, but the API factory is not
            // unregistered.
            this.Dispose(false);
        }

        /// <summary>
        /// Disposes the object.
        /// </summary>
        /// <param name="disposing">True if disposing, false otherwise.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The lock together with the IsDisposed check makes a second or concurrent call do
            // nothing.
            lock (this.mLock)
            {
                // Dispose once.
                if (!this.IsDisposed)
                {
                    // The host is stopped before it is disposed, and both steps are skipped when
                    // StartWebserver never created it.
                    this.mHost?.Stop();
                    this.mHost?.Dispose();
                    this.mHost = null;

                    // Disposing the timer stops further cleanup runs; the field is set to null
                    // afterwards.
                    this.mCleanupTimer?.Dispose();
                    this.mCleanupTimer = null;

                    // Dispose unmanaged and managed resources.
                    if (disposing)
                    {
                        // It is recommended to unregister the api factory here.
                        this.UnregisterAPIFactory();
                    }

                    // Remember that the object is disposed.
                    this.mDisposed = true;
                }
            }
        }

        #endregion Constructor

        #region IClientAdapter Methods

        /// <summary>
        /// Get adapter configuration.
        /// </summary>
        public ConfigItem GetConfiguration()
        {
            // The adapter has no configuration through the gateway; its settings come from its own
            // config file.
            return new ConfigItem();
        }

        /// <summary>
        /// Set adapter configuration.
        /// </summary>
        /// <param name="item">
        /// Configuration item.
        /// </param>
        public bool SetConfiguration(ConfigItem item)
        {
            // Accepts any item, null included, and ignores it.
            return true;
        }

        /// <summary>
        /// Initialize the Adapter.
        /// </summary>
        /// <param name="parentFactory">Reference to the API factory interface.</param>
        /// <returns>True if initialization is successful, otherwise false.</returns>
        public bool Initialize(IGatewayCoreApiFactory parentFactory)
        {
            // API factory can not be null.
            if (parentFactory == null)
            {
                // A null factory is the only case in Initialize that also sets State to
                // ServiceInitializeFailed.
                this.State = AdapterState.ServiceInitializeFailed;
                this.ErrorInfo = $"Initialize argument null-reference: 'parentFactory'.";
                return false;
            }

            // Keep the reference to the common API factory.
            this.mCommonApiFactory = parentFactory;

            // Retrieve reference to client services API.
            this.mClientServiceAPI = this.mCommonApiFactory.GetApiImplementation<IGatewayClient>();
            if (this.mClientServiceAPI == null)
            {
                // Only ErrorInfo is set here; State keeps its current value.
                this.ErrorInfo = $"Initialize null-reference: 'mClientServiceAPI'.";
                return false;
            }

            // Create and register the API factory for this Adapter implementation.
            this.mLocalApiFactory = this.CreateAndRegisterfactory();

            // Built only after the local factory is registered, so a failed Initialize leaves
            // capabilities null.
            this.mCapabilities = new List<String>() {
                    OFFERED_CA_CAPABILITY_SHOW_DASHBOARD_INFO
                };

            // Initialization successful.
            this.State = AdapterState.ServiceInitialized;

            // LoggerInstance may be null if the constructor failed, hence the null-conditional
            // call.
            this.LoggerInstance?.LogTrace("Initialized");

            // All services initialized.
            return true;
        }

        /// <summary>
        /// Load dependencies, such as assemblies or other types.
        ///
        /// It is the responsibility of the adapter to assure that
        /// all dependencies needed for this adapter to behave properly         
        /// are loaded and initialized.
        /// </summary>
        /// <returns>True if all dependencies are loaded, otherwise false.</returns>
        public bool LoadDependencies()
        {
            // No extra assemblies are loaded; always reports success.
            return true;
        }

        /// <summary>
        /// The order matters. HTTPS reservations come first, then the root certificate file is
        /// written into the web root, then access control, then the host starts. Failures are
        /// caught and passed to FatalErrorHandler and are not rethrown to InitializeAdapter.
        /// </summary>
        private void StartWebserver()
        {
            string protocol = "https";
            try
            {
                this.LoggerInstance?.LogTrace("about to enable HTTPS");
                // Removes any earlier URL reservations and SSL binding for the port first, so
                // entries left from an earlier run do not make the following add commands fail.
                CleanupHttps();
                // SetupHttps only logs netsh failures; startup goes on even when binding the
                // certificate failed.
                SetupHttps();

                CreateRootCertificateFile();
                // CreateRootCertificateFile reports failure through FatalErrorHandler rather than
                // by throwing, so the state is checked here to stop before the host is built.
                if (this.State == AdapterState.FatalError)
                {
                    return;
                }

                Nancy.StaticConfiguration.DisableErrorTraces = false;

                // CreateAutomatically lets Nancy create the URL reservation itself if it is
                // missing; client certificates are not requested from browsers.
                var nancyHostConfiguration = new HostConfiguration
                {
                    UrlReservations = new UrlReservations()
                    {
                        CreateAutomatically = true
                    },
                    EnableClientCertificates = false
                };

                // Needs mLocalApiFactory from Initialize, so this must run after Initialize. A
                // different implementation type makes the cast throw, which lands in the general
                // catch below.
                var nancyAccess = (CADashboardAccess)mLocalApiFactory.GetApiImplementation<IGatewayAccess>();
                nancyAccess.AccessControl = CreateAccessControl();

                // The limits come from the MaxClients and MaxRequests settings, defaulting to 10
                // and 60.
                var bootstrapper = new Bootstrapper(nancyAccess, RootPath, MaxClients, MaxRequests);

                Uri uri = new Uri($"{protocol}://localhost:{PortNumber}/");
                this.LoggerInstance?.LogTrace($"Starting webserver: {uri}");
                this.mHost = new NancyHost(bootstrapper, nancyHostConfiguration, uri);

                // Change state to active
                this.State = AdapterState.Active;

                // State is already Active at this point; if Start throws, the catch blocks below
                // move it to FatalError.
                this.mHost.Start();
            }
            catch (HttpListenerException ex)
            {
                // The help text points at the port because a port already in use is a common
                // reason for HttpListener to fail on start.
                FatalErrorHandler(
                    FormattableString.Invariant($"{nameof(System.Net.HttpListenerException)} occurred in {this.Name}."),
                    FormattableString.Invariant($"CADashboard, Starting webserver failure, check if port:{PortNumber} is free to use : {ex.Message}"),
                    ex);
            }
            catch (Exception ex)
            {
                FatalErrorHandler(
                    FormattableString.Invariant($"{nameof(Exception)} occurred in {this.Name}."),
                    FormattableString.Invariant($"CADashboard, Starting webserver failure: {ex.Message}"),
                    ex);
            }
        }

        /// <summary>
        /// Builds a new DefaultAccessControl with an AuditLogger and the SessionLifeTime setting,
        /// then loads users into it from the adapter's own config file.
        /// </summary>
        private static IAccessControl CreateAccessControl()
        {
            var access = new Mimera.UNICORN.Security.AccessControl.DefaultAccessControl(new AuditLogger(), SessionLifeTime);
            var path = Path.Combine(AssemblyDirectory, "CADashboard.dll.config");
            UserConfiguration.CreateUsers(access, path);
            return access;
        }

        /// <summary>
        /// Does nothing unless EnableCleanup is true, which it is not by default. The timer is
        /// created disarmed and only then told to fire at once. This way mCleanupTimer is already
        /// assigned when DoCleanupBeat runs, since that callback uses the field.
        /// </summary>
        private void StartCleanup()
        {
            if (!EnableCleanup)
            {
                return;
            }
            this.LoggerInstance?.LogInformation("Instruments not updated for: " + CleanupDelay + " days will be removed");
            this.mCleanupTimer = new Timer(this.DoCleanupBeat, this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            this.mCleanupTimer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        private void DoCleanupBeat(object state)
        {
            try
            {
                this.LoggerInstance?.LogWarning("About to perform cleanup task");
                // Disarms the timer while cleanup runs, so a slow run cannot overlap with the next
                // tick.
                this.mCleanupTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                this.Cleanup();
                // Schedules the next one-shot run 86400 seconds after this one ends, so runs are a
                // day apart measured from their end, not on a fixed clock.
                this.mCleanupTimer.Change(TimeSpan.FromSeconds(CLEANUP_BEAT_INTERVAL), Timeout.InfiniteTimeSpan);
            }
            catch (Exception ex)
            {
                this.LoggerInstance?.LogWarning(ex, "Failed to perform cleanup");
            }
        }

        private void Cleanup()
        {
            try
            {
                // Uses local time. With the default CleanupDelay of 7, anything whose last update
                // is more than seven days before now is removed.
                var oldestTimeStampAllowed = System.DateTime.Now.AddDays(-CleanupDelay);
                // Goes through the static CADashboardAccess.Instance, not the instance held by the
                // local API factory.
                CADashboardAccess.Instance.CleanupInstruments(oldestTimeStampAllowed);
            }
            catch (Exception ex)
            {
                this.LoggerInstance?.LogWarning(ex, "Failed to perform cleanup");
            }
        }

        protected ILogger LoggerInstance { get; set; }

        /// <summary>
        /// Every setting property below follows the same pattern. It opens the config file, reads
        /// one key and falls back to a hard-coded default on any exception, whether the file is
        /// missing, the key is missing or the value does not parse.
        /// </summary>
        private static string PortNumber
        {
            get
            {
                try
                {
                    // A missing key makes the settings indexer return null, so .Value throws and
                    // the default port is used.
                    return Configuration.AppSettings.Settings["PortNumber"].Value;
                }
                catch (Exception)
                {
                }
                return "9664";
            }
        }

        private static string RootPath
        {
            get
            {
                try
                {
                    // A relative value is resolved against the assembly folder; because
                    // Path.Combine returns a rooted second argument unchanged, an absolute path in
                    // the config is used as is.
                    return Path.Combine(AssemblyDirectory, Configuration.AppSettings.Settings["RootPath"].Value);
                }
                catch (Exception)
                {
                }
                return Path.Combine(AssemblyDirectory, "CADashboardView");
            }
        }

        private static int MaxClients
        {
            get
            {
                try
                {
                    // Parsed with the invariant culture, so a value such as "1,000" fails and
                    // falls back to 10.
                    return int.Parse(Configuration.AppSettings.Settings["MaxClients"].Value, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
                return 10;
            }
        }

        private static int SessionLifeTime
        {
            get
            {
                try
                {
                    // Passed directly to DefaultAccessControl in CreateAccessControl.
                    return int.Parse(Configuration.AppSettings.Settings["SessionLifeTime"].Value, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
                return 10;
            }
        }

        private static int MaxRequests
        {
            get
            {
                try
                {
                    return int.Parse(Configuration.AppSettings.Settings["MaxRequests"].Value, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
                return 60;
            }
        }

        private static bool EnableCleanup
        {
            get
            {
                try
                {
                    // bool.Parse accepts only "true" or "false" in any letter case; any other text
                    // disables cleanup.
                    return bool.Parse(Configuration.AppSettings.Settings["EnableCleanup"].Value);
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        private static int CleanupDelay
        {
            get
            {
                try
                {
                    // Counted in days, subtracted from the current time in Cleanup.
                    return int.Parse(Configuration.AppSettings.Settings["CleanupDelay"].Value, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
                return 7;
            }
        }

        private static string CertFingerprint
        {
            get
            {
                try
                {
                    // Trimmed because netsh and the certificate store lookup both take it
                    // verbatim; used as certhash in SetupHttps and to find the certificate in
                    // CreateRootCertificateFile.
                    return Configuration.AppSettings.Settings["CertFingerprint"].Value.Trim();
                }
                catch (Exception)
                {
                }
                return "";
            }
        }

        private static string CertAppid
        {
            get
            {
                try
                {
                    // Passed to netsh as the appid of the SSL binding.
                    return Configuration.AppSettings.Settings["CertAppid"].Value.Trim();
                }
                catch (Exception)
                {
                }
                return "";
            }
        }

        private static System.Configuration.Configuration Configuration
        {
            get
            {
                // Opens the adapter's own CADashboard.dll.config, not the host process's config; a
                // new Configuration object is built on every call, so each setting read goes back
                // to the file.
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                var path = Path.Combine(AssemblyDirectory, "CADashboard.dll.config");
                fileMap.ExeConfigFilename = path;
                return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            }
        }

        private static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI, so the path is unescaped (for example %20 back to a
                // space) before its folder is taken; this keeps lookups next to the DLL whatever
                // the current directory is.
                var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));
            }
        }

        // Create API factory and register API implementation(s) here.
        private IGatewayCoreApiFactory CreateAndRegisterfactory()
        {
            // Get unique factory name from the Gateway API
            this.FactoryName = this.mClientServiceAPI.GetPublishedApiFactory(GatewayItem.Adapter, Name);

            // Get the factory and register API implementation(s) to it.
            var factory = GatewayCoreAbstractApiFactory.UniqueInstance;

            // Step 1 - register API factory.
            factory.RegisterApiFactory(this.FactoryName, new CADashboardFactory(this.FactoryName));

            // Step 2 - create API factory and return it to caller
            return factory.GetApiFactory(this.FactoryName);
        }

        /// <summary>
        /// Unregisters under the name held in the static CADashboardFactory.FactoryName. It
        /// rethrows after logging, so an exception here leaves Dispose(true) before mDisposed is
        /// set.
        /// </summary>
        private void UnregisterAPIFactory()
        {
            try
            {
                // Unregister factory
                GatewayCoreAbstractApiFactory.UniqueInstance.UnregisterApiFactory(CADashboardFactory.FactoryName);
            }
            catch (Exception ex)
            {
                this.LoggerInstance?.LogTrace(ex, nameof(this.UnregisterAPIFactory));
                throw;
            }
        }

        // Event handle for the Gateways "GatewayServicesLoaded" event.
        public void GatewayServicesLoaded(object sender, EventArgs e)
        {
            // To be safe, avoid the event being handled when the object has
            // been disposed already.
            if (this.IsDisposed)
            {
                // This throw comes before the try, so it reaches the gateway's event caller
                // instead of being logged here.
                throw new ObjectDisposedException(System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            try
            {
                this.LoggerInstance?.LogTrace(FormattableString.Invariant($"{nameof(this.GatewayServicesLoaded)} event received"));

                // We are still not in an active state, but set this to AdapterState.ServicesLoaded.
                this.State = AdapterState.ServicesLoaded;
            }
            catch (Exception ex)
            {
                this.LoggerInstance?.LogError(ex, $"{nameof(Exception)} occurred in method {nameof(this.GatewayServicesLoaded)}.");
                throw new UnrecoverableErrorException($"{nameof(Exception)} occurred in method {nameof(this.GatewayServicesLoaded)}.");
            }
        }

        // Event handle for the GatewayReady event.
        public void GatewayReady(object sender, EventArgs e)
        {
            // To be safe, avoid the event being handled when the object has
            // been disposed already.
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            try
            {
                this.LoggerInstance?.LogTrace(FormattableString.Invariant($"{nameof(this.GatewayReady)} event received"));

                // Gateway connection established, clear the ErrorInfo.
                this.ErrorInfo = string.Empty;

                // Change the state in the gateway api the adapter is set to ready.
                this.State = AdapterState.ServiceReady;
            }
            catch (UnrecoverableErrorException ex)
            {
                this.FatalErrorHandler(
                    FormattableString.Invariant($"{nameof(UnrecoverableErrorException)} occurred in {this.Name}."),
                    FormattableString.Invariant($"{nameof(this.GatewayReady)} failed. Cause: {ex.Message}"),
                    ex);
            }
            catch (Exception ex)
            {
                this.FatalErrorHandler(
                    FormattableString.Invariant($"{nameof(Exception)} occurred in {this.Name}."),
                    FormattableString.Invariant($"{nameof(this.GatewayReady)} failed. Cause: {ex.Message}"),
                    ex);
            }
        }

        // Event handle for the GatewayStart event.
        public async void GatewayStart(object sender, EventArgs e)
        {
            // To be safe, avoid the event being handled when the object has
            // been disposed already.
            if (this.IsDisposed)
            {
                // This throw comes before the try and the first await, so it escapes the async
                // void handler unhandled.
                throw new ObjectDisposedException(System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            // InitializeAdapter runs on the thread pool, so the handler returns to the gateway at
            // the await. Because InitializeAdapter catches its own errors, these catches mostly
            // cover failures in creating the task.
            try
            {
                // Trace event handler execution.
                this.LoggerInstance?.LogTrace(FormattableString.Invariant($"{nameof(this.GatewayStart)} event received"));

                // Create and start the wait for response task.
                await Task.Run(this.InitializeAdapter).ConfigureAwait(false);
            }
            catch (ArgumentNullException ex)
            {
                this.FatalErrorHandler(
                    FormattableString.Invariant($"{nameof(ArgumentNullException)} occurred in {this.Name}."),
                    FormattableString.Invariant($"Exception thrown at task creation. Cause: {ex.Message}"),
                    ex);
            }
            catch (Exception ex)
            {
                this.FatalErrorHandler(
                    FormattableString.Invariant($"{nameof(Exception)} occurred in {this.Name}."),
                    FormattableString.Invariant($"Exception thrown at task creation. Cause: {ex.Message}"),
                    ex);
            }
        }

        /// <summary>
        /// Cleanup is started before the web server; with cleanup enabled, its first run is queued
        /// at once and may overlap the server start-up.
        /// </summary>
        private void InitializeAdapter()
        {
            try
            {
                StartCleanup();
                this.StartWebserver();
            }
            catch (UnrecoverableErrorException ex)
            {
                this.FatalErrorHandler(
                    FormattableString.Invariant($"{nameof(UnrecoverableErrorException)} occurred in {this.Name}."),
                    FormattableString.Invariant($"{nameof(this.InitializeAdapter)} failed. Cause: {ex.Message}"),
                    ex);
            }
            catch (Exception ex)
            {
                this.FatalErrorHandler(
                    FormattableString.Invariant($"{nameof(Exception)} occurred in {this.Name}."),
                    FormattableString.Invariant($"{nameof(this.InitializeAdapter)} failed. Cause: {ex.Message}"),
                    ex);
            }
        }

        /// <summary>
        /// Get a list of all published API implementation(s).
        /// 
        /// The APIs are published form the adapters API factory.
        /// This means that the returned APIs are the ones the adapter
        /// will offer to other adapters.
        /// </summary>
        /// <returns>Reference to a list holding all published APIs, otherwise null on failure.</returns>
        public IList<IGatewayCoreGeneralApi> GetPublishedApi()
        {
            // Before Initialize, or if the local factory has no IGatewayAccess, this returns an
            // empty list rather than null.
            var publishedAPI = new List<IGatewayCoreGeneralApi>();

            var publishedApiImpl = this.mLocalApiFactory?.GetApiImplementation<IGatewayAccess>();
            if (publishedApiImpl != null)
            {
                publishedAPI.Add(publishedApiImpl);
            }
            return publishedAPI;
        }
        /// <summary>
        /// Returns the list object itself, so callers share it with the adapter.
        /// </summary>
        public IList<string> GetCapabilities()
        {
            return mCapabilities;
        }

        /// <summary>
        /// Get current Adapter factory name.
        /// </summary>
        public string FactoryName
        {
            // Backed by a static field on CADashboardFactory, so every adapter instance and the
            // factory see the same name; CreateAndRegisterfactory sets it from the gateway.
            get { return CADashboardFactory.FactoryName; }
            internal set { CADashboardFactory.FactoryName = value; }
        }

        /// <summary>
        /// Get the contract name for this adapter.
        /// </summary>
        public string ContractName { get { return ADAPTER_CONTRACT_NAME; } }

        /// <summary>
        /// Get the Adapter name.
        /// </summary>
        public string Name { get { return ADAPTER_NAME; } }

        /// <summary>
        /// Get the Adapter information.
        /// </summary>
        public string GetInformation { get { return ""; } }

        private AdapterState mState;

        /// <summary>
        /// Get or set the current Adapter state.
        /// </summary>
        public AdapterState State
        {
            // Plain read with no locking; the setter is also unguarded and is called from both
            // gateway threads and the start-up task.
            get => this.mState;
            set
            {
                // Assigning the current value raises no event. For example, Active set twice
                // notifies only once.
                if (value != this.mState)
                {
                    // The event arguments get the new state first and the previous state second;
                    // they are built before the field changes, so the old value is still
                    // available.
                    var stateEvent = new AdapterStateChangedEventArgs(ADAPTER_NAME, value, this.mState);

                    this.mState = value;

                    // The field is updated before handlers run, so a handler that reads State sees
                    // the new value.
                    this.StateChanged?.Invoke(this, stateEvent);
                }
            }
        }

        /// <summary>
        /// Holds error information belonging to the latest error.
        /// Can be polled by upper layers.
        /// </summary>
        public string ErrorInfo { get; set; } = null;

        /// <summary>
        /// Notification event that the state of the service has changed.
        /// </summary>
        public event EventHandler<AdapterStateChangedEventArgs> StateChanged;

        #endregion IClientAdapter Methods

        #region Private Helpers

        private void SetupHttps() 
        {
            string stdout_urlacl;
            string stderr_urlacl;
            string stdout_sslcert;
            string stderr_sslcert;
            int error_urlacl = ExecuteCommand("http add urlacl url=https://+:" + PortNumber + "/ user=Everyone", out stdout_urlacl, out stderr_urlacl); // errorlevel==0 indicates OK
            int error_sslcert = ExecuteCommand("http add sslcert ipport=0.0.0.0:" + PortNumber + " certhash=" + CertFingerprint + " appid=" + CertAppid, out stdout_sslcert, out stderr_sslcert); // errorlevel==0 indicates OK
            // Success is logged only when both commands return exit code 0; each failure is logged
            // separately below.
            if (error_urlacl == 0 && error_sslcert == 0)
            {
                this.LoggerInstance?.LogTrace($"HTTPS enabled");
            }
            if (error_urlacl != 0)
            {
                this.LoggerInstance?.LogError("Failed to enable HTTPS --- URLACL not possible to ADD, see following log statements for more information");
                this.LoggerInstance?.LogError($"netsh add urlacl, result: {error_urlacl}");
                this.LoggerInstance?.LogError($"netsh add urlacl, stdout: {stdout_urlacl}");
                this.LoggerInstance?.LogError($"netsh add urlacl, stderr: {stderr_urlacl}");
            }
            if (error_sslcert != 0)
            {
                this.LoggerInstance?.LogError("Failed to enable HTTPS --- SSLCERT not possible to ADD, see following log statements for more information");
                this.LoggerInstance?.LogError($"netsh add sslcert, result: {error_sslcert}");
                this.LoggerInstance?.LogError($"netsh add sslcert, stdout: {stdout_sslcert}");
                this.LoggerInstance?.LogError($"netsh add sslcert, stderr: {stderr_sslcert}");
            }
        }

        /// <summary>
        /// Finds the certificate from CertFingerprint in LocalMachine\My. If it is self-signed
        /// (Subject equals Issuer) it is the root; otherwise a chain is built and its last element
        /// is taken. That root is then looked up in LocalMachine\Root and exported as DER to
        /// RootPath\cert.der. Failures set FatalError through FatalErrorHandler, and StartWebserver
        /// checks for that.
        /// </summary>
        private void CreateRootCertificateFile()
        {
            // The current directory is not used; the target path comes from RootPath.
            string currentDir = Directory.GetCurrentDirectory();
            string filePath = Path.Combine(RootPath, RootCertificateFileName);

            var rootCertificateInformation = new RootCertificateInformation
            {
                PublicCertificateFileNameDer = filePath
            };
            X509Certificate2 root = null;

            try
            {
                var certificate = CertificateUtils.FindCertificateInStore(CertFingerprint, StoreName.My, StoreLocation.LocalMachine, true);
                if (certificate.Subject == certificate.Issuer)
                {
                    root = certificate;
                }
                else
                {
                    using (var chain = new X509Chain())
                    {
                        // Revocation checking is turned off so that building the chain does not
                        // depend on reaching revocation servers; the result of Build is not
                        // checked, only the elements it produced.
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        chain.Build(certificate);
                        // A chain of only one element leaves root null.
                        if (chain.ChainElements.Count > 1)
                        {
                            root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                        }
                        chain.Reset();
                    }
                }
                // Takes the copy held in the machine's trusted root store, so the exported file
                // matches what that store trusts.
                var rootStored = CertificateUtils.FindCertificateInStore(root?.Thumbprint ?? "", StoreName.Root, StoreLocation.LocalMachine, false);
                CertificateUtils.ExportDerFile(rootStored, rootCertificateInformation);
            }
            catch (Exception ex)
            {
                this.FatalErrorHandler(
                    FormattableString.Invariant($"{nameof(Exception)} occurred in {this.Name}."),
                    FormattableString.Invariant($"Unable to create and write the root certificate file: {rootCertificateInformation.PublicCertificateFileNameDer} with thumb print: {root?.Thumbprint ?? "no thumb print"} Cause: {ex}"),
                    ex);
            }
        }

        /// <summary>
        /// Deletes the http and https URL reservations and the SSL binding for the port, ignoring
        /// the results, because these entries may not exist.
        /// </summary>
        private static void CleanupHttps() 
        {
            string stdout;
            string stderr;
            ExecuteCommand("http delete urlacl url=http://+:" + PortNumber + "/", out stdout, out stderr);
            ExecuteCommand("http delete urlacl url=https://+:" + PortNumber + "/", out stderr, out stdout);
            ExecuteCommand("http delete sslcert ipport=0.0.0.0:" + PortNumber, out stdout, out stderr);
        }

        /// <summary>
        /// Runs netsh.exe directly without a shell, waits for it to exit, then reads both
        /// redirected streams; returns netsh's exit code, where 0 means success.
        /// </summary>
        private static int ExecuteCommand(string command, out string stdout, out string stderr)
        {
            var process = Process.Start(new ProcessStartInfo("netsh.exe", command)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            process.WaitForExit();
            stdout = process.StandardOutput.ReadToEnd();
            stderr = process.StandardError.ReadToEnd();
            int ExitCode = process.ExitCode;
            // Releases the process handle once the output and exit code have been read.
            process.Close(); //Same as Dispose
            return ExitCode;
        }

        /// <summary>
        /// Set in CreateLoggerInstance together with the run logger.
        /// </summary>
        private ILogger CoreLoggerInstance;
        #endregion Private Helpers
    }

    #endregion CADashboardAdapter
}
