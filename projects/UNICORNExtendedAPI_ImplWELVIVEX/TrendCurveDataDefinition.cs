using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    /// <summary>
    /// Definition of wrapper data definition
    /// </summary>
    public class TrendCurveDataDefinition : ITrendCurveDefinition
    {
        /// <summary>
        /// Id of Curve. Used in protocol setup
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Descriptive name of Curve
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Time unit
        /// </summary>
        public string TimeUnit { get; set; }

        /// <summary>
        /// Volume unit
        /// </summary>
        public string VolumeUnit { get; set; }

        /// <summary>
        /// Amplitude unit (usually absorbance or pH)
        /// </summary>
        public string AmplitudeUnit { get; set; }

        /// <summary>
        /// Precision displayed for amplitude
        /// </summary>
        public int AmplitudePrecision { get; set; }

        /// <summary>
        /// Precision displayed for volumes
        /// </summary>
        public int VolumePrecision { get; set; }

        /// <summary>
        /// Precision displayed for time (for Gradient usually, want high resolution on gradient top)
        /// </summary>
        public int TimePrecision { get; set; }

        /// <summary>
        /// Is datatype enabled?
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Plain settable holder: nothing here validates a value, so a negative precision or
        /// frequency reaches readers unchanged.
        /// </summary>
        public CurveDataTypeName CurveDataType { get; set; }

        /// <summary>
        /// Defined data frequency (if fixed)
        /// Negative value signifies not used
        /// </summary>
        public double DataFrequency { get; set; }

        /// <summary>
        /// Kept apart from Id, and nothing in this class keeps the two in step, so each has to be
        /// set on its own.
        /// </summary>
        public int CurveNo { get; set; }
    }
}
