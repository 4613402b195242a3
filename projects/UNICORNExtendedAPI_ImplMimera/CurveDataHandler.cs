/*
 * Holds the shared state and helpers that turn instrument trend curves into plugin-facing
 * definitions and data. A subclass's Init fills CurveDataDefinitions and the retention unit names.
 * ResetScanFrequencyMapping then seeds CurveUpdateFrequency from each definition's ScanInterval.
 * As curve events arrive, CheckScanFrequency flags curves whose interval moved and
 * UpdateAccumulatedRunTime advances the run clock. Callers read the changed definitions and then
 * call CurveDefinitionsUpdated to clear the flags. NewRunStarted resets the clock and rebuilds the
 * frequency mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GE.Healthcare.UNICORN.PluginAPI;

using Mimera.UNICORN.SPDC.Session;
using Mimera.UNICORN.SPDC.Strategy;
using Mimera.UNICORN.Common.Strategy;
using Mimera.UNICORN.Common.Events.EventArguments;
using Mimera.UNICORN.SPDC.Run;
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    /// <summary>
    /// Last known scan interval of one curve, plus a flag saying it differs from what was last
    /// reported.
    /// </summary>
    public class CurveScanFrequency
    {
        public float ScanFrequency { get; set; }
        public bool Changed { get; set; }
    }

    public abstract class CurveDataHandler
    {
        /// <summary>
        /// Tolerance for comparing float scan intervals, so tiny rounding differences do not count
        /// as a change.
        /// </summary>
        protected const float Epsilon = 0.0001f;

        #region DataMambers

        /// <summary>
        /// Retention unit names filled by Init. They become the time and volume units of every
        /// definition, and RetentionTime is also used to convert incoming scan intervals.
        /// </summary>
        protected string RetentionTime;
        protected string RetentionVolume;

        protected Dictionary<int, CurveDataDefinition> CurveDataDefinitions;
        /// <summary>
        /// Maps a curve number, as sent in combined curve events, to the key of
        /// CurveDataDefinitions. It starts empty, so events received before Init match nothing.
        /// </summary>
        protected Dictionary<int, int> CurvePosToSacId = new Dictionary<int, int>();

        /// <summary>
        /// Keyed like CurveDataDefinitions. It has to be rebuilt whenever those definitions change,
        /// because CreateTrendCurveDefinition throws for a defined curve that has no entry here.
        /// </summary>
        protected Dictionary<int, CurveScanFrequency> CurveUpdateFrequency = new Dictionary<int, CurveScanFrequency>();

        private DateTimeOffset mRunStarted;
        /// <summary>
        /// Seconds; it only grows, through Math.Max, except when NewRunStarted resets it.
        /// </summary>
        private double mAccumulatedRunTime;

        #endregion

        internal abstract List<ITrendCurveDefinition> GetDefinitionsForTrendCurvesWithChangedScanFreq();
        public abstract List<ITrendCurveDefinition> GetDefinitionsForAllTrendCurves();

        internal abstract List<TrendCurveData> GetCurrentCurveData(ISession session);
        internal abstract List<TrendCurveData> GetCurrentCurveData(ISession session, int curveId);
        internal abstract List<ITrendCurveData> TrendCurveDataFromCombinedCurveEvent(CombinedCurveDataEventArgs combinedCurveDataEventArgs);

        public DateTimeOffset RunStartTime { get { return mRunStarted; } }
        public double AccumulatedRunTime { get { return mAccumulatedRunTime; } }

        /// <summary>
        /// Set by CheckScanFrequency for any curve and cleared only by CurveDefinitionsUpdated.
        /// </summary>
        public bool ScanFrequencyChanged { get; set; }

        protected ILogTextMessageAPI Logger;
        public abstract void Init(ISession session);

        /// <summary>
        /// Iterates CurveDataDefinitions, so it needs that dictionary to be set; a null one makes
        /// the foreach throw. Every rebuilt entry starts with Changed false.
        /// </summary>
        protected void ResetScanFrequencyMapping()
        {
            CurveUpdateFrequency.Clear();
            foreach (KeyValuePair<int, CurveDataDefinition> curveDef in CurveDataDefinitions)
            {
                var curveFreq = new CurveScanFrequency() { Changed = false, ScanFrequency = curveDef.Value.ScanInterval };
                CurveUpdateFrequency.Add(curveDef.Key, curveFreq);
            }
        }

        protected void UpdateAccumulatedRunTime(ITrendCurveData curveData)
        {
            if (curveData.CurvePoints.Count > 0)
            {
                // Takes the time of the last point and keeps the larger value. For example, a
                // stored 120 and a last point at 95 leave 120, so a lagging curve never moves the
                // run time back.
                mAccumulatedRunTime = Math.Max(mAccumulatedRunTime, curveData.CurvePoints[curveData.CurvePoints.Count - 1].Time);
            }
            else
            {
                string warning = "curveData.CurvePoints have no curve data (Count <= 0) for id: " + curveData.Id;
                Logger.LogWarningToUNICORNLog(warning);
            }
        }

        /// <summary>
        /// Keys with no entry in CurveUpdateFrequency are ignored, so unknown curves never raise
        /// ScanFrequencyChanged.
        /// </summary>
        protected void CheckScanFrequency(int sacId, float scanFrequency)
        {
            // Converts the incoming interval with the retention time unit and "sec" before
            // comparing it with the stored value.
            var scanFreqInRetentionTime = UnitConversion.ConvertUnit(scanFrequency, RetentionTime, "sec");
            if (CurveUpdateFrequency.ContainsKey(sacId))
            {
                var lastScanFrequency = CurveUpdateFrequency[sacId].ScanFrequency;
                // Example: stored 0.5 and incoming 0.50005 differ by less than Epsilon and change
                // nothing; incoming 0.6 marks the curve changed and stores 0.6.
                if (Math.Abs(scanFreqInRetentionTime - lastScanFrequency) > Epsilon)
                {
                    // CurveScanFrequency is a class, so the object changed here is the one held in
                    // the dictionary.
                    if (CurveUpdateFrequency.TryGetValue(sacId, out CurveScanFrequency curveScanFrequency))
                    {
                        curveScanFrequency.Changed = true;
                        curveScanFrequency.ScanFrequency = scanFreqInRetentionTime;
                        CurveUpdateFrequency[sacId] = curveScanFrequency;
                        ScanFrequencyChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole accumulated curve from the run service. It returns null when the service
        /// gives no values, so every caller must check for null.
        /// </summary>
        protected TrendCurveData GetCurrentCurve(IRunService service, int sacId, int externalId)
        {
            service.GetCurrentAccumulatedCurve(sacId, out float deltaTime, out float timeFirstPoint, out float[] values, out float[] accVolume);

            TrendCurveData retTrendCurve = null;

            if (values != null)
            {
                retTrendCurve = new TrendCurveData(deltaTime, timeFirstPoint, values, accVolume, externalId);
            }

            return retTrendCurve;
        }

        /// <summary>
        /// The accumulated time starts as the seconds between runStarted and now in UTC; a run
        /// started 90 s ago gives 90. Rebuilding the frequency mapping clears every Changed flag
        /// and needs CurveDataDefinitions to be set.
        /// </summary>
        public void NewRunStarted(DateTimeOffset runStarted)
        {
            mRunStarted = runStarted;
            mAccumulatedRunTime = (DateTimeOffset.UtcNow - runStarted).TotalSeconds;

            ResetScanFrequencyMapping();
        }

        public void NewRunStarted()
        {
            // Starting at the current time makes the accumulated run time start at about zero.
            NewRunStarted(DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Call this after the changed definitions have been consumed. It clears every per-curve
        /// flag and the overall flag, so the next GetDefinitionsForTrendCurvesWithChangedScanFreq
        /// returns only newer changes.
        /// </summary>
        public void CurveDefinitionsUpdated()
        {
            foreach (KeyValuePair<int, CurveScanFrequency> curveDef in CurveUpdateFrequency)
            {
                curveDef.Value.Changed = false;
            }
            ScanFrequencyChanged = false;
        }

        /// <summary>
        /// An unknown sacId gives a definition with Enabled false and every other field left at its
        /// default. Time and volume precision are fixed at 2 decimals.
        /// </summary>
        protected TrendCurveDataDefinition CreateTrendCurveDefinition(int sacId, int externalId)
        {
            var retVal = new TrendCurveDataDefinition();

            if (CurveDataDefinitions.ContainsKey(sacId))
            {
                retVal.Enabled = true;
                retVal.Id = externalId;
                retVal.Name = CurveDataDefinitions[sacId].Name;
                retVal.AmplitudePrecision = CurveDataDefinitions[sacId].NumberOfDecimals;
                retVal.TimeUnit = RetentionTime;
                retVal.VolumeUnit = RetentionVolume;
                retVal.TimePrecision = 2;
                retVal.VolumePrecision = 2;
                retVal.CurveNo = CurveDataDefinitions[sacId].CurveNo; ;

                // A plain Exception is thrown when the curve is defined but has no frequency
                // entry, which happens if the mapping was not rebuilt after the definitions
                // changed.
                if (CurveUpdateFrequency.ContainsKey(sacId))
                {
                    retVal.DataFrequency = CurveUpdateFrequency[sacId].ScanFrequency;
                }
                else
                {
                    throw new Exception();
                }

                // Specifics for analogs
                if (CurveDataDefinitions[sacId].IsAnalog)
                {
                    var definition = CurveDataDefinitions[sacId].GetAnalogData;
                    retVal.AmplitudeUnit = definition.Unit;
                    retVal.AmplitudePrecision = definition.NumberOfDecimals;
                }
            }
            else
            {
                retVal.Enabled = false;
            }
            return retVal;
        }
    }
}
