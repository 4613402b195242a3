/*
 * Periodically rebuilds a shared UsageData model from instrument utilization data and posts it
 * when any data was found. Each beat fetches daily figures for the last 30 days and monthly
 * figures for the last 372 days, and sorts both by date. It derives the accumulated totals from
 * the daily figures only. The timer is disarmed while a beat runs and re-armed BeatInterval
 * seconds after it ends, so beats never overlap.
 */
using System;
using GE.Healthcare.UNICORN.PluginAPI;
using System.Threading;
using DashboardExtension.Models;
using UNICORNExtendedAPI;
using System.Linq;
using System.Globalization;

namespace DashboardExtension.Code
{
    internal class UsageDataManager : IDisposable
    {
        private readonly GatewayPublisher<UsageData> mGatewayPublisher;
        private readonly UsageData mUsageData;
        private Timer mUsageDataTimer;
        private readonly string mInstrumentId;
        private readonly IUNICORNExtendedAPI mExtendedApi;
        private readonly ILogTextMessageAPI mLogger;
        private readonly TimeSpan mShortTermTimeSpan = new TimeSpan(30, 0, 0, 0);
        private readonly TimeSpan mLongTermTimeSpan = new TimeSpan(372, 0, 0, 0);
        /// <summary>
        /// Epoch used to convert daily keys to milliseconds.
        /// </summary>
        private readonly DateTime mUnixTimeZero = new DateTime(1970, 1, 1);

        public UsageDataManager(GatewayPublisher<UsageData> gatewayPublisher, IUNICORNExtendedAPI extendedApi, ILogTextMessageAPI logger, int beatInterval, string instrumentId, UsageData usageData)
        {
            mGatewayPublisher = gatewayPublisher;
            mExtendedApi = extendedApi;
            mLogger = logger;
            BeatInterval = beatInterval;
            mInstrumentId = instrumentId;
            mUsageData = usageData;
            mUsageDataTimer = new Timer(DoBeat, this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            mUsageDataTimer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        public int BeatInterval { get; set; }

        private void DoBeat(object state)
        {
            try
            {
                mUsageDataTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                // the publisher serializes the data under the same lock, after this beat has filled it
                lock (mUsageData)
                {
                    if (UpdateUsageData())
                    {
                        mGatewayPublisher.PublishData(mUsageData);
                    }
                }
            }
            catch (Exception exp)
            {
                mLogger.LogErrorToUNICORNLog("Failed to generate or send usage data to My Instruments dashboard", exp);
            }
            finally
            {
                try
                {
                    // Next beat BeatInterval seconds after this one ends. The ?. and the catch
                    // cover a Dispose that happens during the beat.
                    mUsageDataTimer?.Change(BeatInterval * 1000, -1);
                }
                catch (ObjectDisposedException)
                {
                    // disposed while this beat ran: no next beat
                }
            }
        }

        /// <summary>
        /// Clears both lists and the totals first, so every beat sends a fresh set. Returns true if
        /// either period has at least one entry.
        /// </summary>
        private bool UpdateUsageData()
        {
            var containsData = false;
            mUsageData.ShortTermUsage.Clear();
            mUsageData.LongTermUsage.Clear();
            var currentDateTime = DateTime.Now;
            var shortTerm = mExtendedApi.GetUtilizationData(currentDateTime - mShortTermTimeSpan, currentDateTime, UtilizationType.Day);
            var longTerm = mExtendedApi.GetUtilizationData(currentDateTime - mLongTermTimeSpan, currentDateTime, UtilizationType.Month);

            mUsageData.AccumulatedUsage.RunTime = 0;
            mUsageData.AccumulatedUsage.IdleTime = 0;
            mUsageData.AccumulatedUsage.OfflineTime = 0;
            foreach (var shortTermKeyvalue in shortTerm.OrderBy(key => key.Key))
            {
                // Time is milliseconds since 1970-01-01 on the key's own clock; for example, a key
                // of 1970-01-02 00:00 gives 86400000.
                var shortTermUsageData = new ShortTermUsageData
                {
                    Time = (long)(shortTermKeyvalue.Key - mUnixTimeZero).TotalMilliseconds,
                    RunTime = shortTermKeyvalue.Value.Running,
                    IdleTime = shortTermKeyvalue.Value.Idle,
                    OfflineTime = shortTermKeyvalue.Value.Offline
                };
                mUsageData.ShortTermUsage.Add(shortTermUsageData);

                // The totals cover only the short-term days, not the monthly figures.
                mUsageData.AccumulatedUsage.RunTime += shortTermUsageData.RunTime;
                mUsageData.AccumulatedUsage.IdleTime += shortTermUsageData.IdleTime;
                mUsageData.AccumulatedUsage.OfflineTime += shortTermUsageData.OfflineTime;

                containsData = true;
            }

            foreach (var longTermKeyValue in longTerm.OrderBy(key => key.Key))
            {
                // Month is the invariant full month name, such as "March". The year is not kept,
                // so the same month from two different years could appear twice under one name.
                var longTermUsageData = new LongTermUsageData
                {
                    Month = longTermKeyValue.Key.ToString("MMMM", CultureInfo.InvariantCulture),
                    RunTime = longTermKeyValue.Value.Running,
                    IdleTime = longTermKeyValue.Value.Idle,
                    OfflineTime = longTermKeyValue.Value.Offline
                };
                mUsageData.LongTermUsage.Add(longTermUsageData);
                containsData = true;
            }
            return containsData;
        }

        ~UsageDataManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops, disposes and nulls the timer; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (mUsageDataTimer != null)
            {
                mUsageDataTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                mUsageDataTimer.Dispose();
            }
            mUsageDataTimer = null;
        }
    }
}
