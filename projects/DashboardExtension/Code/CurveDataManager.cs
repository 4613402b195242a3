/*
 * Samples selected trend curves from the instrument API on a self-rescheduling timer and posts
 * them through a gateway publisher, reduced to a bounded number of points. Each beat refreshes the
 * curve definitions, rebuilds one item per matching curve, and publishes a copy of the item list
 * only when some curve has points. A second timer polls the system state every two seconds. When
 * the system moves from a not-running state into a running one, it fires a curve beat at once
 * instead of waiting for the interval. Both timers are one-shot and re-armed at the end of their
 * callbacks, and Dispose stops both.
 */
using System;
using System.Collections.Generic;
using GE.Healthcare.UNICORN.PluginAPI;
using System.Linq;
using System.Threading;
using DashboardExtension.Models;
using UNICORNExtendedAPI;

namespace DashboardExtension.Code
{
    internal class CurveDataManager : IDisposable
    {
        private Timer mCurveDataTimer;
        private readonly GatewayPublisher<List<CurveDataItem>> mGatewayPublisher;
        private readonly string mInstrumentId;
        private readonly IUNICORNExtendedAPI mExtendedApi;
        private readonly ILogTextMessageAPI mLogger;
        private readonly List<CurveDataItem> mCurveDataItems;
        /// <summary>
        /// Curve numbers to publish, matched against each definition's CurveNo.
        /// </summary>
        private readonly List<int> mListOfCurves;
        /// <summary>
        /// Chooses time or volume as the x axis, for both the unit label and every coordinate.
        /// </summary>
        private readonly bool mIsCurveTimeUnit;
        private List<ITrendCurveDefinition> mListOfCurvesDefinitions;
        protected List<ITrendCurveDefinition> ListOfCurveDefinitions { get => mListOfCurvesDefinitions ?? (mListOfCurvesDefinitions = new List<ITrendCurveDefinition>()); set => mListOfCurvesDefinitions = value; }
        /// <summary>
        /// States that DetectNewRun treats as not running; a move from one of these to any other
        /// state counts as a new run.
        /// </summary>
        private readonly List<SystemRunState> mNotRunningState = new List<SystemRunState> { SystemRunState.None, SystemRunState.Disconnected, SystemRunState.Disposing };

