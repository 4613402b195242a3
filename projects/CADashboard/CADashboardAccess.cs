/*
 * Keeps an in-memory registry of instruments for the dashboard, reached through one lazily created
 * shared instance. Each instrument is stored twice under its Id: an elevated copy that keeps the
 * remote-control value and a view copy where it is blanked. Post sorts incoming JSON payloads, by
 * trial parsing or by an explicit request name, into instrument, curve-data and usage-data
 * updates. Curve and usage updates apply only to instruments already added by an instrument
 * update. Reads and writes of both dictionaries take one lock, and CleanupInstruments drops
 * entries not updated since a cutoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CADashboard.Models;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.UNICORN.Security.AccessControl;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace CADashboard
{
    public class CADashboardAccess : IGatewayAccess, IGatewayCoreGeneralApi
    {
        /// <summary>
        /// Request names for the two-argument Post, compared ignoring case, so "UpdateInstrument"
        /// selects the same branch.
        /// </summary>
        private const string REQUEST_UPDATE_INSTRUMENT_USAGE_DATA = "updateinstrumentusagedata";
        private const string REQUEST_UPDATE_INSTRUMENT_CURVE_DATA = "updateinstrumentcurvedata";
        private const string REQUEST_UPDATE_INSTRUMENT = "updateinstrument";
        private static readonly ILogger mLogger = CADashboard.Logger.Instance;
        private static readonly object mComponentLocker = new object();
        /// <summary>
        /// Volatile so a thread reading it outside the lock in Instance sees a fully constructed
        /// object.
        /// </summary>
        private static volatile CADashboardAccess mInstance;

        public string PostValue { get; set; }

        /// <summary>
        /// Both start null and are created on first use by the properties below; keys are
        /// instrument Ids.
        /// </summary>
        private Dictionary<string, Instrument> mInstrumentsElevated;
        private Dictionary<string, Instrument> mInstrumentsView;
        /// <summary>
        /// One lock covers both dictionaries and the instruments in them, so an update changes the
        /// elevated and view copies as a single step.
        /// </summary>
        private readonly object mInstrumentLock;

        /// <summary>
        ///     Contains elevated info about instruments
        /// </summary>
        private Dictionary<string, Instrument> InstrumentsElevated
        {
            get => mInstrumentsElevated ??
                   (mInstrumentsElevated =
                       new Dictionary<string, Instrument>());
            set => mInstrumentsElevated = value;
        }

        /// <summary>
        ///     Contains less critical info about the instrument.
        /// </summary>
        private Dictionary<string, Instrument> InstrumentsView
        {
            get => mInstrumentsView ??
                   (mInstrumentsView = new Dictionary<string, Instrument>());
            set => mInstrumentsView = value;
        }

        public IAccessControl AccessControl { get; set; }

        private CADashboardAccess()
        {
            mInstrumentLock = new object();
        }

        /// <summary>
        ///     Singleton for GatewayAccess implementation
        /// </summary>
        public static CADashboardAccess Instance
        {
            // Double-checked locking: the outer check skips the lock once the instance exists, the
            // inner one stops two threads that both saw null from each creating an instance.
            get
            {
                if (mInstance == null)
                {
                    lock (mComponentLocker)
                    {
                        if (mInstance == null)
                        {
                            mInstance = new CADashboardAccess();
                        }
                    }
                }

                return mInstance;
            }
        }

        /// <summary>
        /// Returns the live dictionary, not a copy; the lock covers only fetching the reference.
        /// </summary>
        public Dictionary<string, Instrument> GetInstrumentsElevated()
        {
            lock (mInstrumentLock)
            {
                return InstrumentsElevated;
            }
        }

        public Dictionary<string, Instrument> GetInstrumentsView()
        {
            lock (mInstrumentLock)
            {
                return InstrumentsView;
            }
        }

        /// <summary>
        ///     Cleans up the instruments of Elevated and View that haven't been updated since the cleanupTimePoint.
        /// </summary>
        /// <param name="cleanupTimePoint">The time point</param>
        internal void CleanupInstruments(DateTime cleanupTimePoint)
        {
            lock (mInstrumentLock)
            {
                // A ToList snapshot is iterated because removing from a Dictionary while
                // enumerating it throws. The test is strict: with a cutoff of 12:00:00, an entry
                // updated at 11:59:59 is removed and one updated at exactly 12:00:00 stays.
                foreach (var instrument in InstrumentsElevated.ToList())
                {
                    if (instrument.Value.LastUpdateTime < cleanupTimePoint)
                    {
                        mLogger.LogTrace("Cleanup of instrument: " + instrument.Value.Name);
                        InstrumentsElevated.Remove(instrument.Key);
                    }
                }

                // View entries are judged on their own timestamps, which updates set separately
                // from the elevated ones.
                foreach (var instrument in InstrumentsView.ToList())
                {
                    if (instrument.Value.LastUpdateTime < cleanupTimePoint)
                    {
                        mLogger.LogTrace("Cleanup of instrument: " + instrument.Value.Name);
                        InstrumentsView.Remove(instrument.Key);
                    }
                }
            }
        }

        /// <summary>
        ///     Implements IGatewayAccess Post
        /// </summary>
        public void Post(object incomingValue)
        {
            // Picks the request type by trying each model in turn: a payload that parses as an
            // instrument with a non-null Id is an instrument update, otherwise a curve-data list,
            // otherwise usage data. Every failed parse logs a warning, and a payload matching none
            // is dropped without error.
            if (incomingValue != null)
            {
                if (GetDataModelFromJson<Instrument>(incomingValue)?.Id != null)
                {
                    Post(incomingValue, REQUEST_UPDATE_INSTRUMENT);
                }
                else if (GetDataModelFromJson<List<CurveDataItem>>(incomingValue) != null)
                {
                    Post(incomingValue, REQUEST_UPDATE_INSTRUMENT_CURVE_DATA);
                }
                else if (GetDataModelFromJson<UsageData>(incomingValue) != null)
                {
                    Post(incomingValue, REQUEST_UPDATE_INSTRUMENT_USAGE_DATA);
                }
            }
            else
            {
                mLogger.LogWarning("Attempt to post a null value.");
            }
        }


        /// <summary>
        ///     Handles updates from UI.
        /// </summary>
        public void Post(object incomingValue, string description)
        {
            // Any exception, including the argument checks below, is logged and rethrown, so
            // callers still see the failure.
            try
            {
                if (description == null)
                {
                    throw new ArgumentNullException(nameof(description), "Parameter can not be null.");
                }

                if (incomingValue == null)
                {
                    throw new ArgumentNullException(nameof(incomingValue), "Parameter can not be null.");
                }

                if (description.Equals(REQUEST_UPDATE_INSTRUMENT, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Parsing twice yields two separate objects, so blanking RemoteControl on the
                    // view copy never touches the elevated one.
                    var instrumentElevated = GetDataModelFromJson<Instrument>(incomingValue);
                    var instrumentView = GetDataModelFromJson<Instrument>(incomingValue);

                    if (instrumentElevated == null)
                    {
                        throw new ArgumentException("The argument incomingObject is not of Instrument type.");
                    }

                    lock (mInstrumentLock)
                    {
                        // Presence is checked only in the elevated dictionary; a known Id updates
                        // both stored objects in place, an unknown Id is added to both.
                        if (InstrumentsElevated.ContainsKey(instrumentElevated.Id))
                        {
                            UpdateInstrumentElevated(instrumentElevated);
                            UpdateInstrumentViewer(instrumentView);
                        }
                        else
                        {
                            mLogger.LogTrace("Adding instrument with id:" + instrumentElevated.Id + " name:" + instrumentElevated.Name);
                            instrumentElevated.LastUpdateTime = DateTime.Now;
                            // Both copies start with the same timestamp, so a new instrument is
                            // aged alike in both dictionaries.
                            instrumentView.LastUpdateTime = instrumentElevated.LastUpdateTime;
                            instrumentView.RemoteControl = "";
                            InstrumentsElevated.Add(instrumentElevated.Id, instrumentElevated);
                            InstrumentsView.Add(instrumentView.Id, instrumentView);
                        }
                    }
                }
                else if (description.Equals(REQUEST_UPDATE_INSTRUMENT_CURVE_DATA,
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    var curveDataItems = GetDataModelFromJson<List<CurveDataItem>>(incomingValue);

                    // An empty list has no first item to choose an instrument from, so it is
                    // ignored.
                    if (curveDataItems == null || !curveDataItems.Any()) return;
                    lock (mInstrumentLock)
                    {
                        // Only the first item's Id selects the instrument; the whole list is
                        // stored under it.
                        var instrumentId = curveDataItems.First().Id;

                        if (InstrumentsElevated.ContainsKey(instrumentId))
                        {
                            // Both dictionaries receive the same list object, so the two copies
                            // share one curve list.
                            CurveData(InstrumentsElevated, curveDataItems, instrumentId);
                            CurveData(InstrumentsView, curveDataItems, instrumentId);
                        }
                        else
                        {
                            mLogger.LogWarning("Request to update curve data for unknown instrument ignored, id: " + instrumentId);
                        }
                    }
                }
                else if (description.Equals(REQUEST_UPDATE_INSTRUMENT_USAGE_DATA,
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    var usageData = GetDataModelFromJson<UsageData>(incomingValue);

                    if (usageData == null) return;
                    lock (mInstrumentLock)
                    {
                        // The same UsageData object goes into both copies; only the Usage summary
                        // is built separately for each.
                        var instrumentId = usageData.InstrumentId;

                        if (InstrumentsElevated.ContainsKey(instrumentId))
                        {
                            UpdateUsageData(InstrumentsElevated, usageData, instrumentId);
                            UpdateUsageData(InstrumentsView, usageData, instrumentId);
                        }
                        else
                        {
                            mLogger.LogWarning("Request to update usage data for unknown instrument ignored, id: " + instrumentId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLogger.LogError(ex, "Failed to handle update request of instrument");
                throw;
            }
        }

        /// <summary>
        /// Adds a "usage" extension once, found ignoring case, then stores the raw usage data and
        /// derives Usage from its accumulated idle, run and offline times. An Id absent from the
        /// given dictionary throws KeyNotFoundException, which Post logs and rethrows.
        /// </summary>
        private static void UpdateUsageData(Dictionary<string, Instrument> instruments, UsageData usageData, string id)
        {
            if (!instruments[id].Extensions.Any(x => x.Key.Equals("usage", StringComparison.InvariantCultureIgnoreCase)))
            {
                instruments[id].Extensions.Add(new Extension("usage", true));
            }

            instruments[id].UsageData = usageData;
            instruments[id].Usage = new Usage()
            {
                IdleTime = usageData.AccumulatedUsage.IdleTime,
                RunTime = usageData.AccumulatedUsage.RunTime,
                OfflineTime = usageData.AccumulatedUsage.OfflineTime
            };
        }

        /// <summary>
        /// Adds a "curve" extension if none exists, found ignoring case, then replaces the whole
        /// run curve with the new list.
        /// </summary>
        private static void CurveData(Dictionary<string, Instrument> instruments, List<CurveDataItem> curveDataItems, string id)
        {
            if (!instruments[id].Extensions.Any(x => x.Key.Equals("curve", StringComparison.InvariantCultureIgnoreCase)))
            {
                instruments[id].Extensions.Add(new Extension("curve", true));
            }

            instruments[id].RunCurve = curveDataItems;
        }

        /// <summary>
        /// Copies the incoming fields onto the stored object rather than replacing it, so fields
        /// not listed, such as Extensions, RunCurve, UsageData and Usage, survive an instrument
        /// update. The caller already holds mInstrumentLock; taking it again is allowed because the
        /// lock is re-entrant.
        /// </summary>
        private void UpdateInstrumentElevated(Instrument instrument)
        {
            lock (mInstrumentLock)
            {
                var prevInstrument = InstrumentsElevated[instrument.Id];

                prevInstrument.Heartbeat = instrument.Heartbeat;
                prevInstrument.SystemStates = instrument.SystemStates;
                prevInstrument.Alerts = instrument.Alerts;
                prevInstrument.Image = instrument.Image;
                prevInstrument.Location = instrument.Location;
                prevInstrument.Name = instrument.Name;
                prevInstrument.SystemMethodInfo = instrument.SystemMethodInfo;
                prevInstrument.Type = instrument.Type;
                prevInstrument.Url = instrument.Url;
                prevInstrument.Users = instrument.Users;
                prevInstrument.Group = instrument.Group;
                prevInstrument.RunData = instrument.RunData;
                // Stamped on receipt rather than taken from the payload, so CleanupInstruments
                // measures time since the last update arrived.
                prevInstrument.LastUpdateTime = DateTime.Now;
                prevInstrument.RemoteControl = instrument.RemoteControl;

                // Keeps the "remoteControl" extension in step with the value: present when
                // non-empty, removed when null or empty.
                if (!string.IsNullOrEmpty(prevInstrument.RemoteControl))
                {
                    if (!prevInstrument.Extensions.Any(x =>
                        x.Key.Equals("remoteControl", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        prevInstrument.Extensions.Add(new Extension("remoteControl", true));
                    }
                }
                else
                {
                    if (prevInstrument.Extensions.Any(x =>
                        x.Key.Equals("remoteControl", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        var ext = prevInstrument.Extensions.Find(x => x.Key == "remoteControl");
                        if (ext != null) prevInstrument.Extensions.Remove(ext);
                    }
                }

                // This step only adds the "rundata" flag; an update with an empty RunData leaves
                // an existing flag in place.
                if (prevInstrument.RunData.Any())
                {
                    if (!prevInstrument.Extensions.Any(x =>
                        x.Key.Equals("rundata", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        prevInstrument.Extensions.Add(new Extension("rundata", true));
                    }
                }
            }
        }

        /// <summary>
        /// Same copy as UpdateInstrumentElevated for the view copy, except RemoteControl is always
        /// cleared and no "remoteControl" extension is managed.
        /// </summary>
        private void UpdateInstrumentViewer(Instrument instrument)
        {
            lock (mInstrumentLock)
            {
                var prevInstrument = InstrumentsView[instrument.Id];

                prevInstrument.Heartbeat = instrument.Heartbeat;
                prevInstrument.SystemStates = instrument.SystemStates;
                prevInstrument.Alerts = instrument.Alerts;
                prevInstrument.Image = instrument.Image;
                prevInstrument.Location = instrument.Location;
                prevInstrument.Name = instrument.Name;
                prevInstrument.SystemMethodInfo = instrument.SystemMethodInfo;
                prevInstrument.Type = instrument.Type;
                prevInstrument.Url = instrument.Url;
                prevInstrument.Users = instrument.Users;
                prevInstrument.Group = instrument.Group;
                prevInstrument.RunData = instrument.RunData;
                prevInstrument.LastUpdateTime = DateTime.Now;
                prevInstrument.RemoteControl = "";

                if (prevInstrument.RunData.Any())
                {
                    if (!prevInstrument.Extensions.Any(x =>
                        x.Key.Equals("rundata", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        prevInstrument.Extensions.Add(new Extension("rundata", true));
                    }
                }
            }
        }

        /// <summary>
        /// Parses the payload's ToString() text, so a JSON string or a JSON token object works. A
        /// parse failure is logged with the raw data and becomes default(T), null for the reference
        /// types used here, which Post reads as "not this type".
        /// </summary>
        private static T GetDataModelFromJson<T>(object incomingObject)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(incomingObject.ToString());
            }
            catch (Exception ex)
            {
                mLogger.LogWarning(string.Format("Unable to deserialize data: {0}, Ex: {1}", incomingObject, ex));
                return default(T);
            }
        }
    }
}
