/*
 * Serves a plugin-facing API over a UNICORN session reached through remoting. A thread started by
 * the constructor finds the session and connection, then StartInit builds the curve and status
 * data handlers, the utilization calculator and the event listeners. Many public queries read
 * through the lazy Session property, call one SPDC service and rethrow any failure as a new
 * Exception with a fixed message. Event callbacks hand their work to the thread pool, where state
 * changes feed the utilization calculator, new runs notify the curve handler, and database events
 * update a shared availability flag. Dispose unregisters the listeners and releases the network
 * helper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GE.Healthcare.UNICORN.Common.Data;
using GE.Healthcare.UNICORN.Common.Events.EventArguments;
using GE.Healthcare.UNICORN.Common.Session;
using GE.Healthcare.UNICORN.Common.Utilities;
using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using GE.Healthcare.UNICORN.PDC.Configuration;
using GE.Healthcare.UNICORN.PDC.Instrument;
using GE.Healthcare.UNICORN.PDC.InstrumentState;
using GE.Healthcare.UNICORN.PDC.User;
using GE.Healthcare.UNICORN.PluginAPI;
using GE.Healthcare.UNICORN.SPDC.Events;
using GE.Healthcare.UNICORN.SPDC.Session;

namespace UNICORNExtended
{
	/// <summary>
	/// This class implements the API that is available for use by applications.
	/// </summary>
	internal class UNICORNExtendedAPIImplementation : UNICORNExtendedAPI.IUNICORNExtendedAPI, IPluginAPI, IGeneralAPI, IDisposable
    {
        

        #region Data memebers
	       
       

        private NetworkHelper mNetworkHelper;
        /// <summary>
        /// Remote proxy obtained in GetSession and kept after the lookup; the session and
        /// connection are both taken from it.
        /// </summary>
        private ISessionHandler mSessionHandler;

        /// <summary>Application interface for logging error strings in UNICORN log.</summary>
        protected ILogTextMessageAPI Logger;
        /// <summary>
        /// The parent plugin, passed to the API factory whenever the logger is requested.
        /// </summary>
        private readonly IUNICORNPlugin mPlugin;
        private CurveDataHandler mCurveDataHandler;
        private StatusDataHandler mStatusDataHandler;
        /// <summary>
        /// Starts true and stays true until the background check in StartInit finishes or a
        /// database availability event arrives; it is written from a task and from thread-pool
        /// callbacks and read by the status queries.
        /// </summary>
        private bool mDatabaseAvailability = true;
        /// <summary>
        /// Backing field for Session, assigned only inside GetSession through the private setter.
        /// </summary>
        private ISession mSession;
        /// <summary>
        /// Null until StartInit completes its compatible branch or GetAuditTrailLog creates it;
        /// GetUtilizationData throws while it is null.
        /// </summary>
        private UtilizationStatistics mUtilCalc;
        #endregion

        #region Properties

        /// <summary>
        /// The interface for SPDC session
        /// </summary>
        protected ISession Session
        {
            get
            {
                // A null session makes the getter call GetSession, which can block for its whole
                // retry loop, so any caller reading Session before the lookup succeeds may wait as
                // well.
                if (mSession == null)
                {
                    GetSession();
                }

                return mSession;
            }

            private set
            {
                mSession = value;
            }
        }

        /// <summary>
        /// The SPDC connection
        /// </summary>
        public IConnection Connection { get; set; }

 
        /// <summary>
        /// Curve data Handler
        /// </summary>
        protected CurveDataHandler DataHandlerCurve
        {
            get { return this.mCurveDataHandler; }
        }

        /// <summary>
        /// Status data Handler
        /// </summary>
        protected StatusDataHandler DataHandlerStatus
        {
            get { return mStatusDataHandler; }
        }

        
        /// <summary>
        /// Checking the extension was properly initialized or not
        /// </summary>
        public bool ExtensionProperlyInitialized { get; set; }

        #endregion

        #region ctor
        /// <summary>
        /// Constructor for KPI trending Implmentation of API component.
        /// </summary>
        /// <param name="plugin">Parent plugin</param>
        public UNICORNExtendedAPIImplementation(IUNICORNPlugin plugin)
        {
            mPlugin = plugin;
            // PreInit runs on its own thread so the constructor returns at once while the session
            // lookup, which can retry for about two minutes, proceeds in the background; callers
            // check IsUNICORNExtensionReady before relying on the handlers.
            var x = new Thread(PreInit);
            x.Start();           
        }

        #region private methods

        private void PreInit()
        {
            GetSession();
            // Reading Session here calls GetSession again when the first round ended without a
            // session; StartInit is reached only when a connection was also made.
            if (Session != null && Session.ProperlyInitialized && Connection != null)
            {
                StartInit();
            }
            else
            {
                // Without a session StartInit never runs, so the logger is fetched here only to
                // report the failure; the null-conditional calls skip logging when no factory or
                // logger is available.
                Logger = (AbstractAPIFactory.UniqueInstance.GetAPIFactory() as IPluginAPIFactory)?.GetAPIImplementation<ILogTextMessageAPI>(mPlugin);
                Logger?.LogErrorToUNICORNLog("Unable to get session object, construction of system data plug-in terminated");
            }
        }

        /// <summary>
        /// Initializing start services
        /// </summary>
        public void StartInit()
        {
            try
            {
                // The logger is needed below: without it none of the handlers, the calculator or
                // the listeners are created.
                var apiFactory = AbstractAPIFactory.UniqueInstance.GetAPIFactory() as IPluginAPIFactory;
                if (apiFactory != null)
                {
                    this.Logger = apiFactory.GetAPIImplementation<ILogTextMessageAPI>(mPlugin);
                }

                GE.Healthcare.UNICORN.DMC.Session.ISession dmcSession = this.Session.DmcSession;
                if (dmcSession != null)
                {
                    // The database check runs on a task, so mDatabaseAvailability keeps its
                    // previous value, initially true, until CheckDatabaseConnection returns and
                    // its result is stored.
                    Task.Run(() => mDatabaseAvailability = dmcSession.CheckDatabaseConnection(0));
                }

                // IsUNICORNCompatible is always true, so the else branch is taken only when no
                // logger was obtained.
                if (IsUNICORNCompatible && this.Logger != null)
                {
                  
                    // Order matters: both handlers are initialised and mUtilCalc created before
                    // RegisterListeners, because the event callbacks use mUtilCalc and the curve
                    // handler, and ExtensionProperlyInitialized is set last so
                    // IsUNICORNExtensionReady turns true only after every step succeeded.
                    this.mCurveDataHandler = new CurveDataHandlerNonMapped(this.Logger);
                    this.mStatusDataHandler = new StatusDataHandlerNonMapped(this.Logger);
                    this.DataHandlerStatus.Init(this.Session);                              
                    this.DataHandlerCurve.Init(this.Session);
                    this.mUtilCalc = new UtilizationStatistics(this.Session, this.Logger);
                    this.RegisterListeners();
                    this.ExtensionProperlyInitialized = true;
                }
                else
                {
                    // The configuration service is asked for the version only to build the
                    // message; if that call throws, the catch below logs the exception instead.
                    var spdcVersion = Session.GetConfigurationService().GetSPDCVersion();
                    Logger?.LogErrorToUNICORNLog("The UNICORN Extended extension is not compatible with UNICORN version: " + spdcVersion);
                }
            }
            catch (Exception exc)
            {
                // Any failure during start-up leaves ExtensionProperlyInitialized false; handlers
                // assigned before the failure stay assigned.
                Logger?.LogErrorToUNICORNLog("Services did not start properly, construction of system data plug-in terminated", exc);
            }
        }

        /// <summary>
        /// Compatibility of the extension with UNICORN
        /// </summary>
        public bool IsUNICORNCompatible => true;

        #endregion

        #endregion

		#region Private methods

        #region GetSession
        /// <summary>
        /// Synchronized locks on this instance, so the PreInit thread and a Session getter call
        /// from an API method never run the lookup together; a waiting caller enters after the
        /// first one finishes and leaves at once if mSession is already set.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void GetSession()
        {
            // The helper is created once and reused by later calls and retries.
            mNetworkHelper = mNetworkHelper ?? new NetworkHelper(false, 0);
            // The session handler is reached by remoting on the local machine at a fixed port.
            string uri = string.Format("tcp://{0}:{1}/SessionHandler", "localhost", 40501);

            // Up to 120 attempts with a one second sleep after each failed one, about two minutes
            // in all; an exception, such as an empty system name list making index 0 fail, also
            // counts as a failed attempt.
            for (int loopSession = 0; loopSession < 120; loopSession++)
            {
                if (mSession != null)
                {
                    break;
                }
                try
                {
                    this.mSessionHandler = (ISessionHandler)RemotingHelper.GetObject(typeof(ISessionHandler), uri);
                    if (this.mSessionHandler != null)
                    {
                        List<string> systemNames = this.mSessionHandler.GetSystemNames();
                        // Only the first system name reported by the handler is used.
                        this.Session = this.mSessionHandler.GetSession(systemNames[0]);
                        if (this.Session != null)
                        {
                            // Connection is set only when a session was returned, and is made with
                            // the session's own user name, id and access group plus a fixed client
                            // name.
                            this.Connection = this.Session.Connect(Session.UserName, "PDCPlugin", Session.SessionId, Session.AccessGroupName);
                        }
                    }

                    if (mSession == null)
                    {
                        Thread.Sleep(1000);
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        #endregion
        public bool IsInstrumentAvailable()
        {
            try
            {
                // Available means the instrument service does not report a controlled shutdown;
                // any other condition, such as a run in progress, counts as available.
                return !(Session.GetInstrumentService().IsControlledShutDown);              
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to get instrument availablility.", exc);
            }
        }

        #region GetUnhandledAlerts
        public List<UNICORNExtendedAPI.IAlert> GetUnhandledAlerts()
        {
            try
            {
                var alertList = new List<UNICORNExtendedAPI.IAlert>();

                // Without a session or connection the method returns an empty list instead of
                // throwing.
                if (this.Session != null && Connection != null)
                {
                    var instrumentStateService = this.Session.GetInstrumentStateService();
                    var alerts = instrumentStateService.GetUnAcknowledgedAlerts(this.Connection);
                    var errors = instrumentStateService.GetUnAcknowledgedErrors(this.Connection);
                    var uErrors = instrumentStateService.GetUnAcknowledgedUnicornErrors(this.Connection);

                    // The result lists alerts first, then UNICORN errors, then errors, each group
                    // in the order the service returned it.
                    foreach (AlertEventArgs a in alerts)
                    {
                        var alert = new Alert(a);
                        alertList.Add(alert);
                    }

                    foreach (UnciornErrorEventArgs e in uErrors)
                    {
                        var alert = new Alert(e);
                        alertList.Add(alert);
                    }

                    foreach (ErrorEventArgs e in errors)
                    {
                        var alert = new Alert(e);
                        alertList.Add(alert);
                    }                 
                }

                return alertList;
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to get unhandled alerts", exc);
            }
        }
        #endregion

        #region GetInstrumentInformation    
        public UNICORNExtendedAPI.InstrumentInformation GetInstrumentInformation()
        {
            try
            {
                var instrumentService = this.Session.GetInstrumentService();
                var systemInfo = instrumentService.GetSystemInformation();
                string instrumentConfigurationName = instrumentService.InstrumentConfigurationName;
                string systemType = string.Empty;

                // For systems with a VID, the configuration name is used as the system type.
                if (instrumentService.HasVID)
                {
                    systemType = instrumentConfigurationName;
                }
                else
                {
                    // Without a VID the type comes from the configuration's strategy notes,
                    // falling back to the configuration name when no known type appears in them;
                    // if no configuration is found, SystemType stays an empty string.
                    var instrumentConfiguration = GetInstrumentConfiguration();
                    if (instrumentConfiguration != null)
                    {
                        systemType = GetSystemTypeFromStrategyNotes(instrumentConfiguration.StrategyNotes);

                        if (systemType == null)
                        {
                            systemType = instrumentConfigurationName;
                        }
                    }
                }

                // HostName comes from the computer name and SerialNumber from the ICU serial
                // number of the system information.
                return new UNICORNExtendedAPI.InstrumentInformation
                {
                    SystemName = systemInfo.SystemName,
                    HostName = systemInfo.ComputerName,
                    SystemType = systemType,
                    SerialNumber = systemInfo.ICUSerialNumber,
                    InstrumentConfiguration = instrumentConfigurationName
                };
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to get instrument information", exc);
            }
        }
        #endregion
        #region GetSystemName
        public string GetSystemName()
        {
            try
            {
                return Session.GetInstrumentService().GetSystemInformation().SystemName;
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to get system name", exc);
            }
        }
        #endregion     

        #region GetCurrentSystemStatus

        #region GetSystemTypeFromStrategyNotes
        /// <summary>Retrieves the known system type contained in the strategy notes.</summary>
        /// <param name="strategyNotes">The strategy notes of the instrument configuration.</param>
        /// <returns>The system type, or null if no known system type is found.</returns>
        private string GetSystemTypeFromStrategyNotes(string strategyNotes)
        {
            // Null or empty notes yield null, which GetInstrumentInformation treats as no match.
            if (!string.IsNullOrEmpty(strategyNotes))
            {
                // Order is significant because matching uses substring Contains and the first hit
                // wins: an entry that begins with a shorter entry is listed before it, so notes
                // containing the longer name return that name rather than the shorter one it
                // contains.
                var knownSystemTypes = new List<string>
                {
                    "ÄKTApilot",
                    "FLEX",
                    "ÄKTAExplorer100",
                    "ÄKTAExplorer10",
                    "ÄKTAPurifier100",
                    "ÄKTAPurifier10",
                    "ÄKTA Ready",
                    "ÄKTAcrossflow",
                    "ÄKTAprocess"
                };

                foreach (string knownSystemType in knownSystemTypes)
                {
                    // Contains compares ordinally and case-sensitively, so a name written with
                    // different capitalisation or spacing does not match.
                    if (strategyNotes.Contains(knownSystemType))
                    {
                        return knownSystemType;
                    }
                }
            }

            return null;
        }
        #endregion

        #region GetInstrumentConfiguration
        private GE.Healthcare.UNICORN.Common.Instrument.InstrumentConfiguration GetInstrumentConfiguration()
        {
            // Returns null when there is no session or instrument service.
            var instrumentService = Session?.GetInstrumentService();
            if (instrumentService == null)
            {
                return null;
            }

            // The configuration is looked up by the session's system name.
            return instrumentService.GetInstrumentConfiguration(Session.SystemName);
        }
        #endregion

        /// <summary>
        /// Get current system status
        /// </summary>
        public UNICORNExtendedAPI.IInstrumentStatus GetCurrentSystemStatus()
        {
            DateTimeOffset utcTime;
            try
            {
                var instrumentStateService = this.Session.GetInstrumentStateService();
                SystemState systemState = instrumentStateService.GetSystemState(out utcTime);
                int scoutingIndex = instrumentStateService.GetScoutingIndex(out utcTime);
                string blockname = instrumentStateService.BlockName;

                string methodName = this.Session.GetRunService().GetCurrentMethodName();

                UNICORNExtendedAPI.SystemRunState state;

                var status = new InstrumentStatus();
                // SystemState is mapped to SystemRunState by name, ignoring case; a state whose
                // name has no counterpart leaves SystemState at its default value.
                if (Enum.TryParse(systemState.ToString(), true, out state))
                {
                    status.SystemState = state;
                }

                status.RunStartTime = this.DataHandlerCurve.RunStartTime;
                status.MethodName = methodName;
                status.ScoutIndex = scoutingIndex;
                status.BlockName = blockname;
                // IsInstrumentAvailable wraps its own failures, and the catch below wraps them
                // again.
                status.InstrumentAvailable = IsInstrumentAvailable();
                // The database flag is the cached value, not a fresh check.
                status.DatabaseAvailable = mDatabaseAvailability;
                
                return status;
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to get current system status", exc);
            }
        }


        /// <summary>
        /// Get Database status
        /// </summary>
        public bool IsDatabaseAvailable()
        {            
            // Returns the cached flag, set by the start-up check and by database availability
            // events.
            return mDatabaseAvailability;
        }
        #endregion

        #region GetConnectedUsers

        /// <summary>
        /// Gets connected user and client information
        /// </summary>
        public List<UNICORNExtendedAPI.ConnectionInfo> GetConnectedUsers()
        {
            try
            {
                var connections = this.Session.GetAllConnections();
                var connList = new List<UNICORNExtendedAPI.ConnectionInfo>();

                foreach (IConnection con in connections)
                {
                    string userName = con.UserName;
                    // Status is reported as the enum name of the connection status.
                    string status = con.Status.ToString();
                    string computerName = con.ClientComputerName;

                    connList.Add(new UNICORNExtendedAPI.ConnectionInfo(userName, computerName, status));
                }

                return connList;
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to get connected users", exc);
            }
        }
        #endregion

        #region GetCurrentCurveData

        /// <summary>
        /// Gets current curve point values for all curves with values, empty list if none.
        /// </summary>
        /// <returns>List of ITrendCurveData, contain CurveId, Data and Unit</returns>
        /// <exception cref="Exception">Generic exception if curves can't be found or something goes wrong</exception>
        public List<UNICORNExtendedAPI.ITrendCurveData> GetCurrentCurveData()
        {
            try
            {
                // The handler reads the current points through the session; ToList converts its
                // items to the API interface type.
                return this.DataHandlerCurve.GetCurrentCurveData(this.Session)
                    .ToList<UNICORNExtendedAPI.ITrendCurveData>();
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to get current curve data", exc);
            }
        }

        /// <summary>
        /// Gets all curve data for the specified curveId.
        /// </summary>
        /// <param name="curveId">Id of curve to get the data from.</param>
        /// <returns>ITrendCurveData contains CurveId, Data and Unit of the curve with the specified Id</returns>
        /// <exception cref="Exception"> Throws exception if the curve data can not be retrieved.</exception>
        public List<UNICORNExtendedAPI.ITrendCurveData> GetCurrentCurveData(int curveId)
        {
            try
            {
                return this.DataHandlerCurve.GetCurrentCurveData(this.Session, curveId).ToList<UNICORNExtendedAPI.ITrendCurveData>();               
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to get current curve data", exc);
            }
        }
        #endregion
        #region GetDefinitionsForAllTrendCurves

        /// <summary>
        /// Gets curve definitions for all available curves.
        /// </summary>
        /// <returns>ITrendCurveDefinition list containing the curve's Name, Unit, precision and Id</returns>
        /// <exception cref="Exception">Generic excception if curves can't be retrieved.</exception>
        public List<UNICORNExtendedAPI.ITrendCurveDefinition> GetDefinitionsForAllTrendCurves()
        {
            try
            {
                return this.DataHandlerCurve.GetDefinitionsForAllTrendCurves();
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to get definitions for all trend curves.", exc);
            }
        }

        #endregion
        #region GetRunData

        /// <summary>
        /// Obtains the current status data (live data) from running system.
        /// </summary>
        /// <returns>List of IRunData</returns>
        public List<UNICORNExtendedAPI.IRunData> GetRunData()
        {
            try
            {
                // Live values carry only ids; names, units and precision are joined in from the
                // status definitions by id.
                List<UNICORNExtendedAPI.IStatusData> liveStatusData = DataHandlerStatus.GetCurrentStatusData(Session, Connection);
                List<UNICORNExtendedAPI.IStatusDataDefinition> statusDefinitions = DataHandlerStatus.GetStatusDataDefinitions(Session);
                List<UNICORNExtendedAPI.IRunData> dataList = new List<UNICORNExtendedAPI.IRunData>();
                foreach (UNICORNExtendedAPI.IStatusData statusData in liveStatusData)
                {
                    // SingleOrDefault throws when two definitions share an id, which surfaces as
                    // the wrapped run data exception; a value with no matching definition is
                    // skipped.
                    UNICORNExtendedAPI.IStatusDataDefinition definition = statusDefinitions.SingleOrDefault(x => x.Id == statusData.Id);
                    if (definition != null)
                    {
                        object value;
                        // The first non-null of float, int and string is used, in that order, so
                        // an entry with both float and int values reports the float; an entry with
                        // none of them is dropped.
                        if (statusData.ValueFloat != null)
                        {
                            value = statusData.ValueFloat;

                        }
                        else if (statusData.ValueInt != null)
                        {
                            value = statusData.ValueInt;
                        }
                        else if (statusData.ValueString != null)
                        {
                            value = statusData.ValueString;
                        }
                        else
                        {
                            continue;
                        }

                        dataList.Add(new RunData(statusData.Id, definition.Name, value, definition.Unit,
                            definition.Precision));
                    }
                }
                return dataList;
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to get run data.", exc);
            }
        }
        #endregion
        #region GetUtilizationData

        /// <summary>Get utilization data of instrument from rangeBegin to rangeEnd.</summary>
        /// <returns>The InstrumentUtilization object.</returns>
        public SortedList<DateTime, UNICORNExtendedAPI.IInstrumentUtilization> GetUtilizationData(DateTime startTime, DateTime endTime, UNICORNExtendedAPI.UtilizationType utilType)
        {
            // Checked before the try, so this exception is not wrapped.
            if (this.mUtilCalc == null)
            {
                throw new Exception("UtilizationStatistics object isn't initiated.");
            }
            try
            {
                // Statistics always come back per day; other granularities are built from that
                // daily list.
                SortedList<DateTime, UNICORNExtendedAPI.IInstrumentUtilization> utilDaily = this.mUtilCalc.CalcStats(startTime, endTime);
                if (utilType != UNICORNExtendedAPI.UtilizationType.Daily)
                {
                    utilDaily = this.CalcUtilCustom(utilDaily, utilType);
                }
                return utilDaily;
            }
            catch (Exception exc)
            {
                throw new Exception("Unable to get utilization data.", exc);
            }
        }
        #endregion

        #region IsUNICORNExtensionReady
        public bool IsUNICORNExtensionReady()
        {
            // True only after StartInit has completed every step.
            return this.ExtensionProperlyInitialized;
        }

        public object GetUserSettingValue(string settingIdentifier, string userName, UNICORNExtendedAPI.ApplicationTypeName applicationTypeName)
        {
            // The API enum is mapped by name to the session enum; Enum.Parse throws
            // ArgumentException when a name has no counterpart, and this method wraps no
            // exceptions.
            GE.Healthcare.UNICORN.Common.Data.ApplicationTypeName appTypeName = (GE.Healthcare.UNICORN.Common.Data.ApplicationTypeName)Enum.Parse(typeof(GE.Healthcare.UNICORN.Common.Data.ApplicationTypeName), applicationTypeName.ToString());
            var userSettingCollection = this.Session.GetUserService().GetUserSettings(settingIdentifier, userName, appTypeName);
            // The returned collection is queried again by user name to pick that user's entry.
            var userSetting = userSettingCollection.GetUserSettings(userName);
            return userSetting.UserSettingsValue;
        }

        public string GetSystemRunStateMessage(UNICORNExtendedAPI.SystemRunState systemRunState)
        {
            SystemState runState;
            // Mapped by name, ignoring case; a state with no SPDC counterpart returns its own enum
            // name instead of a localized message.
            if (Enum.TryParse(systemRunState.ToString(), true, out runState))
            {
                return LocalStringBuilder.GetUniqueInstance().GetMessage(runState);
            }

            return systemRunState.ToString();
        }
        #endregion
        #region private methods

        /// <summary>Caculate utilization results across time value in currently running utilization calculation.</summary>
        private SortedList<DateTime, UNICORNExtendedAPI.IInstrumentUtilization> CalcUtilCustom(SortedList<DateTime,
            UNICORNExtendedAPI.IInstrumentUtilization> utilDaily, UNICORNExtendedAPI.UtilizationType utilType)
        {
            var utilMonthly = new SortedList<DateTime, UNICORNExtendedAPI.IInstrumentUtilization>();

            // Only Monthly is handled; any other type returns the daily list unchanged.
            if (utilType == UNICORNExtendedAPI.UtilizationType.Monthly)
            {
                int month = 0;
                var beginDate = DateTime.MinValue;
                foreach (KeyValuePair<DateTime, UNICORNExtendedAPI.IInstrumentUtilization> singleDay in utilDaily)
                {
                    // A new entry starts when the month changes, keyed by the first of that month
                    // and starting from that day's object; later days of the same month add their
                    // Idle, Offline and Running into it. Example: days 30 Mar, 31 Mar and 1 Apr
                    // give keys 1 Mar and 1 Apr, the March entry holding the sum of both March
                    // days.
                    if (singleDay.Key.Month != month || beginDate == DateTime.MinValue)
                    {
                        beginDate = new DateTime(singleDay.Key.Year, singleDay.Key.Month, 1);
                        utilMonthly.Add(beginDate, singleDay.Value);
                        month = singleDay.Key.Month;
                    }
                    else
                    {
                        utilMonthly[beginDate].Idle += singleDay.Value.Idle;
                        utilMonthly[beginDate].Offline += singleDay.Value.Offline;
                        utilMonthly[beginDate].Running += singleDay.Value.Running;
                    }
                }
                return utilMonthly;
            }
            return utilDaily;
        }


        #region Listeners
        /// <summary>Iterate all the predefined events and register listeners.</summary>
        protected void RegisterListeners()
        {
            
            // Without a connection and session nothing is registered, and no utilization or
            // new-run events reach this class.
            if (Connection != null && Session != null)
            {
                
                var eventService = Session.GetEventService();
                eventService.RegisterListener(Connection, new EventHandler<ErrorEventArgs>(WhenErrorEvent));
                eventService.RegisterListener(Connection, new EventHandler<NewRunEventArgs>(WhenNewRunStarted));
                eventService.RegisterListener(Connection, new EventHandler<SystemStateEventArgs>(WhenSystemStateEvent));
                eventService.RegisterListener(Connection, new EventHandler<AliveEventArgs>(WhenIsAlive));
                eventService.RegisterListener(Connection,
                    new EventHandler<DatabaseAvailabilityChangedEventArgs>(WhenDatabaseAvailabilityChanged));
            }
        }

        private void WhenErrorEvent(object sender, ErrorEventArgs e)
        {
        }

        /// <summary>Iterate all the predefined events and unregister listeners.</summary>
        protected void UnRegisterListeners()
        {
            // Uses the same handler methods as RegisterListeners, plus the shutdown handler.
            if (Connection != null && Session != null)
            {
                var eventService = Session.GetEventService();
                eventService.UnRegisterListener(Connection, new EventHandler<ErrorEventArgs>(WhenErrorEvent));
                eventService.UnRegisterListener(Connection, new EventHandler<NewRunEventArgs>(WhenNewRunStarted));
                eventService.UnRegisterListener(Connection, new EventHandler<SystemStateEventArgs>(WhenSystemStateEvent));
                eventService.UnRegisterListener(Connection, new EventHandler<ShutDownEventArgs>(WhenSystemShutDown));
                eventService.UnRegisterListener(Connection, new EventHandler<AliveEventArgs>(WhenIsAlive));
                eventService.UnRegisterListener(Connection,
                    new EventHandler<DatabaseAvailabilityChangedEventArgs>(WhenDatabaseAvailabilityChanged));
            }
        }

        private void WhenDatabaseAvailabilityChanged(object sender, DatabaseAvailabilityChangedEventArgs e)
        {
            // Each event handler queues its work on the thread pool with the event arguments as
            // state and returns; the worker checks the state's type before using it.
            ThreadPool.QueueUserWorkItem(DatabaseAvailability, e);
        }

        private void DatabaseAvailability(object state)
        {
            if (state is DatabaseAvailabilityChangedEventArgs eventArgs)
            {
                // The flag takes IsRestored directly, so an event with IsRestored false keeps the
                // database marked unavailable until an event with IsRestored true arrives.
                mDatabaseAvailability = eventArgs.IsRestored;
            }
        }

        private void WhenIsAlive(object sender, AliveEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(IsAlive, e);
        }

        private void IsAlive(object state)
        {
            try
            {
                // While the instrument is in controlled shutdown, each alive event records Init in
                // the live utilization; failures, including those from IsInstrumentAvailable, are
                // logged and not rethrown.
                if (!IsInstrumentAvailable())
                {
                    mUtilCalc.CalcLiveUtil(UtilHelper.UtilType.Init);
                }
            }
            catch (Exception exc)
            {
                Logger.LogErrorToUNICORNLog("IsAlive event could not be handled", exc);
            }
        }


        private void WhenSystemStateEvent(object sender, SystemStateEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(SystemStateChange, e);
        }

        private void SystemStateChange(object state)
        {
            if (state is SystemStateEventArgs systemState)
            {
                // MethodRunning and Watch both count as Running, Idle as Idle and Initializing as
                // Init; any other state leaves the live utilization unchanged.
                if (systemState.State == SystemState.MethodRunning ||
                    systemState.State == SystemState.Watch)
                {
                    mUtilCalc.CalcLiveUtil(UtilHelper.UtilType.Running);
                }

                if (systemState.State == SystemState.Idle)
                    mUtilCalc.CalcLiveUtil(UtilHelper.UtilType.Idle);

                if (systemState.State == SystemState.Initializing)
                    mUtilCalc.CalcLiveUtil(UtilHelper.UtilType.Init);
            }
        }

        private void WhenNewRunStarted(object sender, NewRunEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(NewRunStarted, e);
        }

        private void NewRunStarted(object state)
        {
            // On a state of the wrong type the problem is logged and the curve handler is not
            // touched.
            if (!(state is NewRunEventArgs))
            {
                Logger.LogErrorToUNICORNLog("NewRunStarted event state is null");
                return;
            }

            // Tells the curve handler a new run began; GetCurrentSystemStatus reads its
            // RunStartTime.
            this.DataHandlerCurve.NewRunStarted();
        }

        private void WhenSystemShutDown(object sender, ShutDownEventArgs e)
        {
        }
        #endregion

        #endregion

        #region Audit trail report

        /// <summary>
        /// Get the service information
        /// </summary>
        public string GetServiceDataInfo()
        {
            try
            {
               return Session.GetInstrumentService().GetOperationalStatistics();
                
            }
            catch
            {
                // The original exception is not attached, so callers see only this message.
                throw new Exception("Unable to recive the service information");
            }
        }

        /// <summary>
        /// Get the audit trail log passed in between startTime and endTime
        /// </summary>
        public string GetAuditTrailLog(DateTime startTime, DateTime endTime)
        {
            if (this.mUtilCalc == null)
            {
                // Created here when StartInit did not create it, so the audit trail can be read
                // even if start-up stopped early.
                this.mUtilCalc = new UtilizationStatistics(this.Session, this.Logger);
            }
            return mUtilCalc.GetAuditTrail(startTime, endTime);
        }

        /// <summary>
        /// Gets the path
        /// </summary>
        public string GetCustomPath(string nameOfElement)
        {
           var config = this.Session.GetConfigurationService();
            string pathName = string.Empty;
            // Only the name UNICORN LOG, in any letter case, is recognised; any other name returns
            // an empty string, and a null name throws.
            if (nameOfElement.ToUpper() == "UNICORN LOG")
            {
                pathName = config.LogPath;
            }
            return pathName;
        }

        #endregion

        #region System report  

        public IDictionary<string, string> GetSystemReportData()
        {
            var data = new Dictionary<string, string>();
            try
            {               
                // SystemName is read first; if that fails, the catch logs it and an empty
                // dictionary is returned.
                string sysName = Session.SystemName;
                string computerInfoErrorMessage = string.Empty;
                string databaseErrorMessage = string.Empty;
                string systemICInfoErrorMessage = string.Empty;
                string clientInfoErrorMessage = string.Empty;
                string instrumentserverInfoErrorMessage = string.Empty;

                // Each helper catches its own exception and returns an empty string with the
                // message, so one failing part still leaves all five keys in the result.
                var computerInfo = this.GetComputerInformation(out computerInfoErrorMessage);
                data.Add("computerinfo", computerInfo);
                var databaseInfo = this.DatabaseInformation(out databaseErrorMessage);
                data.Add("databaseinfo", databaseInfo);
                var systemICInfo = this.SystemICInformation(sysName, out systemICInfoErrorMessage);
                data.Add("systemicinfo", systemICInfo);
                var clientInfo = this.GetClientInformation(out clientInfoErrorMessage);
                data.Add("clientinfo", clientInfo);
                var instrumemntServerInfo = this.GetInstrumemntServerInformation(sysName, out instrumentserverInfoErrorMessage);
                data.Add("instrumentServerInfo", instrumemntServerInfo);

                if (!string.IsNullOrEmpty(computerInfoErrorMessage) || !string.IsNullOrEmpty(databaseErrorMessage) || !string.IsNullOrEmpty(systemICInfoErrorMessage)
                    || !string.IsNullOrEmpty(clientInfoErrorMessage) || !string.IsNullOrEmpty(instrumentserverInfoErrorMessage))
                {
                    // All non-empty messages are joined without separators and logged as one
                    // entry.
                    string errorMessage = "Unable to get System Report data : " + computerInfoErrorMessage + databaseErrorMessage + systemICInfoErrorMessage
                        + clientInfoErrorMessage + instrumentserverInfoErrorMessage;
                    this.Logger.LogErrorToUNICORNLog(errorMessage);
                }
            }
            catch (Exception exc)
            {
                // A failure here returns whatever keys were added before it.
                this.Logger.LogErrorToUNICORNLog(exc.Message, exc);
            }
            return data;
        }

        private string GetComputerInformation(out string errorMessage)
        {
            string info = string.Empty;
            errorMessage = string.Empty;
            try
            {
                // Returns the system information XML as text, or an empty string with the
                // exception message in errorMessage; the four helpers below follow the same
                // pattern.
                info = this.Session.GetConfigurationService().GetSystemInformation().OuterXml.ToString();
            }
            catch (Exception exc)
            {
                errorMessage = exc.Message;
            }
            return info;
        }

        private string DatabaseInformation(out string errorMessage)
        {
            string databaseInfo = string.Empty;
            errorMessage = string.Empty;
            try
            {
                databaseInfo = this.Session.GetDatabaseInformation();
            }
            catch (Exception exc)
            {
                errorMessage = exc.Message;
            }
            return databaseInfo;
        }

        private string SystemICInformation(string systemName, out string errorMessage)
        {
            string systemIC = string.Empty;
            errorMessage = string.Empty;
            try
            {
                // The configuration object is turned into text with ToString, so the output format
                // is that type's.
                systemIC = this.Session.GetInstrumentService().GetInstrumentConfiguration(systemName).ToString();
            }
            catch (Exception exc)
            {
                errorMessage = exc.Message;
            }
            return systemIC;
        }

        private string GetClientInformation(out string errorMessage)
        {
            string clientInfo = string.Empty;
            errorMessage = string.Empty;
            try
            {
                clientInfo = "UNICORN "
                                 + this.Session.GetConfigurationService().GetUnicornClientVersion().ToString();
            }
            catch (Exception exc)
            {
                errorMessage = exc.Message;
            }
            return clientInfo;
        }

        private string GetInstrumemntServerInformation(string systemName, out string errorMessage)
        {
            string instrumentServerInfo = string.Empty;
            errorMessage = string.Empty;
            try
            {
                instrumentServerInfo = this.Session.GetConfigurationService().GetInstrumentServerInformationForErrorReport(systemName, intendToExport: false);
            }
            catch (Exception exc)
            {
                errorMessage = exc.Message;
            }
            return instrumentServerInfo;
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose the object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose managed,unmanaged resources
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unregistering reads Session, so if the lookup never succeeded this may run
                // GetSession's retry loop first.
                UnRegisterListeners();
                if (mNetworkHelper != null)
                {
                    mNetworkHelper.Dispose();
                    // Cleared so a second Dispose skips the helper.
                    mNetworkHelper = null;
                }
            }
        }
        #endregion
    }
    #endregion
}
