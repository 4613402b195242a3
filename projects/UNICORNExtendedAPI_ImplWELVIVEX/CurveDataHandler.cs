/*
 * Shared base for curve handlers that turn UNICORN curve data into trend curves. A subclass's Init
 * fills CurveDataDefinitions (keyed by SAC id), CurvePosToSacId and the unit names, and
 * ResetScanFrequencyMapping then seeds CurveUpdateFrequency from each definition's scan interval.
 * Incoming data passes through CheckScanFrequency, which flags curves whose interval moved and
 * sets ScanFrequencyChanged. It also passes through UpdateAccumulatedRunTime, which tracks the
 * latest point time. CurveDefinitionsUpdated clears the flags, and NewRunStarted resets run time
 * and frequencies.
 */
using GE.Healthcare.UNICORN.Common.Data;
using GE.Healthcare.UNICORN.Common.Events.EventArguments;
using GE.Healthcare.UNICORN.PluginAPI;
using GE.Healthcare.UNICORN.SPDC.Context;
using GE.Healthcare.UNICORN.SPDC.InstrumentState;
using GE.Healthcare.UNICORN.SPDC.Run;
using GE.Healthcare.UNICORN.SPDC.Session;
using GE.Healthcare.UNICORN.SPDC.Strategy;
using System;
using System.Collections.Generic;
using UNICORNExtendedAPI;
using GE.Healthcare.UNICORN.Common.Strategy;
using GE.Healthcare.UNICORN.SPDC.Instrument;

namespace UNICORNExtended
{
    public abstract class CurveDataHandler
    {
        protected Dictionary<int, int> CurvePosToSacId = new Dictionary<int, int>();
        /// <summary>
        /// Null until a subclass's Init assigns it, so anything that enumerates it needs Init to
        /// have run first.
        /// </summary>
        protected Dictionary<int, CurveDataDefinition> CurveDataDefinitions = null;
        /// <summary>
        /// Per SAC id, the last seen scan frequency and whether it changed since the flags were
        /// last cleared.
        /// </summary>
        protected Dictionary<int, CurveScanFrequency> CurveUpdateFrequency = new Dictionary<int, CurveScanFrequency>();
        private DateTimeOffset mRunStarted;
        private double mAccumulatedRunTime = 0;
        protected string RetentionTime;
        protected string RetentionVolume;
        protected ILogTextMessageAPI Logger;
        /// <summary>
        /// Tolerance so that float rounding alone does not count as a frequency change.
        /// </summary>
        protected const float Epsilon = 0.0001f;

        public abstract void Init(ISession session);

        internal abstract List<ITrendCurveDefinition> GetDefinitionsForTrendCurvesWithChangedScanFreq();
        public abstract List<ITrendCurveDefinition> GetDefinitionsForAllTrendCurves();
        internal abstract List<TrendCurveData> GetCurrentCurveData(ISession session);
        internal abstract List<TrendCurveData> GetCurrentCurveData(ISession session, int curveId);
        internal abstract List<ITrendCurveData> TrendCurveDataFromCombinedCurveEvent(CombinedCurveDataEventArgs combinedCurveDataEventArgs);

        public DateTimeOffset RunStartTime { get => mRunStarted; }
        public double AccumulatedRunTime { get => mAccumulatedRunTime; }

        public bool ScanFrequencyChanged { get; set; } = false;

        /// <summary>
        /// Drops all change flags and builds one entry per definition, starting from that
        /// definition's ScanInterval.
        /// </summary>
        protected void ResetScanFrequencyMapping()
        {
            CurveUpdateFrequency.Clear();
            foreach (var curveDataDefinition in CurveDataDefinitions)
            {
                CurveScanFrequency p = new CurveScanFrequency
                {
                    Changed = false,
                    ScanFrequency = curveDataDefinition.Value.ScanInterval
                };
                CurveUpdateFrequency.Add(curveDataDefinition.Key, p);
            }
        }

        /// <summary>
        /// Keeps the larger of the stored value and the last point's time. For example, a stored
        /// 120.0 with a last point at 118.5 stays 120.0, while a last point at 125.0 raises it to
        /// 125.0. An empty point list only logs a warning.
        /// </summary>
        protected void UpdateAccumulatedRunTime(ITrendCurveData curveData)
        {
            if (curveData.CurvePoints.Count > 0)
            {
                mAccumulatedRunTime = Math.Max(mAccumulatedRunTime, curveData.CurvePoints[curveData.CurvePoints.Count - 1].Time);
            }
            else
            {
                string text = "curveData.CurvePoints have no curve data (Count <= 0) for id: " + curveData.Id.ToString();
                Logger.LogWarningToUNICORNLog(text);
            }
        }

