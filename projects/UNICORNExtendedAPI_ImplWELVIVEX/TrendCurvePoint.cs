using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    /// <summary>
    /// Single datapoint in curve
    /// </summary>
    internal class TrendCurvePoint : ITrendCurvePoint
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="time">Time</param>
        /// <param name="accVolume">Volume</param>
        /// <param name="value">Amplitude</param>
        public TrendCurvePoint(float time, float accVolume, float value)
        {
            // The order is time, volume, amplitude. All three are float, so callers that swap
            // volume and amplitude compile and silently exchange them.
            Time = time;
            Volume = accVolume;
            Amplitude = value;
        }

        #region Implementation of ITrendCurvePoint

        /// <summary>
        /// Time
        /// </summary>
        public float Time { get; set; }

        /// <summary>
        /// Acc. volume
        /// </summary>
        public float Volume { get; set; }

        /// <summary>
        /// Amplitude
        /// </summary>
        public float Amplitude { get; set; }

        #endregion
    }
}
