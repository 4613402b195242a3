/*
 * Runs a gateway data source plugin that, once started, hosts an HTTPS Nancy web server for the
 * adapters offering ShowDashboardInfo. The gateway drives it in order: the constructor creates the
 * shared loggers, Initialize takes the data source API and registers a local factory, the
 * GatewayServicesLoaded and GatewayReady events advance State, and GatewayStart runs netsh setup
 * and host start on a worker thread. Settings come from DataLinkAdapter.dll.config beside the
 * assembly, with defaults on missing or bad values. Failures go to FatalErrorHandler, which sets
 * ErrorInfo and FATAL_ERROR_OCCURED; Dispose stops the host and unregisters the factory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Mimera.GatewayCore.Api;
using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Mimera.UNICORN.Security.AccessControl;
using Mimera.UNICORN.Security.AuditLogging;
using Mimera.UNICORN.Security.WebSocket;
using Microsoft.Extensions.Logging;
using Nancy;
using Nancy.Hosting.Self;

namespace DataLinkAdapter
{

    /// <summary>
    /// MEF export under the IDataSourceAdapter contract, which lets the gateway discover and create
    /// the adapter by that type.
    /// </summary>
    [Export(typeof(IDataSourceAdapter))]
    public class DataLinkAdapterAdapter : IDataSourceAdapter
    {
        //
        // HTTPS NOTES
        // If something changes thumbprint of certificate the following must be done again
        // Get the 'new' thumbprint:
        // powershell -command "Get-PfxCertificate 'CONTAINER_PATH' | % {$_.Thumbprint}"
        // 
        // Remove old "url reservation" for port and protocol
        // netsh http delete urlacl url=https://+:9000/
        //
        // Create "url reservation" for port and protocol
        // netsh http add urlacl url=https://+:9000/ user=Everyone
        //
        // Remove old ssl cert before adding new
        // netsh http delete sslcert ipport=0.0.0.0:9000
        //
        // Add the binding for the ssl certificate
        // netsh http add sslcert ipport=0.0.0.0:9000 certhash=<CERT_THUMBPRINT> appid="{<APP_ID>}"
        //

        #region Constants

        private const string DESIRED_CA_CAPABILITY_SHOW_DASHBOARD_INFO = "ShowDashboardInfo";
        /// <summary>
        /// The two offered capabilities are returned by GetCapabilities after Initialize; the
        /// desired ShowDashboardInfo capability is what InitializeAdapter searches other adapters
        /// for.
        /// </summary>
        private const string OFFERED_DSA_CAPABILITY_SEND_DASHBOARD_INFO = "SendDashboardInfo";
        private const string OFFERED_DSA_CAPABILITY_GET_DASHBOARD_INFO = "GetDashboardInfo";

        /// <summary>
        /// Name returns this value, which names the loggers, the published factory lookup and every
        /// StateChanged event args.
        /// </summary>
        private const string ADAPTER_NAME = "DataLinkAdapter";
        private const string ADAPTER_CONTRACT_NAME = "DataLinkAdapterContract";

        #endregion

        #region Private members

        /// <summary>
        /// Guards mDisposed; Dispose holds it while reading IsDisposed, which takes it again, and
        /// this works because Monitor locks are re-entrant on the same thread.
        /// </summary>
        private readonly object mLock = new object();

        /// <summary>
        /// Set by CreateAndRegisterfactory during Initialize; it supplies the DataLinkAdapterAccess
        /// configured in StartWebserver and published by GetPublishedApi, and is null before that.
        /// </summary>
        private IGatewayCoreApiFactory mLocalApiFactory;
        private IGatewayCoreApiFactory mCommonApiFactory;
        /// <summary>
        /// Taken from the parent factory in Initialize; it resolves the published factory name and
        /// returns the dashboard adapters at start.
        /// </summary>
        private IGatewayDataSource mDataSourceServiceApi;
        private IList<string> mCapabilities;
        /// <summary>
        /// Created in StartWebserver; Dispose stops and releases it and sets the field back to
        /// null.
        /// </summary>
        private NancyHost mHost;
        private ILogger CoreLoggerInstance;

        #endregion

        #region Public members

        /// <summary>
        /// A failure while creating the loggers does not escape the constructor: it goes through
        /// FatalErrorHandler, leaving State at FATAL_ERROR_OCCURED and LoggerInstance possibly
        /// null.
        /// </summary>
        public DataLinkAdapterAdapter()
        {
            try
            {
                CreateLoggerInstance();
                State = AdapterState.NONE;
            }
            catch (UnrecoverableErrorException unrecoverable)
            {
                FatalErrorHandler(
                    $"{nameof(UnrecoverableErrorException)} occurred in construction of {Name}.",
                    $"Cause: {unrecoverable.Message}", unrecoverable);
            }
            catch (Exception exception)
            {
                FatalErrorHandler(
                    $"{nameof(Exception)} occurred in construction of {Name}.",
                    $"Cause: {exception.Message}", exception);
            }
        }

        /// <summary>
        /// Logs when a logger exists, joins both texts into ErrorInfo and sets State, which can run
        /// StateChanged handlers. The inner catch keeps an exception thrown by a handler from
        /// leaving the error path.
        /// </summary>
        private void FatalErrorHandler(string fatalErrorText, string fatalErrorHelpText, Exception error)
        {
            try
            {
                LoggerInstance?.LogCritical(error, $"{fatalErrorText} {fatalErrorHelpText}");
                ErrorInfo = $"{fatalErrorText} {fatalErrorHelpText}";
                State = AdapterState.FATAL_ERROR_OCCURED;
            }
            catch (Exception exception)
            {
                LoggerInstance?.LogCritical(exception, $"{fatalErrorText} {fatalErrorHelpText}");
            }
        }

        private void CreateLoggerInstance()
        {
            try
            {
                // A null factory, a null logger provider or an empty Name is each treated as
                // unrecoverable.
                var loggerApiFactory = GatewayCoreAbstractApiFactory.UniqueInstance.GetApiFactory("GatewayLoggerFactory");
                if (loggerApiFactory == null)
                {
                    throw new UnrecoverableErrorException($"{nameof(CreateLoggerInstance)} - Failed to create logger factory.");
                }

                var loggerFactory =
                    loggerApiFactory.GetApiImplementation<Mimera.GatewayCore.Api.Logger.ILoggerProvider>();
                if (loggerFactory == null)
                {
                    throw new UnrecoverableErrorException($"{nameof(CreateLoggerInstance)} - Failed to create logger service.");
                }

                if (string.IsNullOrEmpty(Name))
                {
                    throw new UnrecoverableErrorException($"{nameof(CreateLoggerInstance)} - Adapter name missing.");
                }

                // Logger.Instance is shared state that AuditLogger and ThrottleCache read, so it
                // must be set here before either of them is used.
                Logger.Instance = loggerFactory.CreateRunLogger(Name);
                LoggerInstance = Logger.Instance;
                CoreLoggerInstance = loggerFactory.CreateCoreLogger(Name);
            }
            catch (UnrecoverableErrorException e)
            {
                // LoggerInstance is only set once the run logger exists, so an earlier failure is
                // rethrown unchanged without being logged.
                LoggerInstance?.LogError(e, $"{nameof(UnrecoverableErrorException)} occurred in method {nameof(CreateLoggerInstance)}.");
                throw;
            }
            catch (Exception exception)
            {
                LoggerInstance?.LogError(exception, $"{nameof(Exception)} occurred in method {nameof(CreateLoggerInstance)}.");
                // Any other exception is wrapped, so callers only ever see
                // UnrecoverableErrorException; the original exception survives only in the log
                // entry.
                throw new UnrecoverableErrorException(
                    $"{nameof(Exception)} occurred in method {nameof(CreateLoggerInstance)}.");
            }
        }

        //--------------------------------------------------------------------------------
        // Helper functions for API configuration

        private static string PortNumber
        {
            get
            {
                // get port number from config
                try
                {
                    // A missing key makes the indexer return null and the Value access throw,
                    // which lands in the catch.
                    var portNumber = Configuration.AppSettings.Settings["PortNumber"].Value;
                    // NumberStyles.None rejects signs and whitespace, so "9000" passes while "
                    // 9000", "+9000" or "70000" fall back to "9000". The checked string is
                    // returned because it is concatenated into the URL and the netsh commands.
                    return int.TryParse(portNumber, NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port > 0 && port <= 65535
                        ? portNumber
                        : "9000";
                }
                catch (Exception)
                {
                    return "9000";
                }
            }
        }

        private static int MaxClients
        {
            get
            {
                // get max number of REST api clients from config
                try
                {

                    // A missing or non-numeric value falls back to 10; the result is passed to the
                    // bootstrapper as its client limit.
                    return int.Parse(Configuration.AppSettings.Settings["MaxClients"].Value, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return 10;
                }
            }
        }

        private static int MaxRequests
        {
            get
            {
                // get max number of REST api requests from config
                try
                {

                    // Same fallback pattern with 60; the result goes to the bootstrapper next to
                    // MaxClients.
                    return int.Parse(Configuration.AppSettings.Settings["MaxRequests"].Value, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return 60;
                }
            }
        }

        private static int SessionLifeTime
        {
            get
            {
                // Get session lifetime from config
                try
                {
                    // Falls back to 1 on any failure; the result is passed to DefaultAccessControl
                    // when it is created.
                    return int.Parse(Configuration.AppSettings.Settings["SessionLifeTime"].Value,
                        CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return 1;
                }
            }
        }

        private static string CertFingerprint
        {
            get
            {
                // get CertFingerprint from config
                try
                {
                    // Every character must be a hex digit, or the result is empty; an empty value
                    // also stays empty because All is true on an empty sequence. The result is
                    // placed into the netsh sslcert command.
                    var fingerprint = Configuration.AppSettings.Settings["CertFingerprint"].Value.Trim();
                    return fingerprint.All(Uri.IsHexDigit) ? fingerprint : "";
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        private static string CertAppid
        {
            get
            {
                // get CertAppid from config
                try
                {
                    var appid = Configuration.AppSettings.Settings["CertAppid"].Value.Trim();
                    // Only text that Guid.TryParse accepts is returned, otherwise empty; the value
                    // becomes the netsh appid argument.
                    return Guid.TryParse(appid, out _) ? appid : "";
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        private static System.Configuration.Configuration Configuration
        {
            get
            {
                // as this class is loaded by plug we have to gain reference to configuration file via relative path
                var sConfigFile = Path.Combine(AssemblyDirectory,
                                  "DataLinkAdapter.dll.config");
                // Maps the adapter's own .dll.config, because the default configuration of the
                // process belongs to the hosting executable.
                var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = sConfigFile };

                // The file is opened again on every access, so each setting read re-reads it;
                // PortNumber alone is read several times during one start.
                return ConfigurationManager.OpenMappedExeConfiguration(fileMap,
                    ConfigurationUserLevel.None);
            }
        }

        private static string AssemblyDirectory
        {
            get
            {
                // CodeBase is an escaped file URI, for example a folder "My Apps" appears as
                // "My%20Apps", so the path is unescaped before its directory is taken.
                var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));
            }
        }

        protected ILogger LoggerInstance { get; set; }

        /// <summary>
        /// No configuration is exchanged with the gateway: an empty ConfigItem is returned and
        /// SetConfiguration accepts anything, since settings come from the .dll.config file.
        /// </summary>
        public ConfigItem GetConfiguration()
        {
            return new ConfigItem();
        }

        public bool SetConfiguration(ConfigItem item)
        {
            return true;
        }

        /// <summary>
        /// Returns false with INITIALIZING_FAILED and ErrorInfo set when the factory or its
        /// IGatewayDataSource is missing. On success State stays INITIALIZING until
        /// GatewayServicesLoaded moves it on.
        /// </summary>
        public bool Initialize(IGatewayCoreApiFactory parentFactory)
        {
            State = AdapterState.INITIALIZING;

            if (parentFactory == null)
            {
                State = AdapterState.INITIALIZING_FAILED;
                ErrorInfo = $"Initialize argument null-reference: 'parentFactory'.";

                return false;
            }

            mCommonApiFactory = parentFactory;

            mDataSourceServiceApi = mCommonApiFactory.GetApiImplementation<IGatewayDataSource>();
            if (mDataSourceServiceApi == null)
            {
                State = AdapterState.INITIALIZING_FAILED;
                ErrorInfo = $"Initialize null-reference: 'mClientServiceAPI'.";

                return false;
            }

            // Must follow the data source lookup, because the factory name is obtained through
            // mDataSourceServiceApi.
            mLocalApiFactory = CreateAndRegisterfactory();

            // GetCapabilities returns this list, so it is null until Initialize gets this far.
            mCapabilities = new List<string>
                            {
                                OFFERED_DSA_CAPABILITY_SEND_DASHBOARD_INFO,
                                OFFERED_DSA_CAPABILITY_GET_DASHBOARD_INFO
                            };

            LoggerInstance.LogTrace("Initialized");

            return true;
        }

        public bool LoadDependencies()
        {
            // As this adapter can work standalone without the UI (it will use default
            // values configured in the app.config file and it will not provide configuration 
            // to raw need for the UI to config and control it. 
            // Therefor this method returns true at once without calling External assemblies,
            // which could fail in different ways. 
            // In case the UI is active, the Show Dashboard capability will have been invoked and the DataLinkAdapter 
            // will provide some UI. 

            return true;
        }

        private IGatewayCoreApiFactory CreateAndRegisterfactory()
        {
            // The gateway assigns the name, and storing it in the static
            // DataLinkAdapterFactory.FactoryName lets UnregisterAPIFactory remove the same entry
            // later.
            FactoryName = mDataSourceServiceApi.GetPublishedApiFactory(GatewayItem.DataSourceAdapter, Name);

            var gatewayCoreFactory = GatewayCoreAbstractApiFactory.UniqueInstance;

            gatewayCoreFactory.RegisterApiFactory(FactoryName, new DataLinkAdapterFactory(FactoryName));

            return gatewayCoreFactory.GetApiFactory(FactoryName);

        }

        /// <summary>
        /// Only moves State to SERVICES_CONNECTED; unlike GatewayReady, a failure here is thrown to
        /// the gateway as UnrecoverableErrorException rather than passed to FatalErrorHandler.
        /// </summary>
        public void GatewayServicesLoaded(object sender, EventArgs e)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(MethodBase.GetCurrentMethod().Name);
            }

            try
            {
                LoggerInstance?.LogTrace($"{nameof(GatewayServicesLoaded)} event received");

                // Reports state
                State = AdapterState.SERVICES_CONNECTED;
            }
            catch (Exception exception)
            {
                LoggerInstance?.LogError(exception, $"{nameof(Exception)} occurred in method {nameof(GatewayServicesLoaded)}.");
                throw new UnrecoverableErrorException(
                    $"{nameof(Exception)} occurred in method {nameof(GatewayServicesLoaded)}.");
            }
        }

        public void GatewayReady(object sender, EventArgs e)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(MethodBase.GetCurrentMethod().Name);
            }

            try
            {
                LoggerInstance?.LogTrace($"{nameof(GatewayReady)} event received");

                // Clears any ErrorInfo left by earlier steps before reporting READY.
                ErrorInfo = string.Empty;

                State = AdapterState.READY;

            }
            catch (UnrecoverableErrorException unrecoverable)
            {
                FatalErrorHandler(
                    $"{nameof(UnrecoverableErrorException)} occurred in {Name}.",
                    $"{nameof(GatewayReady)} failed. Cause: {unrecoverable.Message}",
                    unrecoverable);
            }
            catch (Exception exception)
            {
                FatalErrorHandler(
                    $"{nameof(Exception)} occurred in {Name}.",
                    $"{nameof(GatewayReady)} failed. Cause: {exception.Message}", exception);
            }
        }

        /// <summary>
        /// Implement this function to start doing any of the adapters (main) job.
        /// </summary>
        public async void GatewayStart(object sender, EventArgs e)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(MethodBase.GetCurrentMethod().Name);
            }

            // Being async void, no caller can observe a failure after the await, so every
            // exception from the task ends in FatalErrorHandler here.
            try
            {
                LoggerInstance?.LogTrace($"{nameof(GatewayStart)} event received");

                // Runs the web server setup on a thread-pool thread, so the start event returns to
                // the gateway without waiting for netsh and the host.
                await Task.Run(InitializeAdapter).ConfigureAwait(false);
            }
            catch (ArgumentNullException argumentNullException)
            {
                FatalErrorHandler(
                    $"{nameof(ArgumentNullException)} occurred in {Name}.",
                    $"Exception thrown at task creation. Cause: {argumentNullException.Message}", argumentNullException);
            }
            catch (Exception exception)
            {
                FatalErrorHandler(
                    $"{nameof(Exception)} occurred in {Name}.",
                    $"Exception thrown at task creation. Cause: {exception.Message}", exception);
            }
        }

        /// <summary>
        /// Fetches the adapters offering ShowDashboardInfo once, at start, and hands that list to
        /// the web server.
        /// </summary>
        private void InitializeAdapter()
        {
            try
            {
                var desiredCapabilities = new List<string>
                                          {
                                              DESIRED_CA_CAPABILITY_SHOW_DASHBOARD_INFO
                                          };

                var adapters = mDataSourceServiceApi.GetAdapters(desiredCapabilities);

                // Start web server with found adapters
                StartWebserver(adapters);
            }
            catch (UnrecoverableErrorException unrecoverable)
            {
                FatalErrorHandler(
                    $"{nameof(UnrecoverableErrorException)} occurred in {Name}.",
                    $"{nameof(InitializeAdapter)} failed. Cause: {unrecoverable.Message}", unrecoverable);
            }
            catch (Exception exception)
            {
                FatalErrorHandler(
                    $"{nameof(Exception)} occurred in {Name}.",
                    $"{nameof(InitializeAdapter)} failed. Cause: {exception.Message}", exception);
            }
        }

        /// <summary>
        /// Order matters: old netsh reservations and certificate bindings are removed before new
        /// ones are added, and access control is set on the access object before the host starts
        /// serving requests.
        /// </summary>
        private void StartWebserver(IList<IAdapter> desiredAdapters)
        {
            string protocol = "https";

            try
            {


                LoggerInstance.LogTrace("about to enable HTTPS");
                CleanupHttps();
                SetupHttps();

                // Disable error traces, in order to avoid them propagating to the outside (19.1 and up)

                StaticConfiguration.DisableErrorTraces = true;

                // CreateAutomatically lets Nancy register URL reservations itself when needed;
                // EnableClientCertificates turns on Nancy's client certificate support.
                var config = new HostConfiguration
                {
                    UrlReservations =
                        {
                            CreateAutomatically = true
                        },
                    EnableClientCertificates = true,
                };

                // Create and configure access control

                ((DataLinkAdapterAccess)mLocalApiFactory.GetApiImplementation<IGatewayAccess>()).AccessControl = CreateAccessControl();

                // The access control set just above goes onto the object returned by the local
                // factory, and that cast throws InvalidCastException if it is another type, which
                // the catch turns into a fatal error.
                var bootstrapper = new DataLinkAdapterBootstrapper(desiredAdapters, AssemblyDirectory ?? "", MaxClients, MaxRequests);

                var uri = new Uri(protocol + "://localhost:" + PortNumber + "/");

                LoggerInstance.LogTrace("Starting webserver: " + uri);

                mHost = new NancyHost(bootstrapper, config, uri);

                // RUNNING is reported before Start, so a Start failure moves State on to
                // FATAL_ERROR_OCCURED through the catch below.
                State = AdapterState.RUNNING;

                mHost.Start();

            }
            catch (HttpListenerException httpListenerException)
            {
                // HttpListenerException is handled on its own so the help text names the
                // configured port.
                FatalErrorHandler(
                    $"{nameof(HttpListenerException)} occurred in {Name}.",
                    $"{Name}, Starting webserver failure, check if port:{PortNumber} is free to use : {httpListenerException.Message}",
                     httpListenerException);
            }
            catch (Exception exception)
            {
                FatalErrorHandler(
                    $"{nameof(Exception)} occurred in {Name}.",
                    $"{Name}, Starting webserver failure: {exception.Message}", exception);
            }
        }

        /// <summary>
        /// Each call builds a new DefaultAccessControl that audits through AuditLogger and loads
        /// its users from the same .dll.config that holds the settings.
        /// </summary>
        private static IAccessControl CreateAccessControl()
        {
            var ac = new DefaultAccessControl(new AuditLogger(), SessionLifeTime);

            var sDataLinkAdapterConfigFile =
                Path.Combine(AssemblyDirectory, "DataLinkAdapter.dll.config");

            UserConfiguration.CreateUsers(ac, sDataLinkAdapterConfigFile);

            return ac;
        }

        /// <summary>
        /// Publishes only the IGatewayAccess implementation; before Initialize mLocalApiFactory is
        /// null and the list is empty.
        /// </summary>
        public IList<IGatewayCoreGeneralApi> GetPublishedApi()
        {
            var publishedApis = new List<IGatewayCoreGeneralApi>();

            var iViewAccess =
                mLocalApiFactory?.GetApiImplementation<IGatewayAccess>();
            if (iViewAccess != null)
            {
                publishedApis.Add(iViewAccess);
            }

            return publishedApis;
        }

        public IList<string> GetCapabilities()
        {
            return mCapabilities;
        }

        /// <summary>
        /// Backed by the static DataLinkAdapterFactory.FactoryName, so every instance of this
        /// adapter shares the value.
        /// </summary>
        public string FactoryName
        {
            get => DataLinkAdapterFactory.FactoryName;
            private set => DataLinkAdapterFactory.FactoryName = value;
        }

        /// <summary>
        /// Get the name of the gateway contract which this Adapter does respect.
        /// </summary>
        public string ContractName => ADAPTER_CONTRACT_NAME;

        /// <summary>
        /// Is it's name . Used by Gateway for registrering in registry.
        /// </summary>
        public string Name => ADAPTER_NAME;

        public string GetInformation => string.Empty;

        /// <summary>
        /// Get the Adapter current state.
        /// </summary>
        public AdapterState State
        {
            get => mState;
            // StateChanged fires only on a real change, with the new and previous states captured
            // before mState is overwritten. Handlers run on the thread that set State, including
            // the worker thread used by GatewayStart.
            set
            {
                if (value != mState)
                {
                    var stateEventArgs =
                        new AdapterStateChangedEventArgs(ADAPTER_NAME, value, mState);
                    mState = value;
                    StateChanged?.Invoke(this, stateEventArgs);
                }
            }
        }
        private AdapterState mState;

        public string ErrorInfo { get; set; }

        /// <summary>
        /// Event that is triggered when the Adapters' state changes.
        /// </summary>
        public event EventHandler<AdapterStateChangedEventArgs> StateChanged;

        #endregion

        #region Methods around enabling HTTPS

        /// <summary>
        /// Failures are logged but not thrown, so StartWebserver goes on to start the host even
        /// when a netsh step returned an error.
        /// </summary>
        private void SetupHttps()
        {
            // collect the return strings and return codes (for debugging)
            string stdoutURLACL;
            string stderrURLACL;
            string stdoutSSLCERT;
            string stderrSSLCERT;

            // Create "url reservation" for port and protocol
            var returncodeURLACL = ExecuteCommand("netsh http add urlacl url=https://+:" + PortNumber + "/ user=Everyone", out stdoutURLACL, out stderrURLACL);

            // Add the binding for the ssl certificate.

            var returncodeSSLCERT = ExecuteCommand("netsh http add sslcert ipport=0.0.0.0:" + PortNumber + " certhash=" + CertFingerprint + " appid=" + CertAppid, out stdoutSSLCERT, out stderrSSLCERT);

            // Exit code 0 from netsh counts as success; each nonzero result logs its code, stdout
            // and stderr.
            if (returncodeURLACL == 0 && returncodeSSLCERT == 0)
            {
                LoggerInstance.LogTrace("HTTPS enabled");
            }

            if (returncodeURLACL != 0)
            {
                LoggerInstance.LogError("Failed to enable HTTPS --- URLACL not possible to ADD, see following log statements for more information");
                LoggerInstance.LogError("netsh add urlacl, result: " + returncodeURLACL);
                LoggerInstance.LogError("netsh add urlacl, stdout: " + stdoutURLACL);
                LoggerInstance.LogError("netsh add urlacl, stderr: " + stderrURLACL);
            }

            if (returncodeSSLCERT != 0)
            {
                LoggerInstance.LogError("Failed to enable HTTPS --- SSLCERT not possible to ADD, see following log statements for more information");
                LoggerInstance.LogError("netsh add sslcert, result: " + returncodeSSLCERT);
                LoggerInstance.LogError("netsh add sslcert, stdout: " + stdoutSSLCERT);
                LoggerInstance.LogError("netsh add sslcert, stderr: " + stderrSSLCERT);
            }
        }

        /// <summary>
        /// Removes the http and https reservations and the certificate binding for the current port
        /// and ignores the results, so an entry that is already absent does not stop the start.
        /// </summary>
        private static void CleanupHttps()
        {
            string stdout;
            string stderr;

            // remove the http and https url reservations

            ExecuteCommand("netsh http delete urlacl url=http://+:" + PortNumber + "/", out stdout, out stderr);
            ExecuteCommand("netsh http delete urlacl url=https://+:" + PortNumber + "/", out stderr, out stdout);

            // remove the sslcert -- 
            ExecuteCommand("netsh http delete sslcert ipport=0.0.0.0:" + PortNumber, out stdout, out stderr);

        }

        /// <summary>
        /// Runs the command through cmd /c in a hidden window, waits for it to exit, then reads
        /// both redirected streams and returns the process exit code.
        /// </summary>
        private static int ExecuteCommand(string command, out string stdout, out string stderr)
        {
            var processInfo = new ProcessStartInfo("cmd.exe", "/c " + command)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            var process = Process.Start(processInfo);

            process.WaitForExit();
            stdout = process.StandardOutput.ReadToEnd();
            stderr = process.StandardError.ReadToEnd();

            var exitCode = process.ExitCode;
            process.Close();
            return exitCode;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Returns true if obj has been Dispose()'ed, false otherwise.
        /// </summary>
        protected bool IsDisposed
        {
            get
            {
                lock (mLock)
                {
                    return mDisposed;
                }
            }
        }
        private bool mDisposed;


        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing,
        /// or resetting expensive resources, or performs cleanup operations.
        /// </summary>
        /// <remarks>Do not make this method virtual. 
        /// A derived class should not be able to override this method.</remarks>
        /// <seealso cref="Dispose(bool)"/>
        public void Dispose()
        {
            // An explicit Dispose also unregisters the factory; suppressing finalization stops the
            // finalizer from running a second, partial dispose.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the core resources.
        /// </summary>
        /// <remarks>Called from Dispose() when disposing is true, otherwise it is called
        /// from the finalizer (Finalize).</remarks>
        protected virtual void Dispose(bool disposing)
        {
            // Both paths stop the host, but the API factory is unregistered only from Dispose,
            // never from the finalizer. mDisposed is set last, so if unregistering throws, the
            // instance stays undisposed and a later Dispose repeats the cleanup with mHost already
            // null.
            lock (mLock)
            {
                if (!IsDisposed)
                {
                    mHost?.Stop();
                    mHost?.Dispose();
                    mHost = null;

                    if (disposing)
                    {
                        UnregisterAPIFactory();
                    }

                    mDisposed = true;
                }
            }
        }

        /// <summary>
        /// Removes the factory registered under the static FactoryName; an exception is logged at
        /// trace level and rethrown to the Dispose caller.
        /// </summary>
        private void UnregisterAPIFactory()
        {
            try
            {
                var factory = GatewayCoreAbstractApiFactory.UniqueInstance;
                factory.UnregisterApiFactory(DataLinkAdapterFactory.FactoryName);
            }
            catch (Exception exception)
            {
                LoggerInstance?.LogTrace(exception, "UnregisterAPIFactory");
                throw;
            }
        }

        ~DataLinkAdapterAdapter()
        {
            Dispose(false);
        }

        #endregion

    }
}
