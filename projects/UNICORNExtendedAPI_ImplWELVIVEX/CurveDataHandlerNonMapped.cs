/*
 * Curve handler in which the SAC id serves as both the curve key and the external id, with no id
 * mapping. Init reads unit names and curve definitions from the session, keeps only analog curves,
 * seeds scan frequencies and builds the position-to-SAC-id map. If the instrument reports a state
 * other than Unknown, Offline or Missing, Init also starts run tracking at the instrument's run
 * start time. After that, the definition methods build trend curve definitions and the
 * current-data methods pull accumulated curves from the run service. Combined curve events are
 * converted batch by batch while scan frequency and run time are tracked.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using GE.Healthcare.UNICORN.Common.Data;
using GE.Healthcare.UNICORN.Common.Events.EventArguments;
using GE.Healthcare.UNICORN.Common.Strategy;
using GE.Healthcare.UNICORN.PluginAPI;
using GE.Healthcare.UNICORN.SPDC.Instrument;
using GE.Healthcare.UNICORN.SPDC.Run;
using GE.Healthcare.UNICORN.SPDC.Session;
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    public class CurveDataHandlerNonMapped : CurveDataHandler
    {
        public CurveDataHandlerNonMapped(ILogTextMessageAPI logger)
        {
            Logger = logger;
        }

        public override void Init(ISession session)
        {
            // A null session leaves the handler uninitialised, with CurveDataDefinitions still
            // null.
            if (session != null)
            {
                GE.Healthcare.UNICORN.SPDC.Strategy.IStrategyService strategyService = session.GetStrategyService();
                IInstrumentService instrumentService = session.GetInstrumentService();
                RetentionTime = strategyService.GetRetentionUnitName(RetentionTypeName.Time);
                RetentionVolume = strategyService.GetRetentionUnitName(RetentionTypeName.Volume);
                CurveDataDefinitions = GetCurveDataDefinitions(instrumentService, strategyService);

                //Keep only analog curves
                Dictionary<int, CurveDataDefinition> tmpDefinitions = new Dictionary<int, CurveDataDefinition>();
                // Filtering happens before the scan-frequency and position maps are built, so both
                // maps hold analog curves only.
                foreach (var item in CurveDataDefinitions)
                {
                    if (item.Value.IsAnalog)
                    {
                        tmpDefinitions.Add(item.Key, item.Value);
                    }
                }

                CurveDataDefinitions = tmpDefinitions;

                ResetScanFrequencyMapping();

                CurvePosToSacId = SetUpCurvePosMapping(CurveDataDefinitions);

                // Unknown, Offline and Missing skip NewRunStarted, leaving the accumulated run
                // time at zero; every other state starts tracking from the reported run start
                // time.
                SystemState ss = session.GetInstrumentStateService().GetSystemState(out DateTimeOffset runStartTime);
                switch (ss)
                {
                    case SystemState.Unknown:
                    case SystemState.Offline:
                    case SystemState.Missing:
                        {
                            break;
                        }
                    default:
                        {
                            NewRunStarted(runStartTime);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Calls GetCurveDataDefinitionDictionary by reflection on the strategy's runtime type,
        /// first using the overload that takes only the excluded components. If that attempt throws
        /// for any reason, including Invoke on a null MethodInfo when no such overload exists, it
        /// falls back to the overload that also takes a bool and passes false. If the second
        /// attempt fails too, its exception reaches the caller.
        /// </summary>
        private static Dictionary<int, CurveDataDefinition> GetCurveDataDefinitions(IInstrumentService instrument, GE.Healthcare.UNICORN.SPDC.Strategy.IStrategyService strategy)
        {
            StringCollection excludedComponentsNames = instrument.GetExcludedComponents();
            var strategyType = strategy.GetType();
            object[] parameters = { excludedComponentsNames };
            try
            {
                var methodInfo = strategyType.GetMethod("GetCurveDataDefinitionDictionary",
                    new Type[] { typeof(StringCollection) });
                return (Dictionary<int, CurveDataDefinition>)methodInfo.Invoke(strategy, parameters);

            }
            catch (Exception)
            {
                parameters = new object[] { excludedComponentsNames, false };
                var methodInfo = strategyType.GetMethod("GetCurveDataDefinitionDictionary",
                    new Type[] { typeof(StringCollection), typeof(bool) });
                return (Dictionary<int, CurveDataDefinition>)methodInfo.Invoke(strategy, parameters);
            }

        }

        /// <summary>
        /// Lists definitions only for curves whose Changed flag is set, using the SAC id as both
        /// lookup key and external id. DataFrequency is the frequency recorded by
        /// CheckScanFrequency. Before Init, the result is an empty list.
        /// </summary>
        internal override List<ITrendCurveDefinition> GetDefinitionsForTrendCurvesWithChangedScanFreq()
        {
            List<ITrendCurveDefinition> trendCurveDefinitions = new List<ITrendCurveDefinition>();
            if (CurveDataDefinitions != null)
            {
                foreach (var item in CurveUpdateFrequency)
                {
                    if (item.Value.Changed)
                    {
                        TrendCurveDataDefinition td = CreateTrendCurveDefinition(item.Key, item.Key);
                        td.DataFrequency = item.Value.ScanFrequency;
                        trendCurveDefinitions.Add(td);
                    }
                }
            }
            return trendCurveDefinitions;
        }

        /// <summary>
        /// Creates definition of trend curves.
        /// </summary>
        /// <returns>List of trend curves.</returns>
        public override List<ITrendCurveDefinition> GetDefinitionsForAllTrendCurves()
        {
            List<ITrendCurveDefinition> trendCurveDefinitions = new List<ITrendCurveDefinition>();
            if (CurveDataDefinitions != null)
            {
                // Produces one definition per analog curve; each one is enabled because its key
                // comes from CurveDataDefinitions itself.
                foreach (var item in CurveDataDefinitions)
                {
                    TrendCurveDataDefinition td = CreateTrendCurveDefinition(item.Key, item.Key);
                    trendCurveDefinitions.Add(td);
                }
            }
            return trendCurveDefinitions;
        }

        /// <summary>
        /// Gets all current curve data.
        /// </summary>
        /// <param name="session">Invocation session.</param>
        /// <returns>List of TrendCurveData</returns>
        internal override List<TrendCurveData> GetCurrentCurveData(ISession session)
        {
            List<TrendCurveData> ret = new List<TrendCurveData>();
            if (session != null)
            {
                IRunService runService = session.GetRunService();
                // A failure on one curve is logged and the loop moves on, so one bad curve does
                // not drop the others; curves that return no values are left out.
                foreach (var item in CurveDataDefinitions)
                {
                    try
                    {
                        TrendCurveData curveData = GetCurrentCurve(runService, item.Key, item.Key);
                        if (curveData != null)
                        {
                            ret.Add(curveData);
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.LogErrorToUNICORNLog("Unable to get current curve data of curve " + item.Key.ToString(), exc);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Gets curve data for specified curve.
        /// </summary>
        /// <param name="session">Invocation session.</param>
        /// <param name="curveId">Id of the curve.</param>
        /// <returns>List of TrendCurveData</returns>
        internal override List<TrendCurveData> GetCurrentCurveData(ISession session, int curveId)
        {
            List<TrendCurveData> ret = new List<TrendCurveData>();
            if (session != null)
            {
                // Only analog curves known from Init are fetched; any other id yields an empty
                // list.
                if (CurveDataDefinitions.ContainsKey(curveId))
                {
                    try
                    {
                        IRunService runService = session.GetRunService();
                        TrendCurveData curveData = GetCurrentCurve(runService, curveId, curveId);
                        if (curveData != null)
                        {
                            ret.Add(curveData);
                        }
                    }
                    catch (Exception)
                    {
                        // Unlike the all-curves overload, errors reach the caller, and the bare
                        // throw keeps the original stack trace.
                        throw;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Convert CombinedCurveDataEventArgs to TrendCurveData
        /// </summary>
        /// <param name="combinedCurveDataEventArgs">Input data</param>
        /// <returns>List of converted TrendCurveData</returns>
        internal override List<ITrendCurveData> TrendCurveDataFromCombinedCurveEvent(CombinedCurveDataEventArgs combinedCurveDataEventArgs)
        {
            List<ITrendCurveData> trendCurveDatas = new List<ITrendCurveData>();
            if (combinedCurveDataEventArgs != null)
            {
                // The event holds parallel arrays indexed by ii. StrategyId gives the curve
                // position, and DeltaTime, TimeFirstSample, Values, AccVolumes and CompleteCurve
                // hold the matching data. Positions not in CurvePosToSacId are skipped. For
                // example, StrategyId [3, 7] with the map {3→12} yields one item, built from index
                // 0 with id 12.
                for (int ii = 0; ii < combinedCurveDataEventArgs.StrategyId.Length; ii++)
                {
                    if (CurvePosToSacId.ContainsKey(combinedCurveDataEventArgs.StrategyId[ii]))
                    {
                        bool match = CurvePosToSacId.TryGetValue(combinedCurveDataEventArgs.StrategyId[ii], out int sacId);
                        // The frequency check runs before the batch is returned, so
                        // ScanFrequencyChanged is already set when the caller sees this data.
                        CheckScanFrequency(sacId, combinedCurveDataEventArgs.DeltaTime[ii]);
                        ITrendCurveData td = new TrendCurveData(combinedCurveDataEventArgs.CompleteCurve[ii], combinedCurveDataEventArgs.DeltaTime[ii], combinedCurveDataEventArgs.TimeFirstSample[ii], combinedCurveDataEventArgs.Values[ii], combinedCurveDataEventArgs.AccVolumes[ii], sacId);
                        trendCurveDatas.Add(td);

                        if (match)
                        {
                            // Raises AccumulatedRunTime to the last point's time when that time is
                            // later.
                            UpdateAccumulatedRunTime(td);
                        }
                        else
                        {
                            string text = "No matching key/value found (mCurvePosToSacId) for id: " + combinedCurveDataEventArgs.StrategyId[ii].ToString();
                            Logger.LogWarningToUNICORNLog(text);
                        }
                    }
                }
            }
            return trendCurveDatas;
        }


        /// <summary>
        /// Sets up a mapping dictionary between the curve position and the sac id
        /// This is used to find the correct curve definition when new data arrives
        /// When we get the new data we only have access to the curve position not the sac id
        /// </summary>
        /// <param name="curveDataDefinitions">List of curves to whom we need
        /// to setup a mapping between position and sac id</param>
        private static Dictionary<int, int> SetUpCurvePosMapping(Dictionary<int, CurveDataDefinition> curveDataDefinitions)
        {
            Dictionary<int, int> curvePosToSacId = new Dictionary<int, int>();

            foreach (KeyValuePair<int, CurveDataDefinition> item in curveDataDefinitions)
            {
                // For a repeated CurveNo, the first SAC id in enumeration order wins and later
                // ones are ignored, so each position maps to exactly one curve. For example, keys
                // 10 and 11 both at position 5 give 5→10 when 10 is enumerated first.
                if (!curvePosToSacId.ContainsKey(item.Value.CurveNo))
                {
                    curvePosToSacId.Add(item.Value.CurveNo, item.Key);
                }
            }
            return curvePosToSacId;
        }
    }
}
