namespace UNICORNExtendedAPI
{
    /// <summary>
    /// Durations are hours: over a 24-hour span, Offline 2, Idle 10 and Running 12 sum to 24,
    /// matching Valid's stated rule.
    /// </summary>
    public interface IInstrumentUtilization
    {
        /// <summary>
        /// length of time, in hours, that the instrument was offline
        /// </summary>
        double Offline { get; set; }
        /// <summary>
        /// length of time, in hours, that the instrument was idle
        /// </summary>
        double Idle { get; set; }
        /// <summary>
        /// length of time, in hours, that the instrument was in a running state
        /// </summary>
        double Running { get; set; }
        /// <summary>
        /// returns true if {Idle + Offline + Running} equals {end time - start time}
        /// </summary>
        bool Valid { get; set; }
        /// <summary>
        /// creates a copy of this object
        /// </summary>
        IInstrumentUtilization Clone();
    }
}
