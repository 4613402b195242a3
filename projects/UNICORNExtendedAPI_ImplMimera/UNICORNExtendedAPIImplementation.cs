using Mimera.UNICORN.Common.Config;
using Mimera.UNICORN.Common.Data;
using Mimera.UNICORN.Common.DataContainers.Curve;
using Mimera.UNICORN.Common.Events.EventArguments;
using Mimera.UNICORN.Common.Exceptions;
using Mimera.UNICORN.Common.Instrument;
using Mimera.UNICORN.Common.Security;
using Mimera.UNICORN.Common.Session;
using Mimera.UNICORN.Common.Utilities;
using Mimera.UNICORN.DMC.Data.KeyValue.Settingshandler;
using Mimera.UNICORN.DMC.Record;
using Mimera.UNICORN.DMC.Session;
using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using GE.Healthcare.UNICORN.PluginAPI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ErrorEventArgs = Mimera.UNICORN.Common.Events.EventArguments.ErrorEventArgs;

namespace UNICORNExtended
{
    /// <summary>
    /// System Data API Implementation class
    /// </summary>
    internal class UNICORNExtendedAPIImplementation : UNICORNExtendedAPI.IUNICORNExtendedAPI, IDisposable
    {
        /// <summary>
        /// Network helper class to see if localhost etc
        /// </summary>
        private NetworkHelper mNetworkHelper;

        /// <summary>
        /// Instance of the session handler
        /// </summary>
        private Mimera.UNICORN.SPDC.Session.ISessionHandler mSessionHandler;

        /// <summary>
        /// Instance of the log message system to log api messages
        /// </summary>
        protected ILogTextMessageAPI Logger;

        /// <summary>
        /// Instance of Unicorn plugin to crate logger
        /// </summary>
        private readonly IUNICORNPlugin mPlugin;

        /// <summary>
        /// Access to our curve data handler instance
        /// </summary>
        private CurveDataHandler mCurveDataHandler;

        /// <summary>
        /// Access to our status data handler instance
        /// </summary>
        private StatusDataHandler mStatusDataHandler;

        /// <summary>
        /// SPDC Instance of current session
        /// </summary>
        private Mimera.UNICORN.SPDC.Session.ISession mSession;

        /// <summary>
        /// Access to our utilization statistic recalculator
        /// </summary>
        private UtilizationStatistics mUtilCalc;

        /// <summary>
        /// Instance of SPDC Session
        /// </summary>
        protected Mimera.UNICORN.SPDC.Session.ISession Session
        {
            // Lazy access: with no session, this runs GetSession, which can block for about two
            // minutes and may still leave the session null.
            get
            {
                if(this.mSession == null)
                {
                    this.GetSession();
                }

                return mSession;
            }

            private set => this.mSession = value;
        }

        /// <summary>
        /// Connection to our session used in events
        /// </summary>
        public IConnection Connection { get; set; }

        /// <summary>
        /// Access to our curve data handler instance
        /// </summary>
        protected CurveDataHandler DataHandlerCurve => mCurveDataHandler;

        /// <summary>
        /// Access to our status data handler instance
        /// </summary>
        protected StatusDataHandler DataHandlerStatus => mStatusDataHandler;

        /// <summary>
        /// Purely for flagging/checking
        /// </summary>
        public bool ExtensionProperlyInitialized { get; set; }

        /// <summary>
        /// To display the availablity of the database connection
        /// </summary>
        private bool mDatabaseAvailability = true;

        /// <summary>
        /// Default constructor of the class.
        /// </summary>
        /// <param name="plugin">UNICORN plugin interface</param>
        public UNICORNExtendedAPIImplementation(IUNICORNPlugin plugin)
        {
            // Construction returns at once because session lookup can block. Callers must check
            // IsUNICORNExtensionReady before relying on the handlers.
            this.mPlugin = plugin;

            // Initialize on a background thread
            Thread t1 = new Thread(this.PreInit);
            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // PreInit returns.
            t1.Start();
        }

        /// <summary>
        /// This Initializes the system before network startup to prevent cleaning stack deadlock lock 
        /// gut issues
        /// </summary>
        private void PreInit()
        {
            // First get the session
            this.GetSession();

            // If we got the session and it is properly initialized, but the connection might inot be
            if(this.Session != null && this.Session.ProperlyInitialized && this.Connection != null)
            {
                // Init our services
                this.StartInit();
            }
            else
            {
                // Cant do anything here
                this.Logger = (AbstractAPIFactory.UniqueInstance.GetAPIFactory() as IPluginAPIFactory)?.GetAPIImplementation<ILogTextMessageAPI>(this.mPlugin);
                // Logger is not set on this path because StartInit never ran, so it is fetched
                // here only to report the failure. Initialization is not retried.
                this.Logger?.LogErrorToUNICORNLog("Unable to get session object, construction of system data plug-in terminated");
            }
        }

