using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using GE.Healthcare.UNICORN.PluginAPI;
using GE.Healthcare.UNICORN.SPDC.Session;
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    /// <summary>
    /// Class wrapping timestampdata and its meaning in instrument utilization
    /// statistics terms. Each pattern containts a list of RunningDurations, which
    /// is intialized to an empty list. Each pattern
    /// represents available utilization data from a timestamp of system start, to
    /// the latest timestamp whitin the same session whether this being a stop or a
    /// timestamp whithin the RunningDuration.
    /// </summary>
    internal class UtilPattern
    {
        /// <summary>
        /// The timestamp of the latest start of the system. This timestamp is used as base
        /// for creating the pattern.
        /// </summary>
        public string StartSession;

        /// <summary>
        /// The timestamp of the latest shutdown of the system. If this is not null, it
        /// indicates a complete pattern from start to stop of the system.
        /// </summary>
        public string EndSession;

        /// <summary>
        /// List over RunningDuration, containing information about where the system
        /// went into running mode and to where it returned or if it never returned to
        /// idle after start of the system
        /// </summary>
        public List<RunningDuration> RunStatePairs;

        public UtilPattern()
        {
            RunStatePairs = new List<RunningDuration>();
            StartSession = null;
            EndSession = null;
        }

        /// <summary>
        /// Get the most recent timestamp in the UtilPattern
        /// </summary>
        /// <returns>
        /// Last known timestamp in the pattern
        /// </returns>
        public string GetLatestTimeStamp()
        {
            // The fallback order is session end, then the latest time of the first run in the
            // list, then session start. The first run is used because CreateUtilizationList adds
            // runs while walking the audit trail from its end back.
            if( this.EndSession != null )
            {
                return this.EndSession;
            }

            if( RunStatePairs.Count > 0 )
            {
                var lastRun = RunStatePairs.First();
                if( lastRun.GetLastTimeStamp() != null )
                {
                    return lastRun.GetLastTimeStamp();
                }
            }

            return this.StartSession;
        }

        /// <summary>
        /// Method for creating a dictionary containing how the clock cycles are be splitted
        /// up on different days. The clockcycles are stored as aproximated seconds per day.
        /// </summary>
        /// <returns>
        /// Dictionary containing information and idle and running on each day
        /// </returns>
        public Dictionary<DateTime, IInstrumentUtilization> UtilizationForPattern()
        {
            Dictionary<DateTime, IInstrumentUtilization> utilizationBlock;

            try
            {
                var dtBlockStart = Convert.ToDateTime( this.StartSession );
                var dtBlockEnd = Convert.ToDateTime( this.GetLatestTimeStamp() );

                // Given a complete session from dtBlockStart to dtBlockEnd, will return a dictionary containing these start and stop, and all intermediate days filled with idle.
                utilizationBlock = UtilHelper.FillWithIdle( dtBlockStart, dtBlockEnd );
                if( utilizationBlock == null )
                    return null;

                for( var inx = this.RunStatePairs.Count - 1; inx >= 0; inx-- )
                {
                    var psc = this.RunStatePairs[ inx ];
                    // Runs lacking a start or a stop are skipped, so an open run stays counted as
                    // idle.
                    if( psc.RunStart != null && psc.RunStop != null )
                    {
                        DateTime dtRunStart = Convert.ToDateTime( psc.RunStart );
                        DateTime dtRunStop = Convert.ToDateTime( psc.RunStop );
                        UtilHelper.FillWithRunning( dtRunStart, dtRunStop, ref utilizationBlock );
                    }
                }
            }
            catch( Exception )
            {
                // Any parse or lookup failure drops the whole pattern, and CreateUtilizationList
                // skips null results.
                return null;
            }

            return utilizationBlock;
        }
    }

    /// <summary>
    /// Wrapperclass for idle/run start stop pair. After method stop the service is considered
    /// as idle.
    /// </summary>
    internal class RunningDuration
    {
        public string RunStart;
        public string RunStop;

        public RunningDuration()
        {
            this.RunStart = null;
            this.RunStop = null;
        }

        /// <summary>
        /// Retriev the most recent timestamp in this RunningDuration
        /// </summary>
        /// <returns></returns>
        public string GetLastTimeStamp()
        {
            if( RunStop != null )
            {
                return this.RunStop;
            }

            return this.RunStart;
        }

        /// <summary>
        /// Returns if this RunningDuration is containing a complete run, indicating
        /// stop after run start
        /// </summary>
        /// <returns></returns>
        public bool CompleteRun()
        {
            return RunStart != null && RunStop != null;
        }

        /// <summary>
        /// Returns in the run is intraday, which means run which is including start and stop
        /// on the same day
        /// </summary>
        /// <returns></returns>
        public bool IsIntradayRun()
        {
            // Convert.ToDateTime turns a null string into DateTime.MinValue, so with both stamps
            // missing this returns true.
            var dtStart = Convert.ToDateTime( RunStart );
            var dtStop = Convert.ToDateTime( RunStop );
            return dtStop.Date == dtStart.Date;
        }
    }

    internal static class UtilHelper
    {
        #region helpinfo

        ///The indexes maps on xml attributes as shown below:
        //   0            1                      2             3          4 
        //<StateName><Computeranalystid></Computeranalystid><logBookTypeId></logBookTypeId><OccurredAtServer DateTime="2013-10-24T16:52:21.050Z">2013-10-25 13:52:21.000</OccurredAtServer><Performed_By_Name></Performed_By_Name></StartedManualRun>

        ////Operation States
        //EndedManualRun
        //StartedManualRun
        //SystemSessionEnded
        //SystemSessionStarted
        //ActivatedSystem - old, can't handle crashes
        ////The following can’t be directly analyzed, but shows in a log that happens before settingup a system activity and deactivation
        //StandbySystem
        //ShutDownSystem

        #endregion

        #region Constants

        private const int OneDaySec = 86400;

        #endregion

        /// <summary>
        /// Builds one entry per calendar day from the start date to the end date. Each day starts
        /// at 86400 idle seconds; the first day then loses the seconds before start and the last
        /// day loses the seconds after end. For example, 08:00 on day 1 to 18:00 on day 3 gives
        /// 57600, 86400 and 64800 idle, and 08:00 to 18:00 on one day gives 36000. When start
        /// equals end, a single zero entry is returned. When end is before start no day is added,
        /// First() throws and null is returned.
        /// </summary>
        public static Dictionary<DateTime, IInstrumentUtilization> FillWithIdle( DateTime dtStartTime, DateTime dtEndTime )
        {
            var dictWithCleanDt = new Dictionary<DateTime, IInstrumentUtilization>();

            try
            {
                if( dtStartTime == dtEndTime )
                {
                    dictWithCleanDt.Add( dtStartTime.Date, new InstrumentUtilization( 0.0, 0.0, 0.0, false ) );
                    return dictWithCleanDt;
                }

                // Can also be done using dtStartTime.DayOfYear, but the other seems to safer for years switch
                int diffInDay = ( dtEndTime.Date - dtStartTime.Date ).Days;
                for( int dayOffset = 0 ; dayOffset <= diffInDay ; dayOffset++ )
                {
                    dictWithCleanDt.Add( dtStartTime.Date.AddDays( dayOffset ), new InstrumentUtilization( 0.0, UtilHelper.OneDaySec, 0.0, false ) );
                }

                double secFromStartDtToStartDay = dtStartTime.Subtract( dtStartTime.Date ).TotalSeconds;
                dictWithCleanDt.First().Value.Idle -= secFromStartDtToStartDay;

                double secRelFirstToEndDt = dtEndTime.Date.AddDays( 1 ).Subtract( dtEndTime ).TotalSeconds;
                dictWithCleanDt.Last().Value.Idle -= secRelFirstToEndDt;
            }
            catch( Exception )
            {
                return null;
            }

            return dictWithCleanDt;
        }

        /// <summary>
        /// Moves seconds from Idle to Running for each day the run touches. Every such day must
        /// already be in uthDict, otherwise the indexer throws. For example, 22:00 on day 1 to
        /// 02:00 on day 3 moves 7200, 86400 and 7200 seconds.
        /// </summary>
        public static void FillWithRunning( DateTime start, DateTime end, ref Dictionary<DateTime, IInstrumentUtilization> uthDict )
        {
            // calculate the diff and fill against
            if( IsIntradayRun( start, end ) )
            {
                double sec = end.Subtract( start ).TotalSeconds;
                uthDict[ start.Date ].Running += sec;
                uthDict[ start.Date ].Idle -= sec;
            }
            else
            {
                int diffInDay = ( end.Date - start.Date ).Days;
                for( int dayOffset = 0 ; dayOffset <= diffInDay ; dayOffset++ )
                {
                    if( start.Date.AddDays( dayOffset ) == start.Date )
                    {
                        // one time first
                        double sec = ( start.Date.AddDays( 1 ) ).Subtract( start ).TotalSeconds;
                        uthDict[ start.Date ].Running += sec;
                        uthDict[ start.Date ].Idle -= sec;
                    }
                    else if( start.Date.AddDays( dayOffset ) == end.Date )
                    {
                        // one time last
                        double sec = end.Subtract( ( start.Date ).AddDays( dayOffset ) ).TotalSeconds;
                        uthDict[ ( start.Date ).AddDays( dayOffset ) ].Running += sec;
                        uthDict[ ( start.Date ).AddDays( dayOffset ) ].Idle -= sec;
                    }
                    else // mid ones
                    {
                        uthDict[ ( start.Date ).AddDays( dayOffset ) ].Running += UtilHelper.OneDaySec;
                        uthDict[ ( start.Date ).AddDays( dayOffset ) ].Idle -= UtilHelper.OneDaySec;
                    }
                }
            }
        }

        internal enum UtilType
        {
            Idle = 0,
            Running = 1,
            Init = 2
        }
        /// <summary>
        /// Spreads the span from start to end over the days it touches and adds it to the bucket
        /// for utilType. Missing days are created by AddTime. Returns without change when either
        /// time is DateTime.MinValue or the list is null, which covers the live list before
        /// CreateUtilizationList has built it.
        /// </summary>
        public static void UpdateWithLiveUtilData( DateTime start, DateTime end, UtilType utilType, ref SortedList<DateTime, IInstrumentUtilization> uthDict )
        {
            if( start == DateTime.MinValue || end == DateTime.MinValue || uthDict == null )
                return;

            if( IsIntradayRun( start, end ) )
            {
                double sec = end.Subtract( start ).TotalSeconds;
                AddTime( start, utilType, sec, ref uthDict );    
            }
            else
            {
                int diffInDay = ( end.Date - start.Date ).Days;
                for( int dayOffset = 0 ; dayOffset <= diffInDay ; dayOffset++ )
                {
                    if( start.Date.AddDays( dayOffset ) == start.Date )
                    {
                        // one time first
                        double sec = ( start.Date.AddDays( 1 ) ).Subtract( start ).TotalSeconds;
                        // Crossing midnight marks the latest day already in the list as Valid
                        // before the new day's time is added. Last() throws on an empty list, and
                        // CalcLiveUtil logs that.
                        uthDict.Last().Value.Valid = true;
                        AddTime( start, utilType, sec, ref uthDict );
                    }
                    else if( start.Date.AddDays( dayOffset ) == end.Date )
                    {
                        // one time last
                        double sec = end.Subtract( ( start.Date ).AddDays( dayOffset ) ).TotalSeconds;
                        AddTime( ( start.Date ).AddDays( dayOffset ), utilType, sec, ref uthDict );
                    }
                    else // mid ones
                    {
                        uthDict.Last().Value.Valid = true;
                        AddTime( (start.Date).AddDays(dayOffset), utilType, UtilHelper.OneDaySec, ref uthDict);
                    }
                }
            }
        }

        /// <summary>
        /// Init time is booked as Offline. Every type other than Idle and Init is booked as
        /// Running.
        /// </summary>
        private static void AddTime( DateTime start, UtilType utilType, double theTime, ref SortedList<DateTime, IInstrumentUtilization> uthDict )
        {
            if( uthDict.ContainsKey( start.Date ) == false )
            {
                uthDict.Add( start.Date, new InstrumentUtilization( 0.0, 0.0, 0.0, false ) );
            }
            if( utilType == UtilType.Idle )
            {
                uthDict[ start.Date ].Idle += theTime;
            }
            else if( utilType == UtilType.Init )
            {
                uthDict[ start.Date ].Offline += theTime;
            }
            else
            {
                uthDict[ start.Date ].Running += theTime;
            }
        }


        public static bool IsIntradayRun( DateTime dtstart, DateTime dtend )
        {
            return dtend.Date == dtstart.Date;
        }
    }

    /// <summary>
    /// Helper class for retrieving the raw xml auditrail and create
    /// localuse data of it.
    /// </summary>
    internal partial class UtilizationStatistics
    {
        #region fields

        static XmlDocument mXmlDoc;

        /// <summary>
        /// Holding two properties. Normal keeping the latest utilization data.
        /// And when session is restarted holding info from the completed session.
        /// </summary>
        SortedList<DateTime, IInstrumentUtilization> mLiveSessionUtilTimeDict;

        private readonly ILogTextMessageAPI mLogger;
        private readonly ISession mSession;


        ///The indexes maps on xml attributes as shown below:
        //   0            1                      2             3          4 
        //<StateName><Computeranalystid></Computeranalystid><logBookTypeId></logBookTypeId><OccurredAtServer DateTime="2013-10-24T16:52:21.050Z">2013-10-25 13:52:21.000</OccurredAtServer><Performed_By_Name></Performed_By_Name></StartedManualRun>

        //Operation States
        //EndedManualRun
        //StartedManualRun
        //SystemSessionEnded
        //SystemSessionStarted
        //ActivatedSystem - old, can't handle crashes

        SortedList<DateTime, IInstrumentUtilization> mUtilTimeHolderDict = new SortedList<DateTime, IInstrumentUtilization>();
        DateTime mLastKnownTimeStamp = DateTime.MinValue;
        DateTime mLastKnownSessionStart = DateTime.MinValue;
        DateTimeOffset mEarliestUsedTimeStamp;

        #region livereading
        DateTime mTimeLogger;
        UtilHelper.UtilType mCurrentState;
        readonly object mLocker = new object();
        bool mUtilHoldTimerDirty;
        #endregion
        #endregion
        #region public methods

        public UtilizationStatistics( ISession session, ILogTextMessageAPI logger )
        {
            this.mLogger = logger;
            this.mSession = session;

            // Initial calculation of last 435 days
            CalcStats( DateTime.Now.Subtract( new TimeSpan( 435, 0, 0, 0 ) ), DateTime.Now );
            this.mTimeLogger = DateTime.Now;
            // Until the first CalcLiveUtil call, time since construction is counted as Init, which
            // AddTime books as Offline.
            this.mCurrentState = UtilHelper.UtilType.Init;
        }

        /// <summary>
        /// The time since the previous call is charged, in both the cached and the live list, to
        /// the state that was current until now. Then state becomes current. Monitor locks are
        /// re-entrant, so calling this from inside the lock in CalcStats does not block.
        /// </summary>
        public void CalcLiveUtil( UtilHelper.UtilType state )
        {
            try
            {
                //Update live timer db
                lock( mLocker )
                {
                    var end = DateTime.Now;
                    UtilHelper.UpdateWithLiveUtilData( mTimeLogger, end, mCurrentState, ref mUtilTimeHolderDict );
                    UtilHelper.UpdateWithLiveUtilData( mTimeLogger, end, mCurrentState, ref mLiveSessionUtilTimeDict );
                    mCurrentState = state;
                    mTimeLogger = end;
                }
            }
            catch( Exception ex )
            {
                this.mLogger.LogErrorToUNICORNLog( "UpdateWithLiveUtilData failed", ex );
            }
        }

        public SortedList<DateTime, IInstrumentUtilization> CalcStats( DateTimeOffset startTime, DateTimeOffset endTime )
        {
            if(startTime>endTime)
            {
                this.mLogger.LogWarningToUNICORNLog( "UtilizationStatistics:CalcStats, startTime is later than endTime." );
                return new SortedList<DateTime, IInstrumentUtilization>();
            }

            try
            {
                // The cache is reused only once a session start has been read and the request does
                // not reach before the earliest start already fetched. Otherwise the audit trail
                // is fetched again.
                if( mLastKnownSessionStart != DateTime.MinValue && // Less than one session is available

                    startTime >= mEarliestUsedTimeStamp // And requested time stamps is less or equal to the current session
                    )
                {
                    // Update in case running occur after this state is read.
                    lock( mLocker )
                    {
                        // Brings the live counters up to now before the range is read.
                        CalcLiveUtil( this.mCurrentState );
                    }
                    return InstrumentUtilizationRange( startTime, endTime );
                }

                var xmlDoc = GetSystemAuditTrail( startTime, endTime );

                if( xmlDoc != null && xmlDoc.HasChildNodes )
                {
                    mXmlDoc = xmlDoc;

                    // Set a value to prevent duplicated data gathering
                    mEarliestUsedTimeStamp = startTime;
                    // Makes CreateUtilizationList discard the previous cache instead of merging
                    // into it.
                    mUtilHoldTimerDirty = true;
                    this.CreateUtilizationList();

                    return InstrumentUtilizationRange( startTime, endTime );
                }

                // With no audit trail data and nothing loaded before, an empty document is kept
                // and the cleared cache list itself is returned. Otherwise execution falls through
                // to serve the range from the cache.
                if( mXmlDoc == null )
                {
                    mXmlDoc = new XmlDocument();
                    lock( this.mLocker )
                    {
                        this.mUtilTimeHolderDict.Clear();
                    }
                    return mUtilTimeHolderDict;
                }

            }
            catch(Exception ex)
            {
                this.mLogger.LogErrorToUNICORNLog( "CalcStats, an exception occured then calculating the utilization stats.", ex );
            }

            return InstrumentUtilizationRange( startTime, endTime );
        }

        /// <summary>
        /// Extracting timestamps and its state. These are then stored in UtilPatterns
        /// which then will be used to create blocks of the three different operation states,
        /// and storing it for each day found in the log.
        /// </summary>
        private void CreateUtilizationList()
        {
            var inspectionBlockList = new List<UtilPattern>();
            var utilizationForStat = new SortedList<DateTime, IInstrumentUtilization>();

            // Currently following tags are desired
            // These are sorted in depending of causal dependence
            // StateName
            //  OccurredAtServer
            var xPathStateNames = mXmlDoc.GetElementsByTagName( "groupname" );

            var thePattern = new UtilPattern();
            var subRun = new RunningDuration();
            mLastKnownTimeStamp = DateTime.MinValue;


            bool subBatchRun = false;
            bool safeStartSession = false;
            // Entries are walked from the last one back to the first. The pairing below relies on
            // this: within one session an Ended entry must be met before the Started entry of the
            // same run, and SystemSessionStarted is the step that closes a pattern.
            for( int index = xPathStateNames.Count - 1 ; index >= 0 ; index-- )
            {
                XmlNode entry = xPathStateNames[ index ];
                // The state name is the text of the groupname element.
                string xPathStateNameValue = entry.ChildNodes[ 0 ].Value;

                if( xPathStateNameValue == "ActivatedSystem" && safeStartSession ) // Handle old sessions containing ActivatedSystem
                {
                    safeStartSession = false;
                }

                // safeStartSession is still true on the entry met right after a
                // SystemSessionStarted. That entry's time becomes the EndSession of the next
                // pattern, so a session with no SystemSessionEnded still gets an end. An
                // ActivatedSystem entry clears the flag first, so it never serves as that end.
                if( xPathStateNameValue == "SystemSessionEnded" || safeStartSession )
                {
                    thePattern.EndSession = GetTimeStamp( entry );
                    FindLastKnownTimestamp( thePattern.EndSession );
                    safeStartSession = false;
                }

                // Always mark the start of a run in the pattern
                if( xPathStateNameValue == "EndedMethodRun" || xPathStateNameValue == "EndedManualRun" )
                {
                    subBatchRun = true;
                    subRun.RunStop = GetTimeStamp( entry );
                    FindLastKnownTimestamp( subRun.RunStop );
                }

                if( xPathStateNameValue == "StartedMethodRun" || xPathStateNameValue == "StartedManualRun" )
                {
                    subBatchRun = false;
                    subRun.RunStart = GetTimeStamp( entry );
                    FindLastKnownTimestamp( subRun.RunStart );
                    thePattern.RunStatePairs.Add( subRun );
                    subRun = new RunningDuration();
                }

                if( xPathStateNameValue == "SystemSessionStarted" )
                {
                    thePattern.StartSession = GetTimeStamp( entry );
                    FindLastKnownTimestamp( thePattern.StartSession );

                    DateTime timeStamp = Convert.ToDateTime( thePattern.StartSession );
                    if( mLastKnownSessionStart < timeStamp )
                        mLastKnownSessionStart = timeStamp;

                    // A pattern is only closed when the last run entry met was a Started one.
                    // After an unmatched Ended entry the session start is recorded, but the
                    // pattern keeps collecting.
                    if( !subBatchRun )
                    {
                        inspectionBlockList.Add( thePattern );
                        thePattern = new UtilPattern();
                        safeStartSession = true;
                    }
                }
            }

            if( inspectionBlockList.Count == 0 )
                return;

            // Patterns were collected in walk order. Reversing them puts the days in ascending
            // order, which the gap filling below needs because it only appends days after the
            // current last key.
            inspectionBlockList.Reverse();
            foreach( var utilPattern in inspectionBlockList )
            {
                var patternUtilization = utilPattern.UtilizationForPattern();
                if( patternUtilization == null )
                    continue;

                foreach( KeyValuePair<DateTime, IInstrumentUtilization> sl in patternUtilization )
                {

                    // When two patterns share a day, such as a session ending and another starting
                    // on the same day, their idle and running are added together. Offline is
                    // derived afterwards, not summed.
                    if(utilizationForStat.ContainsKey(sl.Key))
                    {
                        utilizationForStat[ sl.Key ].Idle += sl.Value.Idle;
                        utilizationForStat[ sl.Key ].Running += sl.Value.Running;
                    }
                    else
                    {
                        // Days between two patterns with no data get zero idle and zero running,
                        // which the Offline step below turns into a full offline day. Keys must
                        // arrive in ascending order for this loop to reach them.
                        if( utilizationForStat.Any() )
                        {
                            while( utilizationForStat.Last().Key != sl.Key )
                            {
                                if( utilizationForStat.Last().Key.AddDays( 1 ) != sl.Key )
                                {
                                    utilizationForStat.Add( utilizationForStat.Last().Key.AddDays( 1 ),
                                        new InstrumentUtilization( ( 0 ), 0, ( 0 ), false ) );
                                }
                                else
                                {
                                    utilizationForStat.Add( sl.Key, sl.Value.Clone() );
                                }
                            }
                        }
                        else
                        {
                            utilizationForStat.Add( sl.Key, sl.Value.Clone() );
                        }
                    }
                }
            }

            // A day is marked Valid when its midnight key lies more than one hour before the
            // latest timestamp seen. With a latest timestamp at 00:30 the cutoff is 23:30 the day
            // before, so that earlier day is Valid and the current one is not.
            var safeLastKnown = mLastKnownTimeStamp.Subtract( new TimeSpan( 1, 0, 0 ) );
            foreach( var utilizationTimes in utilizationForStat )
            {
                // Offline is what is left of the 86400-second day. For example, 50000 idle and
                // 20000 running give 16400 offline.
                utilizationTimes.Value.Offline =
                    86400.0
                    - utilizationTimes.Value.Idle
                    - utilizationTimes.Value.Running;

                if(utilizationTimes.Key < safeLastKnown)
                    utilizationTimes.Value.Valid = true;
            }

            lock( mLocker )
            {
                // Remove old if an extra complete fetch was done.
                if( mUtilHoldTimerDirty )
                {
                    mUtilHoldTimerDirty = false;
                    mUtilTimeHolderDict.Clear();
                }
                
                // Merge old data with the new complete dataset
                foreach( KeyValuePair<DateTime, IInstrumentUtilization> xp in utilizationForStat )
                {
                    // Otherwise a cached day already marked Valid is kept, and only days that are
                    // not yet valid are replaced.
                    if( mUtilTimeHolderDict.ContainsKey( xp.Key ) )
                    {
                        if(!mUtilTimeHolderDict[xp.Key].Valid )
                            mUtilTimeHolderDict[ xp.Key ] = xp.Value.Clone();
                    }
                    else
                    {
                        mUtilTimeHolderDict.Add( xp.Key, xp.Value.Clone() );
                    }
                }

                // On the first build the live list is seeded with a copy of the latest day. On
                // later builds its days overwrite the rebuilt ones, so live-counted figures take
                // precedence over the audit trail.
                if( this.mLiveSessionUtilTimeDict == null )
                {
                    var last = mUtilTimeHolderDict.Last();

                    mLiveSessionUtilTimeDict = new SortedList<DateTime, IInstrumentUtilization>
                    {
                        { last.Key, last.Value.Clone() }
                    };
                }
                else
                {
                    foreach( var kvp in mLiveSessionUtilTimeDict )
                    {
                        if( mUtilTimeHolderDict.ContainsKey(kvp.Key) )
                        {
                            mUtilTimeHolderDict[ kvp.Key ] = kvp.Value.Clone();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Keeps the latest timestamp seen during the current pass; CreateUtilizationList resets it
        /// at the start of each pass.
        /// </summary>
        void FindLastKnownTimestamp( string timestamp )
        {
            if( mLastKnownTimeStamp < Convert.ToDateTime( timestamp ) )
                mLastKnownTimeStamp = Convert.ToDateTime( timestamp );
        }
#endregion
        #region privatemethods

        /// <summary>
        /// For a set time range from startTime to endtTime, create a SortedList
        /// containing the requested information
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns>
        /// SortedList with each DataTime containing information about running and idle for that day
        /// </returns>
        private SortedList<DateTime, IInstrumentUtilization> InstrumentUtilizationRange( DateTimeOffset startTime, DateTimeOffset endTime )
        {
            var rangedUtilization = new SortedList<DateTime, IInstrumentUtilization>();

            lock( mLocker )
            {
                if(mUtilTimeHolderDict.Count==0)
                    return rangedUtilization;

                var dtStart = startTime.LocalDateTime;
                dtStart = dtStart.Date;
                var dtEnd = endTime.LocalDateTime;
                dtEnd = dtEnd.Date;

                // Start date not founc, due to no data earliest data range is returned
                if( !mUtilTimeHolderDict.ContainsKey( dtStart ) )
                {
                    // When the start day is not cached, the range begins at the earliest cached
                    // day instead.
                    for( DateTime inspectedDay = mUtilTimeHolderDict.First().Key ; inspectedDay <= dtEnd ; inspectedDay = inspectedDay.AddDays( 1 ) )
                    {
                        // Returned ranges stop at the first missing day, so only an unbroken run
                        // of days is given back. Entries are clones, so callers cannot change the
                        // cache.
                        if( !mUtilTimeHolderDict.ContainsKey( inspectedDay ) )
                            break;
                        rangedUtilization.Add( inspectedDay, mUtilTimeHolderDict[ inspectedDay ].Clone() );
                    }
                    return rangedUtilization;
                }

                for( DateTime inspectedDay = dtStart ; inspectedDay <= dtEnd ; inspectedDay = inspectedDay.AddDays( 1 ) )
                {
                    if( !mUtilTimeHolderDict.ContainsKey( inspectedDay ) )
                        break;
                    rangedUtilization.Add( inspectedDay, mUtilTimeHolderDict[ inspectedDay ].Clone() );
                }
            }

            return rangedUtilization;
        }

        private static string GetTimeStamp( XmlNode entry )
        {
            // Reads the text of the child at index 3 of the entry's parent, so it depends on the
            // element order shown in the layout comment.
            return entry.ParentNode.ChildNodes[ 3 ].ChildNodes[ 0 ].Value;
        }
        #endregion
        #region publicmethods

        public string GetAuditTrail( DateTimeOffset startTime, DateTimeOffset endTime )
        {
            return this.GetSystemAuditTrail( startTime, endTime ).InnerXml;
        }
        #endregion
    }
}