        /// <summary>
        /// Passes the incoming value through UnitConversion.ConvertUnit with the retention time
        /// unit and "sec", then compares it with the stored frequency; only SAC ids already in the
        /// mapping are checked. For example, a stored 0.5 and a new 0.50005 differ by 0.00005,
        /// below Epsilon, so nothing changes. A new 0.6 marks the curve changed, stores 0.6 and
        /// sets ScanFrequencyChanged.
        /// </summary>
        protected void CheckScanFrequency(int sacId, float scanFrequency)
        {
            float sec = UnitConversion.ConvertUnit(scanFrequency, RetentionTime, "sec");
            if (CurveUpdateFrequency.ContainsKey(sacId))
            {
                float old = CurveUpdateFrequency[sacId].ScanFrequency;
                if (Math.Abs(sec - old) > Epsilon
                    && CurveUpdateFrequency.TryGetValue(sacId, out CurveScanFrequency c))
                {
                    c.Changed = true;
                    c.ScanFrequency = sec;
                    CurveUpdateFrequency[sacId] = c;
                    ScanFrequencyChanged = true;
                }
            }
        }

        /// <summary>
        /// Makes a SAC call to get a curve from SAC.
        /// </summary>
        /// <param name="service">Run service used for the call.</param>
        /// <param name="sacId">SAC id of the curve.</param>
        /// <param name="externalId">3rd party Id.</param>
        /// <returns>The curve data, or null if no values were returned.</returns>
        protected TrendCurveData GetCurrentCurve(IRunService service, int sacId, int externalId)
        {
            TrendCurveData curveData = null;
            service.GetCurrentAccumulatedCurve(sacId, out float deltaTime, out float timeFirstPoint, out float[] values, out float[] accVolumes);
            // Null values mean no curve was returned; the caller gets null and must skip it.
            if (values != null)
            {
                curveData = new TrendCurveData(deltaTime, timeFirstPoint, values, accVolumes, externalId);
            }
            return curveData;
        }

        public void NewRunStarted(DateTimeOffset runStarted)
        {
            mRunStarted = runStarted;
            // Starts the accumulated time at the seconds already elapsed since the run began. For
            // example, a run started 90 s ago gives 90, and a run started now gives about 0.
            mAccumulatedRunTime = (DateTimeOffset.UtcNow - runStarted).TotalSeconds;
            // Re-seeds the frequencies so that changes from the previous run do not carry over.
            ResetScanFrequencyMapping();
        }

        public void NewRunStarted()
        {
            NewRunStarted(DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Clears every curve's Changed flag and the ScanFrequencyChanged flag but leaves the
        /// stored frequencies as they are. CurveScanFrequency is a class, so setting Changed inside
        /// the loop alters the object rather than the dictionary and does not break the
        /// enumeration.
        /// </summary>
        public void CurveDefinitionsUpdated()
        {
            foreach (var item in CurveUpdateFrequency)
            {
                item.Value.Changed = false;
            }
            ScanFrequencyChanged = false;
        }

        /// <summary>
        /// Creates an instance of TrendCurveDataDefinition by combining info from GE.Healthcare.UNICORN.Common.Strategy.CurveDataDefinition and
        /// the scan frequency mapping.
        /// </summary>
        /// <param name="sacId">Key of the CurveDataDefinition in CurveDataDefinitions collection.</param>
        /// <param name="externalId">3rd party Id.</param>
        /// <returns>TrendCurveDataDefinitions</returns>
        protected TrendCurveDataDefinition CreateTrendCurveDefinition(int sacId, int externalId)
        {
            // Unknown SAC ids come back with Enabled false and all other fields at their defaults.
            TrendCurveDataDefinition td = new TrendCurveDataDefinition();
            if (CurveDataDefinitions.ContainsKey(sacId))
            {
                td.Enabled = true;
                td.Id = externalId;
                td.Name = CurveDataDefinitions[sacId].Name;
                td.AmplitudePrecision = CurveDataDefinitions[sacId].NumberOfDecimals;
                td.TimeUnit = RetentionTime;
                td.VolumeUnit = RetentionVolume;
                td.TimePrecision = 2;
                td.VolumePrecision = 2;
                td.CurveNo = CurveDataDefinitions[sacId].CurveNo;
                if (CurveUpdateFrequency.ContainsKey(sacId))
                {
                    td.DataFrequency = CurveUpdateFrequency[sacId].ScanFrequency;
                }
                else
                {
                    // A known definition without a frequency entry throws a plain Exception, so
                    // ResetScanFrequencyMapping must have run after CurveDataDefinitions was last
                    // set.
                    throw new Exception();
                }
                // For analog curves, the unit and decimals come from the analog parameter data,
                // overriding the NumberOfDecimals set above.
                if (CurveDataDefinitions[sacId].IsAnalog)
                {
                    ParameterData p = CurveDataDefinitions[sacId].GetAnalogData;
                    td.AmplitudeUnit = p.Unit;
                    td.AmplitudePrecision = p.NumberOfDecimals;
                }
            }
            else
            {
                td.Enabled = false;
            }

            return td;
        }
    }

    public class CurveScanFrequency
    {
        public float ScanFrequency { get; set; }
        public bool Changed { get; set; }
    }
}