        /// <summary>
        /// This initilizes the object based on session
        /// </summary>
        public void StartInit()
        {
            // Any exception during startup is logged and leaves ExtensionProperlyInitialized
            // false.
            try
            {
                // Now get our log strings
                if(AbstractAPIFactory.UniqueInstance.GetAPIFactory() is IPluginAPIFactory API)
                {
                    this.Logger = API.GetAPIImplementation<ILogTextMessageAPI>(this.mPlugin);
                }
                
                Mimera.UNICORN.DMC.Session.ISession dmcSession = this.Session.DmcSession;

                // The database check runs in the background. Until it completes,
                // mDatabaseAvailability keeps its initial true, and the task's result is never
                // awaited.
                if (dmcSession != null)
                {
                    // Use Async initialization for database connection
                    Task.Run(() =>
                        {
                            this.mDatabaseAvailability = dmcSession.CheckDatabaseConnection(0);
                            return this.mDatabaseAvailability;
                        });
                }

                // Set all our handlers up
                if (this.IsUNICORNCompatible && this.Logger != null)
                {
                    // Both handlers and mUtilCalc are created before RegisterListeners, because
                    // the event callbacks use all of them. The ready flag is set last, so
                    // IsUNICORNExtensionReady reports true only once events are hooked up.
                    this.mCurveDataHandler = new CurveDataHandlerNonMapped(this.Logger);
                    this.mStatusDataHandler = new StatusDataHandlerNonMapped(this.Logger);

                    // Initialize our status handler - needs to happen in background
                    this.DataHandlerStatus.Init(this.Session);

                    // Init our curve handler
                    this.DataHandlerCurve.Init(this.Session);

                    // This calculates the utilization
                    this.mUtilCalc = new UtilizationStatistics(this.Session, this.Logger);

                    // Register to listen for our events
                    this.RegisterListeners();

                    // Lets everyone know we are all systems go!
                    this.ExtensionProperlyInitialized = true;
                }
                else // Unicorn not compatible
                {
                    // IsUNICORNCompatible always returns true, so this branch is reached only when
                    // no Logger could be obtained.
                    var version = this.Session.GetConfigurationService().GetSPDCVersion();
                    this.Logger?.LogErrorToUNICORNLog("The UNICORN Extended extension is not compatible with UNICORN version: " + version);
                }
            }
            catch (Exception ex)
            {
                this.Logger?.LogErrorToUNICORNLog("Services did not start properly, construction of system data plug-in terminated", ex);
            }
        }

        /// <summary>
        /// Are we compatible with installed unicorn version?
        /// </summary>
        public bool IsUNICORNCompatible
        {
            get
            {
                // Always true, so the handler setup in StartInit depends on Logger alone.
                return true;
            }
        }

        /// <summary>
        /// This method will get the log sessions, for one caller at a time
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void GetSession()
        {
            // Session handling
            this.mNetworkHelper = this.mNetworkHelper ?? new NetworkHelper(false, 0);

            // GetSession is Synchronized, which locks this instance. A concurrent caller waits,
            // then finds mSession set and leaves the loop at once. The session handler is reached
            // at a fixed local remoting endpoint.
            string remotingAddress = string.Format("tcp://{0}:{1}/SessionHandler", "localhost", 40501);

            // Lets loop through no longer than 2 min (120 sec)
            for (int i = 0; i < 120; i++)
            {
                // Stop once we have a session
                if (this.mSession != null)
                {
                    break;
                }

                // There are at most 120 attempts, with a 1 s sleep after each failed one, so about
                // two minutes plus call time. The loop can end with mSession still null.
                try
                {
                    // The session handler 
                    this.mSessionHandler = (Mimera.UNICORN.SPDC.Session.ISessionHandler)
                                           RemotingHelper.GetObject(typeof(Mimera.UNICORN.SPDC.Session.ISessionHandler), remotingAddress);

                    // Did we find the session handler object
                    if (this.mSessionHandler != null)
                    {
                        // Only the first system name is used; an empty array throws and is retried
                        // like any other failure. The connection uses the session's own user, id
                        // and access group under the fixed client name "PDCPlugin".
                        var sysNames = this.mSessionHandler.GetSystemNames();

                        // Gets the session and connection
                        this.Session = this.mSessionHandler.GetSession(sysNames[0]);

                        // If we found a session start the connection
                        if (this.Session != null)
                        {
                            // Connection in question
                            this.Connection = this.Session.Connect(
                                this.Session.UserName,
                                "PDCPlugin",
                                this.Session.SessionId,
                                this.Session.AccessGroupName);
                        }
                    }

                    // Wait a second before trying again
                    if (this.mSession == null)
                    {
                        Thread.Sleep(1000);
                    }
                }
                catch (Exception)
                {
                    // Wait a second before trying again
                    Thread.Sleep(1000);
                }
            }
        }

        #region Public methods implementation

        /// <summary>
        /// Checks to see if the instrument service is available or if its shutting down
        /// </summary>
        /// <returns>True/False</returns>
        public bool IsInstrumentAvailable()
        {
            // Returns false during a controlled shutdown. Any failure, including a missing
            // session, is wrapped in a new exception.
            try
            {
                // Gets the instrument service
                return !this.Session.GetInstrumentService().IsControlledShutDown;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get instrument availablility.", ex);
            }
        }

