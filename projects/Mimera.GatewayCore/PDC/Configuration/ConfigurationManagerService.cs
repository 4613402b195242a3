using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.GatewayLogger;
using Mimera.GatewayCore.PDC.Admin;
using Mimera.GatewayCore.PDC.Client;
using Mimera.GatewayCore.PDC.Component;
using Mimera.GatewayCore.PDC.DataSource;
using Mimera.GatewayCore.PDC.Exceptions;
using Mimera.GatewayCoreConfiguration;
using Mimera.GatewayCoreConfiguration.Deployment;
using Microsoft.Extensions.Logging;

namespace Mimera.GatewayCore.PDC.Configuration
{
    /// <summary>
    /// Security class to control access to a configuaration file of a collection of application settings for an application.
    /// </summary>
    public class ConfigurationManagerService : IConfigurationManagerService
    {
        #region Private

        /// <summary>
        /// The run log is used for request-time operations, such as information and adapter
        /// configuration. The core log is used for startup, deployment and event log handling.
        /// </summary>
        private static readonly ILogger mRunLog = GatewayLogger.Logger.CreateRunLogger(typeof(ConfigurationManagerService));
        private static readonly ILogger mCoreLog = GatewayLogger.Logger.CreateCoreLogger(typeof(ConfigurationManagerService));

        /// <summary>
        /// Dictionary containing state transition timer default values. Default values are used if they are not set in app.config.
        /// </summary>
        private readonly Dictionary<string, int> mTransitionTimerDefaultValue = new Dictionary<string, int>
        {
            { "BroadcastSuccessTimeout", 15000 },
            { "TransitionToTerminateTimeout", 10000 }
        };

        private const string StateTransitionTimeoutsSection = "StateTransitionTimeouts";

        /// <summary>
        /// Set only by Initialize. Methods that resolve services through it fail before then, and
        /// their catch blocks turn that into null, false or a wrapped exception.
        /// </summary>
        private IServicesHandler mServicesHandler;

        private bool mDisposed;

        /// <summary>
        /// Gets or sets the deployment items.
        /// </summary>
        /// <value>
        /// The deployment items.
        /// </value>
        private IList<IDeploymentItem> DeploymentItems { get; set; }

        /// <summary>
        /// Returns true if the gateway has deployment items.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this gateway has deployment items; otherwise, <c>false</c>.
        /// </value>
        private bool HasDeploymentItems { get { return !GatewayDeploymentUtility.DeploymentItems.Count.Equals(0); } }

        /// <summary>
        /// Gets or sets the name of the event log source.
        /// </summary>
        /// <value>
        /// The name of the event log source.
        /// </value>
        private static string EventLogSourceName { get; set; }

        public static string EventLogName { get; set; }

        #endregion

        #region Public

        /// <summary>
        /// Gets the gateway data path.
        /// </summary>
        /// <value>
        /// The gateway data path.
        /// </value>
        public static string DataDirectoryPath { get { return ConfigurationSettings[DeploymentSetting.DataDirectory]; } }

        /// <summary>
        ///  Gets the executing assembly name of the gateway component.
        /// </summary>
        /// <value>
        /// The execution assembly name.
        /// </value>
        public static string ExecutingAssemblyName { get { return ConfigurationSettings[DeploymentSetting.ExecutingAssembly]; } }

        /// <summary>
        /// Appended to GetInformation output as a composite format string, so literal braces must
        /// be doubled.
        /// </summary>
        public static string ProductInformation { get; set; }

        /// <summary>
        /// Must be assigned before Initialize. DataDirectoryPath and ExecutingAssemblyName throw
        /// KeyNotFoundException if their key is absent.
        /// </summary>
        public static IDictionary<DeploymentSetting, string> ConfigurationSettings { get; set; }

        /// <summary>
        /// Deployment Utility
        /// </summary>
        public IDeploymentUtility GatewayDeploymentUtility { get; private set; }

        /// <summary>
        /// Gets or sets GatewayCoreConfigurator
        /// </summary>
        private static IGatewayCoreConfigurator GatewayCoreConfigurator { get; set; }

        /// <summary>
        /// Service transition timeout values.
        /// </summary>
        public Dictionary<StateTransitionTimeoutType, int> StateTransitionTimeouts { get; private set; }

