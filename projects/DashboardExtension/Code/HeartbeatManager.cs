/*
 * Periodically fills a shared Instrument model with the current system status and posts it through
 * a gateway publisher. Each beat clears every collection on the model and stamps the heartbeat
 * time. It then adds state, alerts, users, run-dependent method info and filtered run data,
 * stopping early if the instrument is unreachable. The timer is one-shot and re-armed after each
 * beat, so beats never overlap. The model is filled and handed to the publisher under a lock on
 * the instrument.
 */
using System;
using System.Linq;
using System.Threading;
using GE.Healthcare.UNICORN.PluginAPI;
using System.Collections.Generic;
using DashboardExtension.Models;
using System.Globalization;
using UNICORNExtendedAPI;

namespace DashboardExtension.Code
{
    internal class HeartbeatManager : IDisposable
    {
        private readonly GatewayPublisher<Instrument> mGatewayPublisher;
        private readonly Instrument mInstrument;
        private readonly IUNICORNExtendedAPI mExtendedApi;
        private readonly ILogTextMessageAPI mLogger;
        private Timer mHeartbeatTimer;
        /// <summary>
        /// Cached so that the same alert, with its first timestamp, is reported on every beat until
        /// the instrument is reachable again.
        /// </summary>
        private Alert mDisconnectedAlert;
        /// <summary>
        /// Created on the first beat that finds the database unavailable and reused afterwards.
        /// </summary>
        private Alert mDatabaseUnAvailableAlert;
        /// <summary>
        /// Run data ids to publish. It is empty when no filter is configured and null if the
        /// configured text could not be parsed; in both cases no run data is sent.
        /// </summary>
        private List<int> mRunDatafilter;