        /// <summary>
        /// Gets all the unhandled current alerts
        /// </summary>
        /// <returns>list of alerts</returns>
        public List<UNICORNExtendedAPI.IAlert> GetUnhandledAlerts()
        {
            try
            {
                List<UNICORNExtendedAPI.IAlert> alerts = new List<UNICORNExtendedAPI.IAlert>();

                // Without a session or a connection, the result is an empty list. Results are
                // ordered as alerts, then UNICORN errors, then errors.
                if (this.Session != null && this.Connection != null)
                {
                    // Get the instrumnt state service
                    Mimera.UNICORN.SPDC.InstrumentState.IInstrumentStateService instrumentStateService = this.Session.GetInstrumentStateService();

                    // Now get our unacknowledged alerts
                    ICollection alertCol = instrumentStateService.GetUnAcknowledgedAlerts(this.Connection);
                    ICollection errorCol = instrumentStateService.GetUnAcknowledgedErrors(this.Connection);
                    ICollection unicornCol = instrumentStateService.GetUnAcknowledgedUnicornErrors(this.Connection);

                    // Handle the alerts
                    foreach (AlertEventArgs arg in alertCol)
                    {
                        Alert alert = new Alert(arg);
                        alerts.Add(alert);
                    }
                    
                    foreach (UnciornErrorEventArgs arg in unicornCol)
                    {
                        Alert alert = new Alert(arg);
                        alerts.Add(alert);
                    }

                    foreach (ErrorEventArgs arg in errorCol)
                    {
                        Alert alert = new Alert(arg);
                        alerts.Add(alert);
                    }
                }

                return alerts;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get unhandled alerts", ex);
            }
        }

        /// <summary>
        /// Gets the instrument information
        /// </summary>
        /// <returns>InstrumentInformation object</returns>
        public UNICORNExtendedAPI.InstrumentInformation GetInstrumentInformation()
        {
            try
            {
                // This one sees to work every time
                Mimera.UNICORN.SPDC.Instrument.IInstrumentService instrumentService = this.Session.GetInstrumentService();
                Mimera.UNICORN.Common.DataContainers.Instrument.ISystemIterator sysInfo = instrumentService.GetSystemInformation();

                string configName = instrumentService.InstrumentConfigurationName;
                string systemType = "";
                // With a VID, the configuration name is taken as the system type. Otherwise the
                // strategy notes are searched, and the configuration name is used only when none
                // match.
                if (instrumentService.HasVID)
                {
                    systemType = configName;
                }
                else
                {
                    // Grab the instrument configuration, because in some cases we have a VID and don't know what type of machine
                    InstrumentConfiguration config = this.GetInstrumentConfiguration();
                    // When no configuration is available, SystemType stays an empty string rather
                    // than the configuration name.
                    if (config != null)
                    {
                        string strategyNotes = config.StrategyNotes;
                        systemType = this.GetSystemTypeFromStrategyNotes(strategyNotes);

                        if (systemType == null)
                        {
                            systemType = configName;
                        }
                    }
                }

                // Now we can set our object - should never be null
                return new UNICORNExtendedAPI.InstrumentInformation()
                {
                    SystemName = sysInfo.SystemName,
                    HostName = sysInfo.ComputerName,
                    SystemType = systemType,
                    SerialNumber = sysInfo.ICUSerialNumber,
                    InstrumentConfiguration = configName
                };
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get instrument information", ex);
            }
        }

        /// <summary>
        /// Gets the name of the system
        /// </summary>
        /// <returns>system name</returns>
        public string GetSystemName()
        {
            try
            {
                return this.Session.GetInstrumentService().GetSystemInformation().SystemName;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get system name", ex);
            }
        }

