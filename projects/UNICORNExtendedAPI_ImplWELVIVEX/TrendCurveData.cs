using System;
using System.Collections.Generic;
using GE.Healthcare.UNICORN.Common.Events.EventArguments;
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    /// <summary>
    /// Definition of a trend curve containing 0-infinity number of points
    /// </summary>
    public class TrendCurveData : ITrendCurveData
    {
        #region Member Variables

        /// <summary>
        /// Readonly and handed out as-is by CurvePoints, so callers add to and read from this same
        /// list; it is never swapped for another.
        /// </summary>
        private readonly List<ITrendCurvePoint> mCurvePoints = new List<ITrendCurvePoint>();

        #endregion

        #region Public interface members

        /// <summary>
        /// Sequencial id for Curve
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Time-stamp for Curve. Corresponds to arrival time on the detector for the first point
        /// </summary>
        public DateTimeOffset TimeStamp { get; set; }

        /// <summary>
        /// List of points in Trend Curve
        /// </summary>
        public List<ITrendCurvePoint> CurvePoints => mCurvePoints;

        /// <summary>
        /// True if curve is complete
        /// </summary>
        public bool CompleteCurve { get; }

        #endregion

        #region Construct functions

        /// <summary>
        /// Constructor used internally when wrapping existing curve
        /// </summary>
        /// <param name="originalCurveEvent">Internal curve event arg</param>
        /// <param name="extId">Id for extended curve</param>
        public TrendCurveData(CurveDataEventArgs originalCurveEvent, int extId)
        {
            Id = extId;
            TimeStamp = originalCurveEvent.TimeStamp;
            // Points are equidistant in time: point i is at TimeFirstSample + DeltaTime * i, so a
            // first sample of 2.0 with delta 0.5 puts point 3 at 3.5. No values gives an empty
            // curve.
            for (var i = 0; i < originalCurveEvent.Values.Count; i++)
                mCurvePoints.Add(new TrendCurvePoint(originalCurveEvent.TimeFirstSample + originalCurveEvent.DeltaTime * i, originalCurveEvent.Values[i].AccVolume, originalCurveEvent.Values[i].Value));
        }

        /// <summary>
        /// Main constructor used for providing data to UNICORN
        /// </summary>
        /// <param name="deltaTime">Delta time between point (for equdistant)</param>
        /// <param name="timeFirstSample">Time-stamp for first point</param>
        /// <param name="amplitudes">Amplitudes</param>
        /// <param name="volumes">Volumes</param>
        /// <param name="externalId">Id for event</param>
        public TrendCurveData(float deltaTime, float timeFirstSample, float[] amplitudes, float[] volumes, int externalId)
        {
            Id = externalId;
            // Unlike the wrapping constructor, the time-stamp here is the moment of creation, not
            // the arrival time of the first point.
            TimeStamp = DateTimeOffset.Now;
            // The point count follows amplitudes only. volumes must hold at least as many entries
            // or indexing throws; extra volumes are ignored.
            for (int i = 0; i < amplitudes.Length; i++)
                mCurvePoints.Add(new TrendCurvePoint(timeFirstSample + deltaTime * i, volumes[i], amplitudes[i]));
        }

        /// <summary>
        /// Constructor used internally to create new object
        /// </summary>
        /// <param name="completeCurve">Complete curve</param>
        /// <param name="deltaTime">Delta time between points</param>
        /// <param name="timeFirstSample">Time first sample</param>
        /// <param name="amplitudes">Amplitudes</param>
        /// <param name="volumes">Volumes</param>
        /// <param name="externalId">External Id</param>
        public TrendCurveData(bool completeCurve, float deltaTime, float timeFirstSample, float[] amplitudes, float[] volumes, int externalId)
        {
            // Only this constructor sets CompleteCurve. The property is getter-only, so curves
            // built by the other constructors always report false.
            CompleteCurve = completeCurve;
            Id = externalId;
            TimeStamp = DateTimeOffset.Now;
            for (var i = 0; i < amplitudes.Length; i++)
                mCurvePoints.Add(new TrendCurvePoint(timeFirstSample + deltaTime * i, volumes[i], amplitudes[i]));
        }

        #endregion
    }
}