        public HeartbeatManager(GatewayPublisher<Instrument> gatewayPublisher, IUNICORNExtendedAPI extendedApi, ILogTextMessageAPI logger, int beatInterval, Instrument instrument , string rundatafilter)
        {
            mGatewayPublisher = gatewayPublisher;
            mExtendedApi = extendedApi;
            mLogger = logger;
            BeatInterval = beatInterval;
            mInstrument = instrument;
            try
            {
                // Parses a comma-separated id list; for example, "3,7,12" gives 3, 7 and 12. Any
                // item that is not an integer throws and lands in the catch.
                mRunDatafilter = string.IsNullOrEmpty(rundatafilter) ? new List<int>() : rundatafilter.Split(',').Select(int.Parse).ToList(); 
            } 
            catch (Exception)
            {
                string  txt = mInstrument.Name + " can not send run data to My Instruments dashboard due to missing run data configuration. Please, use the My Instruments dashboard configuration tool [Administration] to configure run data for " + mInstrument.Name + ".";
                mLogger?.LogWarningToUNICORNLog(txt);
            }
            // Created stopped, then started with zero delay and no period; DoBeat schedules every
            // later beat.
            mHeartbeatTimer = new Timer(DoBeat, this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            mHeartbeatTimer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        public int BeatInterval { get; set; }

        private void DoBeat(object state)
        {
            try
            {
                mHeartbeatTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                // the publisher serializes the instrument under the same lock, after this beat has filled it
                lock (mInstrument)
                {
                    UpdateHeartBeat();
                    mGatewayPublisher.PublishData(mInstrument);
                }
            }
            catch (Exception exp)
            {
                mLogger.LogErrorToUNICORNLog("Failed to generate or send heartbeat to My Instruments dashboard", exp);
            }
            finally
            {
                try
                {
                    // Next beat BeatInterval seconds after this one ends. The ?. and the catch
                    // cover a Dispose that happens during the beat.
                    mHeartbeatTimer?.Change(BeatInterval * 1000, -1);
                }
                catch (ObjectDisposedException)
                {
                    // disposed while this beat ran: no next beat
                }
            }
        }

        /// <summary>
        /// Clears first, so each beat sends only current values. An unavailable instrument yields
        /// only the Disconnected state and alert. Otherwise the state message follows, then a
        /// database alert if needed, users, unhandled alerts, run-dependent entries and filtered
        /// run data.
        /// </summary>
        private void UpdateHeartBeat()
        {
            var currentSystemStatus = mExtendedApi.GetCurrentSystemStatus();
            mInstrument.SystemStates.Clear();
            mInstrument.Users.Clear();
            mInstrument.Alerts.Clear();
            mInstrument.SystemMethodInfo.Clear();
            mInstrument.RunData.Clear();
            mInstrument.Heartbeat = DateTime.Now.ToString(CultureInfo.InvariantCulture);

            if (!currentSystemStatus.InstrumentAvailable)
            {
                if (mDisconnectedAlert == null)
                {
                    mDisconnectedAlert = new Alert(new DateTimeOffset(DateTime.Now).ToString(), "Error", "No connection to the instrument.");
                }
                mInstrument.SystemStates.Add(new SystemState("State", "Disconnected"));
                mInstrument.Alerts.Add(mDisconnectedAlert);
                return;
            }
            // The instrument is available here, so a later disconnect creates a fresh alert with a
            // new time.
            mDisconnectedAlert = null;

            var systemRunState = currentSystemStatus.SystemState;
            // Runtime, method, block and scouting entries are added only outside these states.
            var isRunDependent = !(systemRunState == SystemRunState.None
                                   || systemRunState == SystemRunState.Disconnected
                                   || systemRunState == SystemRunState.Initializing
                                   || systemRunState == SystemRunState.UncertainConfiguration
                                   || systemRunState == SystemRunState.Disposing);
            var systemRunStateMessage = mExtendedApi.GetSystemRunStateMessage(systemRunState);
            mInstrument.SystemStates.Add(new SystemState("State", systemRunStateMessage));

            if (!currentSystemStatus.DatabaseAvailable)
            {
                if (mDatabaseUnAvailableAlert == null)
                {
                    mDatabaseUnAvailableAlert = new Alert(new DateTimeOffset(DateTime.Now).ToString(), "Error", "No connection to the database.");
                }
                mInstrument.Alerts.Add(mDatabaseUnAvailableAlert);
            }

            var users = mExtendedApi.GetConnectedUsers();
            foreach (var user in users)
            {
                // The API user status is published as the role.
                var modelUser = new Models.User(user.UserName, user.Status, user.ClientName);
                mInstrument.Users.Add(modelUser);
            }

            var alerts = mExtendedApi.GetUnhandledAlerts();
            foreach (var alert in alerts)
            {
                mInstrument.Alerts.Add(new Alert(alert.TimeStamp.ToString(), alert.Type.ToString(), alert.Info));
            }

            if (isRunDependent)
            {
                AddRunDependentStatuses(currentSystemStatus);
            }

            var rundata = mExtendedApi.GetRunData();
            foreach (var rd in rundata)
            {
                // Only run data whose Id is in the configured filter is added.
                if (mRunDatafilter != null && mRunDatafilter.Contains(rd.Id))
                {
                    mInstrument.RunData.Add(new RunData(rd.Name, TypCast(rd), rd.Unit));
                }
            }



        }

        /// <summary>
        /// Turns a run data value into text. Double and float use the invariant fixed format, two
        /// decimals by default, so 3.14159 gives "3.14". Int and bool use ToString, and any other
        /// value is cast to string.
        /// </summary>
        private static string TypCast(IRunData runData)
        {
            string returnVal;
            var type = runData.Value.GetType();
            if (type == typeof(double))
            {
                returnVal = ((double)runData.Value).ToString("F", CultureInfo.InvariantCulture);
            }
            else if (type == typeof(int))
            {
                returnVal = ((int)runData.Value).ToString();
            }
            else if (type == typeof(float))
            {
                returnVal = ((float)runData.Value).ToString("F", CultureInfo.InvariantCulture);
            }
            else if (type == typeof(bool))
            {
                returnVal = ((bool)runData.Value).ToString();
            }
            else
            {
                returnVal = ((string)runData.Value);
            }
            return returnVal;
        }
        private void AddRunDependentStatuses(IInstrumentStatus currentSystemStatus)
        {
            var runStartTime = currentSystemStatus.RunStartTime;
            // Elapsed time since the run started as days.hours:minutes:seconds, with only seconds
            // padded; for example, 1 day 2 h 5 min 7 s gives "1.2:5:07".
            mInstrument.SystemStates.Add(new SystemState("Runtime", (DateTime.Now - runStartTime).ToString(@"d\.h\:m\:ss")));
            if (!string.IsNullOrEmpty(currentSystemStatus.MethodName))
            {
                mInstrument.SystemMethodInfo.Add(new SystemMethodInfo("Method", currentSystemStatus.MethodName));
            }
            if (!string.IsNullOrEmpty(currentSystemStatus.BlockName))
            {
                mInstrument.SystemMethodInfo.Add(new SystemMethodInfo("Block", currentSystemStatus.BlockName));
            }
            // A scout index of 0 is not reported.
            if (currentSystemStatus.ScoutIndex != 0)
            {
                mInstrument.SystemMethodInfo.Add(new SystemMethodInfo("Scouting", currentSystemStatus.ScoutIndex.ToString(CultureInfo.InvariantCulture)));
            }
        }

        ~HeartbeatManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Shared by Dispose and the finalizer. It stops, disposes and nulls the timer, which the
        /// ?. in DoBeat's finally checks; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (mHeartbeatTimer != null)
            {
                mHeartbeatTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                mHeartbeatTimer.Dispose();
            }
            mHeartbeatTimer = null;
        }
    }
}