        /// <summary>
        /// Finds out if the strategyNotes string contains any system type.
        /// </summary>
        /// <param name="strategyNotes">strategy notes string.</param>
        /// <returns>String identifying system, null if strategyNotes doesn't contains any system type.</returns>
        private string GetSystemTypeFromStrategyNotes(string strategyNotes)
        {
            // The match is a case-sensitive substring test, and the first hit wins. The names
            // ending in 100 are listed before the names ending in 10 because the shorter name is a
            // substring of the longer; reversing them would report the shorter name for both.
            if (!string.IsNullOrEmpty(strategyNotes))
            {
                var systems = new List<string>();
                systems.Add("ÄKTApilot");
                systems.Add("FLEX");
                systems.Add("ÄKTAExplorer100");
                systems.Add("ÄKTAExplorer10");
                systems.Add("ÄKTAPurifier100");
                systems.Add("ÄKTAPurifier10");
                systems.Add("ÄKTA Ready");
                systems.Add("ÄKTAcrossflow");
                systems.Add("ÄKTAprocess");

                foreach (var system in systems)
                {
                    if (strategyNotes.Contains(system))
                    {
                        return system;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets instrument configuration from the service
        /// </summary>
        /// <returns>Instrument configuration object</returns>
        private InstrumentConfiguration GetInstrumentConfiguration()
        {
            // Returns null when there is no session or instrument service.
            Mimera.UNICORN.SPDC.Instrument.IInstrumentService instrumentService = this.Session?.GetInstrumentService();
            if (instrumentService == null)
            {
                return null;
            }
            
            return instrumentService.GetInstrumentConfiguration(this.Session.SystemName);
        }

        /// <summary>
        /// Gets the current system status
        /// </summary>
        /// <returns>InstrumentStatus object</returns>
        public UNICORNExtendedAPI.IInstrumentStatus GetCurrentSystemStatus()
        {
            DateTimeOffset t;
            try
            {
                // Gets the current system state and other instrument data
                Mimera.UNICORN.SPDC.InstrumentState.IInstrumentStateService instrumentService =
                    this.Session.GetInstrumentStateService();
                // Both calls write the same out variable, and the time it returns is not used.
                SystemState state = instrumentService.GetSystemState(out t);
                int scoutingBlockIndex = instrumentService.GetScoutingIndex(out t);
                string blockName = instrumentService.BlockName;
                string methodName = this.Session.GetRunService().GetCurrentMethodName();

                // Enumeration check
                UNICORNExtendedAPI.SystemRunState runState;
                // Maps by enum member name, ignoring case. A state without a matching
                // SystemRunState member leaves InstrumentStatus at its default.
                bool success = Enum.TryParse(state.ToString(), true, out runState);
                InstrumentStatus status = new InstrumentStatus();

                // If enumeration is succesful set the system state, otherwise leave it to unknown state
                if (success)
                {
                    status.SystemState = runState;
                }

                // Sets the rest of the object
                status.RunStartTime = this.DataHandlerCurve.RunStartTime;
                status.MethodName = methodName;
                status.ScoutIndex = scoutingBlockIndex;
                status.BlockName = blockName;
                // This is a separate remote call. Its own wrapped exception is wrapped again here.
                status.InstrumentAvailable = this.IsInstrumentAvailable();
                // This is the cached flag, which is updated by the background check and by
                // database availability events.
                status.DatabaseAvailable = this.mDatabaseAvailability;

                return status;
            }
            catch (Exception e)
            {
                throw new Exception("Unable to get current system status", e);
            }
        }

        /// <summary>
        /// To get the database connectivity
        /// </summary>
        /// <returns>Returns the availablity of the database connection</returns>
        public bool IsDatabaseAvailable()
        {
            return this.mDatabaseAvailability;
        }

        /// <summary>
        /// Gets the connected computers to the instrument
        /// </summary>
        /// <returns>list of computer info</returns>
        public List<UNICORNExtendedAPI.ConnectionInfo> GetConnectedUsers()
        {
            try
            {
                // Each element is cast to IConnection while enumerating.
                ArrayList connections = this.Session.GetAllConnections();

                List<UNICORNExtendedAPI.ConnectionInfo> conns = new List<UNICORNExtendedAPI.ConnectionInfo>();

                // Gets the connecton information
                foreach (IConnection conn in connections)
                {
                    string username = conn.UserName;
                    string status = conn.Status.ToString();
                    string hostname = conn.ClientComputerName;

                    conns.Add(new UNICORNExtendedAPI.ConnectionInfo(username, hostname, status));
                }

                return conns;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get connected users", ex);
            }
        }

        /// <summary>
        /// Gets the curve data handler
        /// </summary>
        /// <returns>curve data handler instance</returns>
        public List<UNICORNExtendedAPI.ITrendCurveData> GetCurrentCurveData()
        {
            try
            {
                // Copied into a new list because List<T> is invariant, so List<TrendCurveData>
                // cannot be returned as List<ITrendCurveData>.
                return new List<UNICORNExtendedAPI.ITrendCurveData>(this.DataHandlerCurve.GetCurrentCurveData(this.Session));
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get current curve data", ex);
            }
        }

        /// <summary>
        /// Gets curve data for a specific trend curve id
        /// </summary>
        /// <param name="curveId">curve id</param>
        /// <returns>curve data object</returns>
        public List<UNICORNExtendedAPI.ITrendCurveData> GetCurrentCurveData(int curveId)
        {
            try
            {
                return new List<UNICORNExtendedAPI.ITrendCurveData>(this.DataHandlerCurve.GetCurrentCurveData(this.Session, curveId));
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get current curve data", ex);
            }
        }

        /// <summary>
        /// Gets all the defintions for the trend curves
        /// </summary>
        /// <returns>curve definition list</returns>
        public List<UNICORNExtendedAPI.ITrendCurveDefinition> GetDefinitionsForAllTrendCurves()
        {
            try
            {
                return this.DataHandlerCurve.GetDefinitionsForAllTrendCurves();
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get definitions for all trend curves.", ex);
            }
        }

        /// <summary>
        /// To get the all the status Data
        /// </summary>
        /// <returns>Collection of IRunData</returns>
        public List<UNICORNExtendedAPI.IRunData> GetRunData()
        {
            try
            {
                List<UNICORNExtendedAPI.IStatusData> statusDatas = DataHandlerStatus.GetCurrentStatusData(Session, Connection);

                List<UNICORNExtendedAPI.IStatusDataDefinition> statusDataDefinition = DataHandlerStatus.GetStatusDataDefinitions(Session);

                List<UNICORNExtendedAPI.IRunData> runDatas = new List<UNICORNExtendedAPI.IRunData>();
                object value;


                foreach (UNICORNExtendedAPI.IStatusData statusData in statusDatas)
                {
                    // SingleOrDefault throws when two definitions share an id, and the catch below
                    // wraps that.
                    UNICORNExtendedAPI.IStatusDataDefinition statusDataDef = statusDataDefinition.SingleOrDefault(x => x.Id == statusData.Id);


                    if (statusDataDef != null)
                    {
                        // Float wins over int, and int over string. A status item with none of
                        // these is skipped.
                        if (statusData.ValueFloat.HasValue)
                        {
                            value = statusData.ValueFloat;
                        }
                        else if (statusData.ValueInt.HasValue)
                        {
                            value = (int)statusData.ValueInt;
                        }
                        else if (statusData.ValueString != null)
                        {
                            value = statusData.ValueString;
                        }
                        else
                        {
                            continue;
                        }
                        
                        runDatas.Add(new RunData(statusData.Id, statusDataDef.Name, value, statusDataDef.Unit, statusDataDef.Precision));
                    }

                }
                return runDatas;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get run data.", ex);
            }
        }

        /// <summary>
        /// Gets utilization statistics based on date and util type
        /// </summary>
        /// <param name="startTime">start time</param>
        /// <param name="endTime">end time</param>
        /// <param name="utilType">flag for what aggregate level</param>
        /// <returns>collection of items for the time range (for now different behavior based on utilization type)</returns>
        public SortedList<DateTime, UNICORNExtendedAPI.IInstrumentUtilization> GetUtilizationData(DateTime startTime, DateTime endTime, UNICORNExtendedAPI.UtilizationType utilType)
        {
            // Checked outside the try, so this message reaches the caller unwrapped. mUtilCalc
            // exists only after StartInit succeeds or GetAuditTrailLog has run.
            if (this.mUtilCalc == null)
            {
                throw new Exception("UtilizationStatistics object isn't initiated.");
            }

            try
            {
                // Calculates the stats for the range
                SortedList<DateTime, UNICORNExtendedAPI.IInstrumentUtilization> util = this.mUtilCalc.CalcStats(startTime, endTime);

                // If we need to take it another step - do so here
                if (utilType != UNICORNExtendedAPI.UtilizationType.AggregateByDay)
                {
                    util = this.CalcUtilCustom(util, utilType);
                }

                return util;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get utilization data.", ex);
            }
        }

        /// <summary>
        /// Purely for flagging/checking after initialization
        /// </summary>
        /// <returns>Returns true/false</returns>
        public bool IsUNICORNExtensionReady()
        {
            return this.ExtensionProperlyInitialized;
        }

        /// <summary>
        /// Gets the current user setting information
        /// </summary>
        /// <param name="settingIdentifier">the setting id</param>
        /// <param name="userName">username</param>
        /// <param name="applicationTypeName">application type name</param>
        /// <returns>Datetime of last login, if last login exist,
        ///          Bool for disabling the show system curve check box if false
        /// </returns>
        public object GetUserSettingValue(string settingIdentifier, string userName, UNICORNExtendedAPI.ApplicationTypeName applicationTypeName)
        {
            // Maps between the two enums by member name. A name missing from the internal enum
            // makes Enum.Parse throw ArgumentException, and nothing here catches it.
            ApplicationTypeName appTypName = (ApplicationTypeName)Enum.Parse(typeof(ApplicationTypeName), applicationTypeName.ToString());
            SettingsHandlerRecordSetIterator settingsHandlerRecordSetIterator = this.Session.GetUserService().GetUserSettings(settingIdentifier, userName, appTypName);

            return settingsHandlerRecordSetIterator.GetUserSettings(userName).UserSettingsValue;
        }

        /// <summary>
        /// Gets the Local String builder message for system run state
        /// </summary>
        /// <param name="systemRunState">System Run State</param>
        /// <returns>Localized messages</returns>
        public string GetSystemRunStateMessage(UNICORNExtendedAPI.SystemRunState systemRunState)
        {
            SystemState state;
            // Falls back to the plain enum name when no SystemState member has the same name.
            if(Enum.TryParse(systemRunState.ToString(), true, out state))
            {
                return LocalStringBuilder.GetUniqueInstance().GetMessage(state);
            }
            
            return systemRunState.ToString();
        }
        
        /// <summary>
        /// Takes our static table that has one day per utilization and translates it to what
        /// the user requested.  Currently MONTH is the one available other then the default daily
        /// </summary>
        /// <param name="utilDaily">static daily calculation</param>
        /// <param name="utilType">Utiltype based on user requested</param>
        /// <returns>Calculated totals for users based on requested util type param</returns>
        private SortedList<DateTime, UNICORNExtendedAPI.IInstrumentUtilization> CalcUtilCustom(SortedList<DateTime, UNICORNExtendedAPI.IInstrumentUtilization> utilDaily, UNICORNExtendedAPI.UtilizationType utilType)
        {
            SortedList<DateTime, UNICORNExtendedAPI.IInstrumentUtilization> retval = new SortedList<DateTime, UNICORNExtendedAPI.IInstrumentUtilization>();

            // If Monthly add the day up to the 1st day of the month
            if (utilType == UNICORNExtendedAPI.UtilizationType.AggregateByMonth)
            {
                // SortedList keys are in date order, so the days of one month arrive
                // consecutively. Example: 3 Jan with Idle 2 and 4 Jan with Idle 5 give one entry
                // for 1 Jan with Idle 7.
                int curMonthNum = 0;
                DateTime curDateTime = DateTime.MinValue;
                foreach (KeyValuePair<DateTime, UNICORNExtendedAPI.IInstrumentUtilization> util in utilDaily)
                {
                    if (util.Key.Month != curMonthNum || curDateTime == DateTime.MinValue)
                    {
                        // First day of the month for the key
                        curDateTime = new DateTime(util.Key.Year, util.Key.Month, 1);
                        // The first day's object itself becomes the month entry, and the sums
                        // below are added into it, so that object in utilDaily changes as well.
                        retval.Add(curDateTime, util.Value);
                        curMonthNum = util.Key.Month;
                    }
                    else // Add the values up into the one dates object to make it the monthly total
                    {
                        retval[curDateTime].Idle += util.Value.Idle;
                        retval[curDateTime].Offline += util.Value.Offline;
                        retval[curDateTime].Running += util.Value.Running;
                    }
                }

                // Types other than AggregateByMonth fall through and return the daily table
                // unchanged.
                return retval;
            }

            // else return the raw calc if all else fails
            return utilDaily;
        }

        #endregion Public Methods Implementation

        #region Event Watching

        /// <summary>
        /// Registers event listeners we are going to use
        /// </summary>
        protected void RegisterListeners()
        {
            // Without a connection or session nothing is registered. Run start, utilization and
            // the database flag then never update from events.
            if (this.Connection != null && this.Session != null)
            {
                // Gets the event service objectoption 
                Mimera.UNICORN.SPDC.Events.IEventService eventService = this.Session.GetEventService();

                // Register for the events we want to watch
                eventService.RegisterListener(this.Connection, new EventHandler<ErrorEventArgs>(this.WhenErrorEvent));
                eventService.RegisterListener(this.Connection, new EventHandler<NewRunEventArgs>(this.WhenNewRunStarted));
                eventService.RegisterListener(this.Connection, new EventHandler<SystemStateEventArgs>(this.WhenSystemStateEvent));
                eventService.RegisterListener(this.Connection, new EventHandler<AliveEventArgs>(this.WhenIsAlive));
                eventService.RegisterListener(this.Connection, new EventHandler<DatabaseAvailabilityChangedEventArgs>(this.WhenDatabaseAvailabilityChanged));
            }
        }
        
        private void WhenErrorEvent(object sender, ErrorEventArgs e)
        {
            // Not doing
        }

        /// <summary>
        /// UnRegisters the lsiteners for the virtual instrument service.
        /// </summary>
        protected void UnRegisterListeners()
        {
            if (this.Connection != null && this.Session != null)
            {
                // Gets the event service instance
                Mimera.UNICORN.SPDC.Events.IEventService eventService = this.Session.GetEventService();

                // New delegate instances are passed here. Delegates compare equal when their
                // target and method match the ones registered.
                eventService.UnRegisterListener(this.Connection, new EventHandler<ErrorEventArgs>(this.WhenErrorEvent));
                eventService.UnRegisterListener(this.Connection, new EventHandler<NewRunEventArgs>(this.WhenNewRunStarted));
                eventService.UnRegisterListener(this.Connection, new EventHandler<SystemStateEventArgs>(this.WhenSystemStateEvent));
                eventService.UnRegisterListener(this.Connection, new EventHandler<ShutDownEventArgs>(this.WhenSystemShutDown));
                eventService.UnRegisterListener(this.Connection, new EventHandler<AliveEventArgs>(this.WhenIsAlive));
                eventService.UnRegisterListener(this.Connection, new EventHandler<DatabaseAvailabilityChangedEventArgs>(this.WhenDatabaseAvailabilityChanged));
            }
        }

        /// <summary>
        /// Event when New Database availability changed event is received
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">database availability event args</param>
        private void WhenDatabaseAvailabilityChanged(object sender, DatabaseAvailabilityChangedEventArgs e)
        {
            // We put this on a new thread to make sure Unicorn doesnt lock up while we handle this
            ThreadPool.QueueUserWorkItem(this.DatabaseAvailability, e);
        }

        /// <summary>
        /// Event Handler for database availability changed event 
        /// </summary>
        /// <param name="state">Argument provided by caller</param>
        private void DatabaseAvailability(object state)
        {
            // Handlers run on the thread pool in no fixed order, so the last one to run sets the
            // flag.
            if (state is DatabaseAvailabilityChangedEventArgs args)
            {
                this.mDatabaseAvailability = args.IsRestored;
            }
        }

        /// <summary>
        /// Event receiver when system sends an IsAlive event
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">IsAlive event args</param>
        private void WhenIsAlive(object sender, AliveEventArgs e)
        {
            // We put this on a new thread to make sure Unicorn doesnt lock up while we handle this
            ThreadPool.QueueUserWorkItem(this.IsAlive, e);
        }

        /// <summary>
        /// Event Handler for IsAlive - we only really need to know when we are running
        /// </summary>
        /// <param name="state">Argument provided by caller</param>
        private void IsAlive(object state)
        {
            try
            {
                // Check if instrument is availble
                if (!this.IsInstrumentAvailable())
                {
                    // An unavailable instrument is recorded as the Init utilization state. Any
                    // failure is logged, not rethrown, because this runs on a pool thread.
                    this.mUtilCalc.CalcLiveUtil(UtilHelper.UtilType.Init);
                }
            }
            catch (Exception ex)
            {
                this.Logger.LogErrorToUNICORNLog("IsAlive event could not be handled", ex);
            }
        }

        /// <summary>
        /// Event handler that fires when system goes to specified state
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">events args - includes state</param>
        private void WhenSystemStateEvent(object sender, SystemStateEventArgs e)
        {
            // We put this on a new thread to make sure Unicorn doesnt lock up while we handle this
            ThreadPool.QueueUserWorkItem(this.SystemStateChange, e);
        }

        /// <summary>
        /// Event handler that fires when system goes to specified state
        /// </summary>
        /// <param name="state">state of the system</param>
        private void SystemStateChange(object state)
        {
            // Running and ManualRun both count as running time. Other states not named below leave
            // utilization unchanged, as does a state object of another type.
            if ((state as SystemStateEventArgs)?.State == SystemState.Running ||
                (state as SystemStateEventArgs)?.State == SystemState.ManualRun)
            {
                this.mUtilCalc.CalcLiveUtil(UtilHelper.UtilType.Running);
            }

            if ((state as SystemStateEventArgs)?.State == SystemState.Idle)
            {
                this.mUtilCalc.CalcLiveUtil(UtilHelper.UtilType.Idle);
            }

            if ((state as SystemStateEventArgs)?.State == SystemState.Offline)
            {
                this.mUtilCalc.CalcLiveUtil(UtilHelper.UtilType.Init);
            }
        }

        /// <summary>
        /// Event Recevier when a new run is started on the system
        /// </summary>
        /// <param name="sender">object who sent it</param>
        /// <param name="e">New Run Event Args</param>
        private void WhenNewRunStarted(object sender, NewRunEventArgs e)
        {
            // We put this on a new thread to make sure Unicorn doesnt lock up while we handle this
            ThreadPool.QueueUserWorkItem(this.NewRunStarted, e);
        }

        /// <summary>
        /// Run started callback
        /// </summary>
        /// <param name="state">RunStarted Args</param>
        private void NewRunStarted(object state)
        {
            // The event's own data is not used beyond this type check. The run start is taken as
            // the time this callback runs.
            if (!(state is NewRunEventArgs))
            {
                this.Logger.LogErrorToUNICORNLog("NewRunStarted event state is null");
                return;
            }

            // Set our trend curve on a new method
            this.DataHandlerCurve.NewRunStarted();
        }

        /// <summary>
        /// Event receiver for when the system is commanded to shut down
        /// </summary>
        /// <param name="sender">object who sent it</param>
        /// <param name="e">Event Args</param>
        private void WhenSystemShutDown(object sender, ShutDownEventArgs e)
        {
            // Unused
        }

        #endregion Event Watching
        
		#region For Supported Diagnostic Tools

        /// <summary>
        /// Gets the service data file information
        /// </summary>
        /// <returns></returns>
        public string GetServiceDataInfo()
        {
            try
            {
                return this.Session.GetInstrumentService().GetOperationalStatistics();
            }
            catch
            {
                // Any failure is replaced by this message without attaching the original
                // exception.
                throw new Exception("Unable to recive the service information");
            }
        }

        /// <summary>
        /// Gets the audit trail log from the database
        /// </summary>
        /// <returns>the information from the database</returns>
        public string GetAuditTrailLog(DateTime startTime,DateTime endTime)
        {
            // Creates the utilization calculator on demand, so audit trails can be read even when
            // StartInit did not finish.
            if(mUtilCalc == null)
            {
                this.mUtilCalc = new UtilizationStatistics(this.Session, this.Logger);
            }
            return this.mUtilCalc.GetAuditTrail(startTime,endTime); 
        }

        /// <summary>
        /// Gets custom paths for products
        /// </summary>
        /// <param name="nameOfElement">custom path name</param>
        /// <returns>custom path object</returns>
        public string GetCustomPath(string nameOfElement)
        {
            string result = string.Empty;
            var configService = this.Session.GetConfigurationService();

            // The match ignores case through ToUpper, and any other name returns an empty string.
            // A null name throws NullReferenceException.
            if (nameOfElement.ToUpper() == "UNICORN LOG")
            {
                result = configService.LogPath;
            }

            return result;
        }

        /// <summary>
        /// Returns computer, system, client, instrumentServer
        /// As dictionary of key and value pair.
        /// </summary>
        /// <returns>System Information</returns>
        public IDictionary<string, string> GetSystemReportData()
        {
            var systemReportDictionary = new Dictionary<string, string>();

            // Each section helper catches its own failure and returns an empty string with an
            // error text, so one failing section does not drop the others. All error texts are
            // logged together as one message.
            try
            {
                // An exception outside the helpers, for example while reading SystemName, is
                // logged. The dictionary then holds only the sections added so far.
                string systemName = this.Session.SystemName;
                string computerError = string.Empty;
                string dbError = string.Empty;
                string systemICError = string.Empty;
                string clientError = string.Empty;
                string instrServerError = string.Empty;
                string computerJSon = this.GetComputerInformation(out computerError);
                systemReportDictionary.Add("computerinfo", computerJSon);
                string dbJson = this.DatabaseInformation(out dbError);
                systemReportDictionary.Add("databaseinfo", dbJson);
                string systemICJSon = this.SystemICInformation(systemName, out systemICError);
                systemReportDictionary.Add("systemicinfo", systemICJSon);
                string clientInfo = this.GetClientInformation(out clientError);
                systemReportDictionary.Add("clientinfo", clientInfo);
                string instrumServerInfo = this.GetInstrumemntServerInformation(systemName, out instrServerError);
                systemReportDictionary.Add("instrumentServerInfo", instrumServerInfo);

                if (!string.IsNullOrEmpty(computerError) || !string.IsNullOrEmpty(dbError) || !string.IsNullOrEmpty(systemICError) || !string.IsNullOrEmpty(clientError) || !string.IsNullOrEmpty(instrServerError))
                {
                    string error = "Unable to get System Report data : " + computerError + dbError + systemICError + clientError + instrServerError;
                    this.Logger.LogErrorToUNICORNLog(error);
                }
            }
            catch (Exception exception)
            {
                this.Logger.LogErrorToUNICORNLog(exception.Message, exception);
            }

            return systemReportDictionary;
        }

        /// <summary>
        /// Returns computer information in xml form.
        /// </summary>
        /// <param name="errorMessage">error message</param>
        /// <returns>Computer Information</returns>
        private string GetComputerInformation(out string errorMessage)
        {
            string computerInfoDetails = string.Empty;
            errorMessage = string.Empty;
            try
            {
                computerInfoDetails = this.Session.GetConfigurationService().GetSystemInformation().OuterXml.ToString();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return computerInfoDetails;
        }

        /// <summary>
        /// Returns connected database information in xml form.
        /// </summary>
        /// <param name="errorMessage">error message</param>
        /// <returns>Database Information</returns>
        private string DatabaseInformation(out string errorMessage)
        {
            string databaseInformation = string.Empty;
            errorMessage = string.Empty;
            try
            {
                databaseInformation = this.Session.GetDatabaseInformation();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return databaseInformation;
        }

        /// <summary>
        /// Returns System Information and instrument configuration in xml format.
        /// </summary>
        /// <param name="systemName">system name</param>
        /// <param name="errorMessage">error messages</param>
        /// <returns>System Information and instrument configuration in xml</returns>
        private string SystemICInformation(string systemName, out string errorMessage)
        {
            string systemICInfo = string.Empty;
            errorMessage = string.Empty;
            try
            {
                systemICInfo = this.Session.GetInstrumentService().GetInstrumentConfiguration(systemName).ToString();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return systemICInfo;
        }

        /// <summary>
        /// Returns client information in string form.
        /// </summary>
        /// <param name="errorMessage">error message</param>
        /// <returns>Client Information</returns>
        private string GetClientInformation(out string errorMessage)
        {
            string clientInfo = string.Empty;
            errorMessage = string.Empty;
            try
            {
                clientInfo = "UNICORN " + this.Session.GetConfigurationService().GetUnicornClientVersion().ToString();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            return clientInfo;
        }

        /// <summary>
        /// Returns InstrumentServer information in string form.
        /// </summary>
        /// <param name="systemName">system name</param>
        /// <param name="errorMessage">error message</param>
        /// <returns>InstrumentServer Information</returns>
        private string GetInstrumemntServerInformation(string systemName, out string errorMessage)
        {
            string instrumentServerInfo = string.Empty;
            errorMessage = string.Empty;
            try
            {
                instrumentServerInfo = this.Session.GetConfigurationService().GetInstrumentServerInformationForErrorReport(systemName, false);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return instrumentServerInfo;
        }
        #endregion

        #region Dispose Mechanism
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Listeners are removed before the network helper is disposed.
                this.UnRegisterListeners();
            }

            if (disposing && this.mNetworkHelper != null)
            {
                this.mNetworkHelper.Dispose();
                // Clearing the field makes a second Dispose skip this step. A later GetSession
                // would create a new helper.
                this.mNetworkHelper = null;
            }
        }
        #endregion
    }
}