        /// <summary>
        /// Gets the Gateway Core name. The returned value shall be used to provide ProductInfo.
        /// </summary>
        /// <exception cref="Exception">Can throw an exception.</exception>
        public static string CoreName
        {
            get
            {
                try
                {
                    // GetExecutingAssembly is the assembly containing this class, not the
                    // application's entry assembly.
                    return Assembly.GetExecutingAssembly().GetName().Name;
                }
                catch (Exception ex)
                {
                    mCoreLog.LogError($"An {nameof(Exception)} was thrown in property {nameof(CoreName)}. Cause: {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the Gateway Core version. The returned value shall be used to provide ProductInfo.
        /// </summary>
        /// <exception cref="Exception">Can throw an exception.</exception>
        public static string CoreVersion
        {
            get
            {
                try
                {
                    return Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                catch (Exception ex)
                {
                    mCoreLog.LogError($"An {nameof(Exception)} was thrown in property {nameof(CoreVersion)}. Cause: {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Method to create the event source.
        /// </summary>
        public static void CreateEventSources()
        {
            try
            {
                // This depends on GetEventLogSettings having run first; otherwise
                // EventLogSourceName is empty and only a warning is logged.
                if (!string.IsNullOrEmpty(EventLogSourceName))
                {
                    // Querying or creating event sources can require administrative rights. Any
                    // such exception is caught below and logged rather than thrown.
                    if (!EventLog.SourceExists(EventLogSourceName))
                    {
                        if (!string.IsNullOrEmpty(EventLogName))
                        {
                            string logName = EventLog.LogNameFromSourceName(EventLogSourceName, Environment.MachineName);

                            // if logName is not empty and does not match the given logName, e.g. source mapping has changed, delete the source
                            // before creating a new one with the new logName. If this is not done, the source does not show up under the
                            // new logName in the event viewer.
                            if (!string.IsNullOrEmpty(logName) && logName != EventLogName)
                            {
                                EventLog.DeleteEventSource(EventLogSourceName, Environment.MachineName);
                            }
                            EventLog.CreateEventSource(EventLogSourceName, EventLogName);
                            mCoreLog?.LogInformation($"Event log source '{EventLogSourceName}' created for event log '{EventLogName}'.");
                        }
                        else
                        {
                            mCoreLog?.LogError($"Event log source '{EventLogSourceName}' not created. Cause: event log name is not set.");
                        }
                    }
                    else
                    {
                        mCoreLog?.LogDebug($"Reuse of existing event log source '{EventLogSourceName}'.");
                    }
                }
                else
                {
                    mCoreLog?.LogWarning($"Event log source for 'Gateway Core' is not set.");
                }
            }
            catch (Exception ex)
            {
                mCoreLog?.LogError(0, ex, $"Unable to create event log sources for 'Gateway Core'.");
            }
        }

        /// <summary>
        /// Method to get the event log settings.
        /// </summary>
        public static void GetEventLogSettings()
        {
            try
            {
                var reader = new AppSettingsReader();
                string prefix = reader.GetValue("ServiceEventLogPrefix", typeof(string)) as string;
                string suffix = reader.GetValue("ServiceEventLogSuffix", typeof(string)) as string;
                // For prefix "A" and suffix "B", EventLogName becomes "A B". A missing key makes
                // AppSettingsReader throw InvalidOperationException, which leaves both names
                // unset.
                EventLogName = $"{prefix} {suffix}";
                // The trailing space is part of the source name. Changing it registers and looks
                // up a different event source.
                EventLogSourceName = $"{prefix} Gateway Core ";
            }
            catch (InvalidOperationException ex)
            {
                mCoreLog?.LogWarning($"Unable to get event log settings for 'Gateway Core'. Cause: {ex.Message}");
            }
            catch (Exception ex)
            {
                mCoreLog?.LogError(0, ex, $"Unable to get event log settings for 'Gateway Core'.");
            }
        }

        /// <summary>
        ///  Method to write to the event log.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="type">Type of event log entry that is written.</param>
        public static void WriteToEventLog(string message, EventLogEntryType type)
        {
            try
            {
                // Every message goes to the core log regardless of whether the event source
                // exists.
                if (type == EventLogEntryType.Error)
                {
                    mCoreLog?.LogError(message);
                }
                else if (type == EventLogEntryType.Warning)
                {
                    mCoreLog?.LogWarning(message);
                }
                else
                {
                    mCoreLog?.LogInformation(message);
                }

                // The event log entry is written only when the source is registered. Failures here
                // are logged rather than thrown.
                if (EventLog.SourceExists(EventLogSourceName))
                {
                    EventLog.WriteEntry(EventLogSourceName, message, type);
                }
            }
            catch (Exception eventLogEX)
            {
                mCoreLog?.LogError($"Could not write to event log: {eventLogEX.Message}");
            }
        }

        /// <summary>
        /// Determine if the gateway application is running in debug mode.
        /// </summary>
        /// <returns></returns>
        private static bool GrantDeveloperCertificate()
        {
            Assembly executingAssembly = Assembly.GetEntryAssembly();
            // GetEntryAssembly can return null, for example under an unmanaged host; that case is
            // treated as not Debug. The comparison with "Debug" ignores case.
            bool isDebugMode = executingAssembly != null && executingAssembly.GetCustomAttributes<AssemblyConfigurationAttribute>()
                .Any(attribute => string.Equals(attribute.Configuration, "Debug", StringComparison.InvariantCultureIgnoreCase));

            if (isDebugMode)
            {
                // Write message to core event log, since Gateway Core event source not defined.
                WriteToEventLog($"Gateway Core {CoreVersion} found DEBUG executable: Libraries signed with developer certificates will be approved.",
                    EventLogEntryType.Warning);
            }
            return isDebugMode;
        }

        /// <summary>
        /// Create the GatewayCore Configurator.
        /// </summary>
        private void CreateConfigurator()
        {
            try
            {
                // The configurator is static, so only the first instance to run Initialize creates
                // and deploys it. An instance that returns here does not assign its own
                // GatewayDeploymentUtility.
                if (GatewayCoreConfigurator != null)
                {
                    mCoreLog.LogWarning($"{nameof(CreateConfigurator)} - Gateway Core Configurator already exists.");
                    return;
                }

                // GrantDeveloperCertificate runs before the constructor. In a Debug entry assembly
                // it also writes a warning to the event log.
                GatewayCoreConfigurator = new GatewayCoreConfigurator(GrantDeveloperCertificate());

                // Initialize before deploy.
                GatewayCoreConfigurator.Initialize();

                //Deploy
                GatewayCoreConfigurator.Deploy(ConfigurationSettings);
                // The deployment utility is taken from the configurator only after Deploy, so it
                // reflects the deployed items.
                GatewayDeploymentUtility = GatewayCoreConfigurator.GatewayDeploymentUtility;
            }
            catch (Exception ex)
            {
                throw new GatewayConfigurationException(
                    $"{nameof(CreateConfigurator)}(): An exception was thrown.", mCoreLog, logLevel: LogLevel.Critical, ex);
            }
        }

        #endregion

        #region IConfigurationManagerService Interface

        #region General Methods

        /// <summary>
        /// Creation of the deployment information for the configurationManager.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Object has been disposed.</exception>
        /// <exception cref="Exception">Can throw an exception.</exception>
        public void Initialize(IServicesHandler serviceHandler)
        {
            // This check is outside the try, so ObjectDisposedException reaches the caller
            // unwrapped. Other failures are wrapped as GatewayConfigurationException.
            if (IsDisposed) { throw new ObjectDisposedException($"{nameof(ConfigurationManagerService)}.{nameof(Initialize)}()"); }

            try
            {
                //Setting service handler
                mServicesHandler = serviceHandler;

                // Get state transition timeouts from app.conf
                GetStateTransitionTimeouts();

                // Create the configurator and load and deploy the appropriate deployment items.
                CreateConfigurator();
            }
            catch (Exception ex)
            {
                throw new GatewayConfigurationException(
                    $"{nameof(Initialize)}(): An exception was thrown.", mCoreLog, logLevel: LogLevel.Critical, ex);
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// This property gets a value indicating whether this instance has been disposed.
        /// </summary>
        protected bool IsDisposed { get { lock (LockDispose) { return mDisposed; } } }

        /// <summary>
        /// Gets the dispose lock.
        /// </summary>
        /// <value>
        /// The dispose lock.
        /// </value>
        protected object LockDispose { get; } = new object();

        /// <summary>
        /// Dispose method for this service (and all services it has instantiated).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because the explicit Dispose already released the
            // managed members.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor disposes.
        /// </summary>
        ~ConfigurationManagerService()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose method.
        /// </summary>
        /// <param name="disposing">Dispose if true.</param>
        protected virtual void Dispose(bool disposing)
        {
            lock (LockDispose)
            {
                // IsDisposed takes LockDispose again. Monitor locks are reentrant on the same
                // thread, so this nested lock does not deadlock.
                if (!IsDisposed)
                {
                    // From the finalizer, disposing is false, so managed members are left alone
                    // and only the flag below is set.
                    if (disposing)
                    {
                        DeploymentItems?.Clear();
                        DeploymentItems = null;

                        // Because GatewayCoreConfigurator is static, disposing any instance
                        // disposes and clears the configurator shared by all instances. The next
                        // CreateConfigurator call on any instance then builds a new one.
                        GatewayCoreConfigurator?.Dispose();
                        GatewayCoreConfigurator = null;
                    }
                }
            }

            mDisposed = true;
        }

        #endregion

        /// <summary>
        /// Get the Gateway Information.
        /// </summary>
        /// <returns>Gateway Information.</returns>
        public string GetInformation()
        {
            StringBuilder sb;

            // Create Product Information for the Gateway Core.
            try
            {
                // The disposed check is inside the try, so a disposed instance makes this method
                // log and return an empty string instead of throwing.
                if (IsDisposed) { throw new ObjectDisposedException($"{nameof(ConfigurationManagerService)}.{nameof(GetInformation)}()"); }
                mRunLog.LogDebug($"{nameof(GetInformation)}(): Request to create Product Information.");

                sb = new StringBuilder("<Information>");

                // Interpolation runs first, and the resulting text is then parsed as a format
                // string with no arguments.
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    $"<Gateway name=\"{CoreName}\" version=\"{CoreVersion}\" />");
                // ProductInformation is used as a composite format string. Braces in it are read
                // as format items, so an unmatched '{' throws FormatException, and a null value
                // throws ArgumentNullException. Either way this method returns an empty string.
                sb.AppendFormat(CultureInfo.InvariantCulture, ProductInformation);

            }
            catch (Exception ex)
            {
                mRunLog.LogError($"{nameof(GetInformation)}(): Failed to create Product Information (Gateway Core). Cause: {ex.Message}");
                return string.Empty;
            }

            // Create Product Information for deployment items.
            try
            {
                //Get the Information from each deployed item
                sb.Append(GetDeploymentInformation());
                sb.Append("</Information>");
                // The indexer throws KeyNotFoundException if ExecutingAssembly is not in
                // ConfigurationSettings. The already built XML is then discarded and an empty
                // string is returned.
                mRunLog.LogInformation($"{nameof(GetInformation)}(): Product Information successfully created for {ConfigurationSettings[DeploymentSetting.ExecutingAssembly]}.");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                mRunLog.LogError($"{nameof(GetInformation)}(): Failed to create Product Information for deployed items. Cause: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        ///  Get the Deployment Information
        /// </summary>
        /// <returns>DeploymentInformation from the Gateway</returns>
        private string GetDeploymentInformation()
        {
            try
            {
                mRunLog.LogDebug($"{nameof(GetDeploymentInformation)}(): start retrieving information from deploy items.");
                // The four tasks add concurrently, hence ConcurrentBag. Its enumeration order is
                // unspecified, so the order of the adapter blocks inside <DeploymentItems> can
                // differ between calls.
                ConcurrentBag<string> infoCollection = new ConcurrentBag<string>();
                List<Task> tasks = new List<Task>();

                Task infoTaskAdmin = Task.Run(() =>
                {
                    // GatewayDeploymentUtility may be null here, in which case null is passed to
                    // GetAdapterInformation. mServicesHandler must already be set by Initialize.
                    var Items = GatewayDeploymentUtility?.GetDeploymentItemByItem(GatewayItem.AdminAdapter);
                    var adapter = mServicesHandler.GetService<IAdminAdapterService>();
                    string infoAdminAdapter = adapter.GetAdapterInformation(Items);
                    infoCollection.Add(infoAdminAdapter);
                    mRunLog.LogDebug($"Retrieved information from {GatewayItem.AdminAdapter} service.");
                });
                tasks.Add(infoTaskAdmin);

                Task infoTaskClient = Task.Run(() =>
                {
                    var Items = GatewayDeploymentUtility?.GetDeploymentItemByItem(GatewayItem.ClientAdapter);
                    var adapter = mServicesHandler.GetService<IClientAdapterService>();
                    string infoClientAdapter = adapter.GetAdapterInformation(Items);
                    infoCollection.Add(infoClientAdapter);
                    mRunLog.LogDebug($"Retrieved information from {GatewayItem.ClientAdapter} service.");
                });
                tasks.Add(infoTaskClient);

                Task infoTaskDataSource = Task.Run(() =>
                {
                    var Items = GatewayDeploymentUtility?.GetDeploymentItemByItem(GatewayItem.DataSourceAdapter);
                    var adapter = mServicesHandler.GetService<IDataSourceAdapterService>();
                    string infoDataSourceAdapter = adapter.GetAdapterInformation(Items);
                    infoCollection.Add(infoDataSourceAdapter);
                    mRunLog.LogDebug($"Retrieved information from {GatewayItem.DataSourceAdapter} service.");
                });
                tasks.Add(infoTaskDataSource);

                Task infoTaskComponent = Task.Run(() =>
                {
                    var Items = GatewayDeploymentUtility?.GetDeploymentItemByItem(GatewayItem.Component);
                    var adapter = mServicesHandler.GetService<IComponentManagerService>();
                    string infoComponent = adapter.GetComponentInformation(Items);
                    infoCollection.Add(infoComponent);
                    mRunLog.LogDebug($"Retrieved information from {GatewayItem.Component} service.");
                });
                tasks.Add(infoTaskComponent);

                try
                {
                    // This blocks the calling thread until all four tasks finish; there is no
                    // timeout. A faulted task surfaces as AggregateException, which is only logged
                    // here. The status check below then decides the outcome.
                    Task.WhenAll(tasks.ToArray()).Wait();
                }
                catch (AggregateException ex)
                {
                    mRunLog.LogError($"{nameof(GetDeploymentInformation)}: An exception was thrown retrieving information from deploy items. Cause: {ex.Message}");
                }

                // The literal 4 must match the number of tasks added above. Adding or removing a
                // task requires changing it.
                if (tasks.Count.Equals(4) && tasks.Count(x => x.Status == TaskStatus.Faulted) == 0)
                {
                    StringBuilder sb = new StringBuilder("<DeploymentItems>");
                    foreach (string info in infoCollection)
                    {
                        sb.Append(info);
                    }

                    sb.Append("</DeploymentItems>");//Add closing tag
                    mRunLog.LogDebug($"{nameof(GetDeploymentInformation)}: successfully retrieved information from deploy items.");
                    return sb.ToString();
                }
                else
                {
                    // This exception is caught by the outer catch below and wrapped again, so it
                    // is logged twice.
                    throw new GatewayConfigurationException(
                        $"{nameof(GetDeploymentInformation)}(): failed to retrieve information from deploy items. Cause: A task spawned threw an exception.",
                        mCoreLog, logLevel: LogLevel.Critical);
                }
            }
            catch (Exception ex)
            {
                mRunLog.LogError($"{nameof(GetDeploymentInformation)}(): An exception was thrown retrieving information from deploy items. Cause: {ex.Message}");
                throw new GatewayConfigurationException(
                    $"{nameof(GetDeploymentInformation)}(): An exception was thrown retrieving information from deploy items.", mCoreLog, logLevel: LogLevel.Critical, ex);
            }
        }

        #endregion

        #region Configuration Item
        #region DataSource Adapter

        /// <summary>
        /// Get the properties for a specified data source adapter.
        /// </summary>
        /// <param name="adapterName">Adapter name.</param>
        /// <returns>ConfigItem with container containing adapter property items; otherwise, null.</returns>
        public ConfigItem GetDataSourceAdapterConfiguration(string adapterName)
        {
            try
            {
                if (IsDisposed) { throw new ObjectDisposedException($"{nameof(ConfigurationManagerService)}.{nameof(GetDataSourceAdapterConfiguration)}()"); }

                // Returns null when the instance is disposed, the adapter is not found, or
                // anything throws; the cause is only logged. The same holds for the other
                // Get*AdapterConfiguration methods.
                return mServicesHandler.GetService<IDataSourceAdapterService>().GetAdapter(adapterName)?.GetConfiguration();
            }
            catch (Exception ex)
            {
                mRunLog.LogError(
                    $"An {nameof(Exception)} was thrown in method {nameof(GetDataSourceAdapterConfiguration)}. Cause: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Updates configuration values for the named adapter with the values in the given collection.
        /// </summary>
        /// <param name="adapterName">Adapter name.</param>
        /// <param name="configItem">The properties ConfigItem to update the adapter with.</param>
        /// <returns>true is updated; otherwise, false.</returns>
        public bool SetDataSourceAdapterConfiguration(string adapterName, ConfigItem configItem)
        {
            try
            {
                if (IsDisposed) { throw new ObjectDisposedException($"{nameof(ConfigurationManagerService)}.{nameof(SetDataSourceAdapterConfiguration)}()"); }

                var adapter = mServicesHandler.GetService<IDataSourceAdapterService>().GetAdapter(adapterName);
                // False covers an unknown adapter, a rejected configuration, disposal and any
                // exception, so callers cannot tell these apart.
                return adapter != null && adapter.SetConfiguration(configItem);
            }
            catch (Exception ex)
            {
                mRunLog.LogError(
                    $"An {nameof(Exception)} was thrown in method {nameof(SetDataSourceAdapterConfiguration)}. Cause: {ex.Message}");
                return false;
            }
        }

        #endregion

        #region Client Adapter

        /// <summary>
        /// Get the properties for a specified client adapter.
        /// </summary>
        /// <param name="adapterName">Adapter name.</param>
        /// <returns>Collection of adapter property items, if exist; otherwise, null.</returns>
        public ConfigItem GetClientAdapterConfiguration(string adapterName)
        {
            try
            {
                if (IsDisposed) { throw new ObjectDisposedException($"{nameof(ConfigurationManagerService)}.{nameof(GetClientAdapterConfiguration)}()"); }

                return mServicesHandler.GetService<IClientAdapterService>().GetAdapter(adapterName)?.GetConfiguration();
            }
            catch (Exception ex)
            {
                mRunLog.LogError(
                    $"An {nameof(Exception)} was thrown in method {nameof(GetClientAdapterConfiguration)}. Cause: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Updates configuration values for the named adapter with the values in the given collection.
        /// </summary>
        /// <param name="adapterName">Adapter name.</param>
        /// <param name="configItem">The properties ConfigItem to update the adapter with.</param>
        /// <returns>true is updated; otherwise, false.</returns>
        public bool SetClientAdapterConfiguration(string adapterName, ConfigItem configItem)
        {
            try
            {
                if (IsDisposed) { throw new ObjectDisposedException($"{nameof(ConfigurationManagerService)}.{nameof(SetClientAdapterConfiguration)}()"); }

                var adapter = mServicesHandler.GetService<IClientAdapterService>().GetAdapter(adapterName);
                return adapter != null && adapter.SetConfiguration(configItem);
            }
            catch (Exception ex)
            {
                mRunLog.LogError(
                    $"An {nameof(Exception)} was thrown in method {nameof(SetClientAdapterConfiguration)}. Cause: {ex.Message}");
                return false;
            }
        }

        #endregion

        #region Admin Adapter

        /// <summary>
        /// Get the properties for a specified admin adapter.
        /// </summary>
        /// <param name="adapterName">Adapter name.</param>
        /// <returns>Collection of adapter property items, if exist; otherwise, null.</returns>
        public ConfigItem GetAdminAdapterConfiguration(string adapterName)
        {
            try
            {
                if (IsDisposed) { throw new ObjectDisposedException($"{nameof(ConfigurationManagerService)}.{nameof(GetAdminAdapterConfiguration)}()"); }

                return mServicesHandler.GetService<IAdminAdapterService>().GetAdapter(adapterName)?.GetConfiguration();
            }
            catch (Exception ex)
            {
                mRunLog.LogError(
                    $"An {nameof(Exception)} was thrown in method {nameof(GetAdminAdapterConfiguration)}. Cause: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Updates configuration values for the named adapter with the values in the given collection.
        /// </summary>
        /// <param name="adapterName">Adapter name.</param>
        /// <param name="configItem">The properties ConfigItem to update the adapter with.</param>
        /// <returns>true is updated; otherwise, false.</returns>
        /// <exception cref="Exception">Can throw an exception.</exception>
        public bool SetAdminAdapterConfiguration(string adapterName, ConfigItem configItem)
        {
            try
            {
                if (IsDisposed) { throw new ObjectDisposedException($"{nameof(ConfigurationManagerService)}.{nameof(SetAdminAdapterConfiguration)}()"); }

                var adapter = mServicesHandler.GetService<IAdminAdapterService>().GetAdapter(adapterName);
                return adapter != null && adapter.SetConfiguration(configItem);
            }
            catch (Exception ex)
            {
                mRunLog.LogError(
                    $"An {nameof(Exception)} was thrown in method {nameof(SetAdminAdapterConfiguration)}. Cause: {ex.Message}");
                return false;
            }
        }

        #endregion

        #region Configuration Methods


        public ConfigItem GetConfiguration()
        {
            try
            {
                if (IsDisposed) { throw new ObjectDisposedException($"{nameof(ConfigurationManagerService)}.{nameof(GetDataSourceAdapterConfiguration)}()"); }
                // Always returns a new, empty ConfigItem while the instance is not disposed.
                return new ConfigItem();
            }
            catch (Exception ex)
            {
                mRunLog.LogError(
                    $"An {nameof(Exception)} was thrown in method {nameof(SetAdminAdapterConfiguration)}. Cause: {ex.Message}");
                return null;
            }
        }

        public bool SetConfiguration(ConfigItem configItem)
        {
            try
            {
                if (IsDisposed) { throw new ObjectDisposedException($"{nameof(ConfigurationManagerService)}.{nameof(GetDataSourceAdapterConfiguration)}()"); }

                // Always returns false while the instance is not disposed.
                return false;
            }
            catch (Exception ex)
            {
                mRunLog.LogError(
                    $"An {nameof(Exception)} was thrown in method {nameof(SetAdminAdapterConfiguration)}. Cause: {ex.Message}");
                return false;
            }
        }



        /// <summary>
        /// Gets the deployment structure (GateWay core plus deploy items.)
        /// </summary>
        /// <returns>true if success; otherwise false.</returns>
        /// <exception cref="ObjectDisposedException">Object has been disposed.</exception>
        /// <exception cref="NullReferenceException">Can throw an exception.</exception>
        public bool GetDeploymentStructure()
        {
            try
            {
                if (IsDisposed) { throw new ObjectDisposedException($"{nameof(ConfigurationManagerService)}.{nameof(GetDeploymentStructure)}()"); }

                // HasDeploymentItems dereferences GatewayDeploymentUtility. Before a successful
                // Initialize this throws NullReferenceException, which is wrapped below.
                if (HasDeploymentItems)
                {
                    DeploymentItems = GatewayDeploymentUtility.DeploymentItems;
                    return DeploymentItems != null;
                }
                return false;
            }
            catch (Exception ex)
            {
                throw new GatewayConfigurationException(
                       $"{nameof(Exception)} occurred in method {nameof(GetDeploymentStructure)}.", mCoreLog, logLevel: LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Read an application setting key from gateway_core.config file for the given key.
        /// </summary>
        /// <param name="section">Section to read the key from.</param>
        /// <param name="key">Key in gateway_core.config file.</param>
        /// <param name="defaultValue">When no value is found, defaultValue will be returned.</param>
        /// <returns>Value of the key; otherwise string.empty.</returns>
        /// <exception cref="Exception">Can throw an exception.</exception>
        public static string ReadAppSettings(string section, string key, string defaultValue)
        {
            try
            {
                string setting = ConfigurationHandler.GetAppSetting(section, key);
                // Both null and empty settings fall back to defaultValue with a warning.
                // Exceptions from the handler are logged and rethrown unchanged.
                if (!string.IsNullOrEmpty(setting))
                {
                    return setting;
                }

                mCoreLog?.LogWarning($"{nameof(ReadAppSettings)} returned default: '{defaultValue}' reading gateway application setting '{key}' failed.");
                return defaultValue;
            }
            catch (Exception ex)
            {
                mCoreLog?.LogError(0, ex, $"{nameof(Exception)} occurred in method {nameof(ReadAppSettings)} reading gateway application setting '{key}' failed.");
                throw;
            }
        }

        /// <summary>
        /// Check for configuration from given configuration source.
        /// </summary>
        /// <param name="configurationType">ConfigurationType of to get configuration from.</param>
        /// <returns>true is configuration exist; otherwise false.</returns>
        /// <exception cref="ObjectDisposedException">Object has been disposed.</exception>
        public bool HasConfiguration(ConfigurationType configurationType)
        {
            try
            {
                if (IsDisposed) { throw new ObjectDisposedException($"{nameof(ConfigurationManagerService)}.{nameof(HasConfiguration)}()"); }

                // Only ConfigXml can ever report true.
                return configurationType.Equals(ConfigurationType.ConfigXml) && GatewayDeploymentUtility.HasDeploymentItems;
            }
            catch (Exception ex)
            {
                throw new GatewayConfigurationException(
                        $"{nameof(HasConfiguration)}(): An exception was thrown.", mCoreLog, logLevel: LogLevel.Critical, ex);
            }
        }

        /// <summary>
        ///  Get status of performance run.
        /// </summary>
        /// <returns>true if performance run is active; otherwise false.</returns>
        public bool IsPerformanceRunEnabled()
        {
            try
            {
                if (IsDisposed) { throw new ObjectDisposedException($"{nameof(ConfigurationManagerService)}.{nameof(IsPerformanceRunEnabled)}()"); }

                NameValueCollection section = ConfigurationHandler.GetAppCollection("PerformanceRun");
                // ToUpperInvariant makes the test case-insensitive, so "true" and "True" enable
                // it. A value with surrounding spaces, such as " true", does not.
                if (section?["PerformanceRunEnabled"] != null &&
                    string.Equals(section["PerformanceRunEnabled"].ToUpperInvariant(), "TRUE", StringComparison.InvariantCulture))
                {
                    // This warning is written on every call that finds the setting enabled.
                    WriteToEventLog("PerformanceRun is enabled: This setting shall normally be disabled!", EventLogEntryType.Warning);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure reading the section is treated as disabled.
                mCoreLog?.LogWarning(0, ex, $"{nameof(Exception)} occurred in method {nameof(IsPerformanceRunEnabled)}.");
            }
            return false;
        }
        #endregion
        #region Private methods

        /// <summary>
        /// Method to return state transition timeout values defined in app.config.
        /// </summary>
        /// <returns>Task timeout.</returns>
        private void GetStateTransitionTimeouts()
        {
            try
            {
                // Timeouts are loaded once per instance. A repeated Initialize keeps the existing
                // values unless the dictionary is empty.
                if (StateTransitionTimeouts == null || StateTransitionTimeouts.Count == 0)
                {
                    StateTransitionTimeouts = new Dictionary<StateTransitionTimeoutType, int>();

                    NameValueCollection timeouts = ConfigurationHandler.GetAppCollection(StateTransitionTimeoutsSection);
                    if (timeouts != null)
                    {
                        // Enumerating a NameValueCollection yields its keys, not its values.
                        foreach (string timer in timeouts)
                        {
                            // This Enum.TryParse overload is case-sensitive, so a config key must
                            // match the enum member name exactly. Keys that do not parse are
                            // logged and skipped rather than failing startup.
                            if (Enum.TryParse(timer, out StateTransitionTimeoutType timerEnum))
                            {
                                int timeout = GetTransitionTimeout(timeouts, timer);
                                StateTransitionTimeouts.Add(timerEnum, timeout);
                                mCoreLog?.LogDebug($"{nameof(GetStateTransitionTimeouts)} - Transition timer \"{timer}\" set to timeout {timeout}.");
                            }
                            else
                            {
                                mCoreLog?.LogError($"{nameof(GetStateTransitionTimeouts)} - Failed to define transition timer \"{timer}\".");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mCoreLog?.LogError(0, ex, $"{nameof(Exception)} while trying to read transistion timeout from app.config.");
                // Rethrown so Initialize stops and wraps it as a critical configuration error.
                throw;
            }
        }

        /// <summary>
        /// Method to return proper transition timeout values for the provided timeout key.
        /// </summary>
        /// <param name="timeouts">Timeouts from config file.</param>
        /// <param name="timeoutKey">Timeout to get value for.</param>
        /// <returns>Timeout value.</returns>
        private int GetTransitionTimeout(NameValueCollection timeouts, string timeoutKey)
        {
            // Defaults apply only to keys present in the section whose value is not a valid Int32,
            // for example BroadcastSuccessTimeout="abc" or "99999999999" yields 15000. A timer
            // missing from the section gets no entry in StateTransitionTimeouts at all. A negative
            // value such as "-1" parses and is kept as is.
            if (!Int32.TryParse(timeouts[timeoutKey], out int tempTransitionTimeout))
            {
                // This lookup throws KeyNotFoundException for any timer name other than the two
                // listed in mTransitionTimerDefaultValue. That exception is rethrown by
                // GetStateTransitionTimeouts and ends Initialize.
                tempTransitionTimeout = mTransitionTimerDefaultValue[timeoutKey];
            }
            return tempTransitionTimeout;
        }
        #endregion
        #endregion
    }
}
