/*
 * Implements the curve handler with no external id mapping, so each curve's strategy key is also
 * its outward id. Init reads the retention units and curve definitions from the session, keeps
 * only the analog curves, seeds the scan frequencies and the curve-number lookup, and starts the
 * run clock unless the instrument is stopped or chased. After that, definitions are built per key
 * and current curves are pulled from the run service. Combined curve events are turned into trend
 * curve data, tracking scan interval changes and run time along the way.
 */
using GE.Healthcare.UNICORN.PluginAPI;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using Mimera.UNICORN.Common.Data;
using Mimera.UNICORN.Common.Events.EventArguments;
using Mimera.UNICORN.SPDC.Instrument;
using Mimera.UNICORN.SPDC.Session;
using Mimera.UNICORN.SPDC.Strategy;
using Mimera.UNICORN.Common.Strategy;
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    public class CurveDataHandlerNonMapped : CurveDataHandler
    {
        public CurveDataHandlerNonMapped(ILogTextMessageAPI logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// A null session leaves every field unset. CurveDataDefinitions then stays null, and
        /// GetCurrentCurveData throws when it iterates it.
        /// </summary>
        public override void Init(ISession session)
        {
            if (session != null)
            {
                var strategy = session.GetStrategyService();
                var instrument = session.GetInstrumentService();

                RetentionTime = strategy.GetRetentionUnitName(Mimera.UNICORN.Common.Data.RetentionTypeName.RetentionTime);
                RetentionVolume = strategy.GetRetentionUnitName(Mimera.UNICORN.Common.Data.RetentionTypeName.RetentionVolume);

                // Loads the definitions through reflection, because the strategy method may exist
                // with one parameter or with two.
                CurveDataDefinitions = GetCurveDataDefinitions(instrument, strategy);

                // Remove non-analogs
                var analogDefinitions = new Dictionary<int, CurveDataDefinition>();
                foreach (KeyValuePair<int, CurveDataDefinition> curveDef in CurveDataDefinitions)
                {
                    if (curveDef.Value.IsAnalog)
                    {
                        analogDefinitions.Add(curveDef.Key, curveDef.Value);
                    }
                }
                CurveDataDefinitions = analogDefinitions;

                // Must run after the filtering so the frequency entries match the kept
                // definitions, and before any definition is built.
                ResetScanFrequencyMapping();

                // Built from the filtered set, so events for non-analog curve numbers are dropped.
                CurvePosToSacId = SetUpCurvePosMapping(CurveDataDefinitions);

                DateTimeOffset startTime;
                // Returns the instrument state together with the start time of the current run.
                var status = session.GetInstrumentStateService().GetSystemState(out startTime);
                switch (status)
                {
                    // Stopped and Chased leave the run clock untouched. Any other state counts as
                    // running, and the clock starts at the reported start time.
                    case SystemState.Stopped:
                    case SystemState.Chased:
                        {
                            break;
                        }
                    default:
                        {
                            NewRunStarted(startTime);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Calls the one-parameter GetCurveDataDefinitionDictionary first. Any exception, including
        /// a missing overload or an error inside the invoked method, leads to the two-parameter
        /// overload with false. An exception from that second call reaches the caller.
        /// </summary>
        private static Dictionary<int, CurveDataDefinition> GetCurveDataDefinitions(IInstrumentService instrument, IStrategyService strategy)
        {
            var exludedComponentScollection = instrument.GetExcludedComponents();
            Type type = strategy.GetType();
            object[] parameters = new object[] { exludedComponentScollection };
            try
            {
                return (Dictionary<int, CurveDataDefinition>)type.GetMethod("GetCurveDataDefinitionDictionary",
                                                                            new Type[] { typeof(StringCollection) }).Invoke(strategy, parameters);
            }
            catch (Exception)
            {
                parameters = new object[] { exludedComponentScollection, false };
                return (Dictionary<int, CurveDataDefinition>)type.GetMethod("GetCurveDataDefinitionDictionary",
                    new Type[] { typeof(StringCollection), typeof(bool) }).Invoke(strategy, parameters);
            }
        }

        /// <summary>
        /// Returns only the curves flagged as changed, using the key as both strategy id and
        /// outward id; the list is empty before Init.
        /// </summary>
        internal override List<ITrendCurveDefinition> GetDefinitionsForTrendCurvesWithChangedScanFreq()
        {
            var retList = new List<ITrendCurveDefinition>();
            if (CurveDataDefinitions != null)
            {
                foreach (KeyValuePair<int, CurveScanFrequency> curveDef in CurveUpdateFrequency)
                {
                    if (curveDef.Value.Changed)
                    {
                        var newDefinition = CreateTrendCurveDefinition(curveDef.Key, curveDef.Key);
                        newDefinition.DataFrequency = curveDef.Value.ScanFrequency;
                        retList.Add(newDefinition);
                    }
                }
            }

            return retList;
        }

        /// <summary>
        /// Returns one definition per kept analog curve, or an empty list before Init.
        /// </summary>
        public override List<ITrendCurveDefinition> GetDefinitionsForAllTrendCurves()
        {
            var retList = new List<ITrendCurveDefinition>();

            if (CurveDataDefinitions != null)
            {
                foreach (KeyValuePair<int, CurveDataDefinition> curveDef in CurveDataDefinitions)
                {
                    var curveDefinition = CreateTrendCurveDefinition(curveDef.Key, curveDef.Key);
                    retList.Add(curveDefinition);
                }
            }

            return retList;
        }

        /// <summary>
        /// A failure on one curve is logged and skipped so the others are still returned, and
        /// curves the run service has no values for are left out.
        /// </summary>
        internal override List<TrendCurveData> GetCurrentCurveData(ISession session)
        {
            List<TrendCurveData> retList = new List<TrendCurveData>();

            if (session != null)
            {
                var runService = session.GetRunService();
                foreach (KeyValuePair<int, CurveDataDefinition> curveDef in CurveDataDefinitions)
                {
                    try
                    {
                        TrendCurveData curveData = GetCurrentCurve(runService, curveDef.Key, curveDef.Key);
                        if (curveData != null)
                        {
                            retList.Add(curveData);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogErrorToUNICORNLog("Unable to get current curve data of curve " + curveDef.Key.ToString(), ex);
                    }
                }
            }

            return retList;
        }

        /// <summary>
        /// Returns at most one curve. An unknown id gives an empty list, and exceptions from the
        /// run service reach the caller.
        /// </summary>
        internal override List<TrendCurveData> GetCurrentCurveData(ISession session, int curveId)
        {
            List<TrendCurveData> retList = new List<TrendCurveData>();

            if (session != null && CurveDataDefinitions.ContainsKey(curveId))
            {
                try
                {
                    IRunService runService = session.GetRunService();
                    TrendCurveData curveData = GetCurrentCurve(runService, curveId, curveId);
                    if (curveData != null)
                    {
                        retList.Add(curveData);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            return retList;
        }

        /// <summary>
        /// The event's arrays run in parallel, indexed by i, and StrategyId[i] holds a curve number
        /// rather than a key. For example, if StrategyId[i] is 3 and CurvePosToSacId maps 3 to 17,
        /// the data is emitted with id 17. Numbers with no mapping are skipped.
        /// </summary>
        internal override List<ITrendCurveData> TrendCurveDataFromCombinedCurveEvent(CombinedCurveDataEventArgs combinedCurveDataEventArgs)
        {
            List<ITrendCurveData> trendCurveDataList = new List<ITrendCurveData>();
            if (combinedCurveDataEventArgs != null)
            {
                for (int i = 0; i < combinedCurveDataEventArgs.StrategyId.Length; ++i)
                {
                    if (CurvePosToSacId.ContainsKey(combinedCurveDataEventArgs.StrategyId[i]))
                    {
                        var success = CurvePosToSacId.TryGetValue(combinedCurveDataEventArgs.StrategyId[i], out int sacId);
                        // The event's DeltaTime for this curve is treated as its current scan
                        // interval.
                        CheckScanFrequency(sacId, combinedCurveDataEventArgs.DeltaTime[i]);

                        ITrendCurveData trendCurveData = new TrendCurveData(combinedCurveDataEventArgs.CompleteCurve[i],
                                                                  combinedCurveDataEventArgs.DeltaTime[i],
                                                                  combinedCurveDataEventArgs.TimeFirstSample[i],
                                                                  combinedCurveDataEventArgs.Values[i],
                                                                  combinedCurveDataEventArgs.AccVolumes[i],
                                                                  sacId);
                        trendCurveDataList.Add(trendCurveData);
                        // Run time advances from the last point of each mapped curve in the event.
                        if (success) { UpdateAccumulatedRunTime(trendCurveData); }
                        else
                        {
                            string warning = "No matching key/value found (mCurvePosToSacId) for id: " + combinedCurveDataEventArgs.StrategyId[i];
                            Logger.LogWarningToUNICORNLog(warning);
                        }
                    }
                }
            }
            return trendCurveDataList;
        }

        /// <summary>
        /// When two definitions share a CurveNo, the first one the enumeration meets is kept, and
        /// the other cannot be reached from events.
        /// </summary>
        private static Dictionary<int, int> SetUpCurvePosMapping(Dictionary<int, CurveDataDefinition> curveDataDefinitions)
        {
            var retDictionary = new Dictionary<int, int>();
            foreach (KeyValuePair<int, CurveDataDefinition> curveDef in curveDataDefinitions)
            {
                if (!retDictionary.ContainsKey(curveDef.Value.CurveNo))
                {
                    retDictionary.Add(curveDef.Value.CurveNo, curveDef.Key);
                }
            }
            return retDictionary;
        }
    }
}