        public CurveDataManager(GatewayPublisher<List<CurveDataItem>> gatewayPublisher, IUNICORNExtendedAPI extendedApi, ILogTextMessageAPI logger, int beatInterval, string instrumentId, List<int> listOfCurves, bool isCurveTimeUnit, int maxCoordinates)
        {
            mGatewayPublisher = gatewayPublisher;
            mExtendedApi = extendedApi;
            mLogger = logger;
            BeatInterval = beatInterval;
            mInstrumentId = instrumentId;
            mListOfCurves = listOfCurves;
            mIsCurveTimeUnit = isCurveTimeUnit;
            mCurveDataItems = new List<CurveDataItem>();
            mMaxCoordinates = maxCoordinates;
            // Created stopped, then started with zero delay and no period, so the first beat runs
            // at once and DoBeat schedules every later one itself.
            mCurveDataTimer = new Timer(DoBeat, this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            mCurveDataTimer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            // Same one-shot pattern for run detection; DetectNewRun re-arms it every two seconds.
            mNewRunTimer = new Timer(DetectNewRun, this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            mNewRunTimer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Delay in seconds between the end of one beat and the start of the next. It is read each
        /// time DoBeat re-arms the timer, so a change applies from the next beat.
        /// </summary>
        public int BeatInterval { get; set; }

        private void DoBeat(object state)
        {
            try
            {
                // Disarms the timer for the duration of the beat; the finally block schedules the
                // next one.
                mCurveDataTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                // a beat that a new run starts meanwhile waits for this one
                lock (mCurveDataItems)
                {
                    if (UpdateCurveData())
                    {
                        // Publishes a snapshot copy, because the publisher serializes on another
                        // thread while later beats clear and refill mCurveDataItems.
                        mGatewayPublisher.PublishData(mCurveDataItems.ToList());
                    }
                }
            }
            catch (Exception exp)
            {
                mLogger.LogErrorToUNICORNLog("Failed to generate or send curve data to My Instruments dashboard", exp);
            }
            finally
            {
                try
                {
                    // Re-arms once, BeatInterval*1000 ms from now; for example, 5 gives 5000 ms.
                    // The null check covers Dispose having cleared the field.
                    mCurveDataTimer?.Change(BeatInterval * 1000, -1);
                }
                catch (ObjectDisposedException)
                {
                    // disposed while this beat ran: no next beat
                }
            }
        }
        private void DetectNewRun(object state)
        {
            try
            {
                mNewRunTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                var currentState = mExtendedApi.GetCurrentSystemStatus().SystemState;
                // Not running to running: records the state and runs a curve beat immediately, so
                // a new run's curves appear without waiting out BeatInterval.
                if (!mNotRunningState.Contains(currentState) && mNotRunningState.Contains(mLastState))
                {
                    mLastState = currentState;
                    mCurveDataTimer.Change(0, -1);
                }

                // Running to not running is only recorded, so the next start is detected again. A
                // move within one group leaves mLastState unchanged.
                if (mNotRunningState.Contains(currentState) && !mNotRunningState.Contains(mLastState))
                {
                    mLastState = currentState;
                }
            }
            catch (Exception exp)
            {
                mLogger.LogErrorToUNICORNLog("Failed to generate or send curve data to My Instruments dashboard", exp);
            }
            finally
            {
                try
                {
                    // Polls again in 2000 ms.
                    mNewRunTimer?.Change(2000, -1);
                }
                catch (ObjectDisposedException)
                {
                    // disposed while this check ran: no next check
                }
            }
        }
        /// <summary>
        /// Last state seen on the other side of a running/not-running crossing; only DetectNewRun
        /// updates it.
        /// </summary>
        private SystemRunState mLastState;
        private Timer mNewRunTimer;
        /// <summary>
        /// Rebuilds mCurveDataItems and returns whether anything should be published. With no
        /// system or a disconnected one, it keeps the previous items and returns true if there are
        /// any, so the last curves are sent again. Otherwise every item is replaced. A curve
        /// without data still gets an item with no coordinates, and the result is true only if at
        /// least one curve had data.
        /// </summary>
        private bool UpdateCurveData()
        {
            var containsData = false;
            var systemState = mExtendedApi.GetCurrentSystemStatus().SystemState;
            if (systemState == SystemRunState.None || systemState == SystemRunState.Disconnected)
            {
                return mCurveDataItems.Count > 0;
            }

            var curveDefinitions = mExtendedApi.GetDefinitionsForAllTrendCurves();
            // Keeps each definition whose CurveNo equals any requested id, in definition order; an
            // id listed twice yields that definition twice.
            ListOfCurveDefinitions = (from trendCurveDefinition in curveDefinitions
                                      from curveId in mListOfCurves
                                      where trendCurveDefinition.CurveNo.Equals(curveId)
                                      select trendCurveDefinition).ToList();

            mCurveDataItems.Clear();
            foreach (ITrendCurveDefinition trendCurveDefinition in ListOfCurveDefinitions)
            {
                var currentCurveData = mExtendedApi.GetCurrentCurveData(trendCurveDefinition.Id);
                var curveDataItem = new CurveDataItem
                {
                    Id = mInstrumentId,
                    Name = trendCurveDefinition.Name,
                    UnitX = mIsCurveTimeUnit ? trendCurveDefinition.TimeUnit : trendCurveDefinition.VolumeUnit,
                    UnitY = trendCurveDefinition.AmplitudeUnit
                };
                if (currentCurveData.Any())
                {
                    containsData = true;
                    // Only the first data set returned for the curve is used.
                    var trendCurveDataList = currentCurveData.First();
                    curveDataItem.CurveDataItemCoordinates = GetCoordinates(trendCurveDataList);
                }
                mCurveDataItems.Add(curveDataItem);
            }
            return containsData;
        }

        private readonly int mMaxCoordinates;

        /// <summary>
        /// Splits the points into buckets and keeps each bucket's lowest and highest amplitude. A
        /// bucket closes when its count exceeds reducePoints, so it holds reducePoints+1 points.
        /// Example: 1000 points with mMaxCoordinates 100 give reducePoints 10 and buckets of 11,
        /// which means 90 full buckets plus one of 10 and up to 182 coordinates. With fewer points
        /// than mMaxCoordinates, reducePoints is 0 and each point is its own bucket.
        /// </summary>
        private List<CurveDataItemCoordinate> GetCoordinates(ITrendCurveData currentCurveData)
        {
            var result = new List<CurveDataItemCoordinate>();
            var reducePoints = currentCurveData.CurvePoints.Count / mMaxCoordinates;
            var filterPoints = 0;
            ITrendCurvePoint minCandidate = null;
            ITrendCurvePoint maxCandidate = null;
            foreach (var curvePoint in currentCurveData.CurvePoints)
            {
                // At the start of a bucket, the first point is both candidates.
                if (minCandidate == null && maxCandidate == null)
                {
                    minCandidate = curvePoint;
                    maxCandidate = curvePoint;
                }
                // A point replaces at most one candidate, and ties keep the earlier point.
                if (minCandidate.Amplitude > curvePoint.Amplitude)
                    minCandidate = curvePoint;
                else if (maxCandidate.Amplitude < curvePoint.Amplitude)
                    maxCandidate = curvePoint;

                filterPoints++;
                if (filterPoints > reducePoints)
                {
                    AddCoordinates(minCandidate, maxCandidate, result);
                    filterPoints = 0;
                    minCandidate = null;
                    maxCandidate = null;
                }
            }
            // Flushes the last, partly filled bucket. It adds nothing when the final point closed
            // a bucket, since both candidates are then null.
            AddCoordinates(minCandidate, maxCandidate, result);
            return result;
        }
        /// <summary>
        /// Emits a bucket's extremes in time order. When min and max are the same point it is added
        /// once, and a null min means an empty bucket.
        /// </summary>
        private void AddCoordinates(ITrendCurvePoint minCandidate, ITrendCurvePoint maxCandidate, List<CurveDataItemCoordinate> coordinates)
        {
            if (minCandidate == null)
                return;
            if (minCandidate == maxCandidate)
            {
                AddCoordinate(minCandidate, coordinates);
                return;
            }
            if (minCandidate.Time < maxCandidate.Time)
            {
                AddCoordinate(minCandidate, coordinates);
                AddCoordinate(maxCandidate, coordinates);
                return;
            }
            AddCoordinate(maxCandidate, coordinates);
            AddCoordinate(minCandidate, coordinates);
        }
        private void AddCoordinate(ITrendCurvePoint curvePoint, List<CurveDataItemCoordinate> coordinates)
        {
            // x is time or volume, depending on mIsCurveTimeUnit; y is always amplitude.
            coordinates.Add(new CurveDataItemCoordinate { XCoordinate = mIsCurveTimeUnit ? curvePoint.Time : curvePoint.Volume, YCoordinate = curvePoint.Amplitude });
        }
        ~CurveDataManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs the same way from Dispose and from the finalizer. Each timer is stopped, disposed
        /// and its field nulled, which the ?. in the callbacks' finally blocks checks; a second
        /// call finds null fields and does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (mNewRunTimer != null)
            {
                mNewRunTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                mNewRunTimer.Dispose();
            }
            mNewRunTimer = null;
            if (mCurveDataTimer != null)
            {
                mCurveDataTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                mCurveDataTimer.Dispose();
            }
            mCurveDataTimer = null;
        }
    }
}
