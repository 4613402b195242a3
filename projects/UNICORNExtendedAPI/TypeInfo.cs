namespace UNICORNExtendedAPI
{
    /// <summary>
    /// Represents data type for a curve
    /// </summary>
    public enum CurveDataTypeName
    {
        /// <summary>
        /// Injection data type
        /// </summary>
        Injection = 0,
        /// <summary>
        /// Fraction data type
        /// </summary>
        Fraction,
        /// <summary>
        /// Pressure data type
        /// </summary>
        Pressure,
        /// <summary>
        /// Ultraviolet data type
        /// </summary>
        UV,
        /// <summary>
        /// pH data type
        /// </summary>
        pH,
        /// <summary>
        /// Conductivity data type
        /// </summary>
        Conductivity,
        /// <summary>
        /// Temperature data type
        /// </summary>
        Temperature,
        /// <summary>
        /// Other data type
        /// </summary>
        Other,
        /// <summary>
        /// XYFractionation data type
        /// </summary>
        XYFractionation,
        /// <summary>
        /// Transmembrane Pressure data type
        /// </summary>
        TMP,
        /// <summary>
        /// Flux data type
        /// </summary>
        Flux,
        /// <summary>
        /// Retentate Flow data type
        /// </summary>
        RetentateFlow,
        /// <summary>
        /// Delta Pressure data type
        /// </summary>
        DeltaPressure,
        /// <summary>
        /// Concentration Factor data type
        /// </summary>
        ConcentrationFactor
    }

    /// <summary>
    /// Enum for run state of system
    /// </summary>
    public enum SystemRunState
    {
        /// <summary>
        /// Idle is 0, so default(SystemRunState) and an unset field read as Idle, not None.
        /// </summary>
        Idle = 0,
        Running = 1,
        Manual = 2,
        ManualPause = 3,
        Pause = 4,
        Hold = 5,
        PauseHold = 6,
        HoldPause = 7,
        UserPause = 8,
        ManualUserPause = 9,
        MethodFreeze = 10,
        ManualFreeze = 11,
        AlarmError = 12,
        Init = 13,
        None = 14,
        Disconnected = 15,
        Initializing = 16,
        UncertainConfiguration = 17,
        Disposing = 18,
        /// <summary>
        /// Transitional states start at 128, so any value of 128 or more is a transition. Their
        /// offsets do not mirror the steady states: TransitToUserPause is 134 while UserPause is 8.
        /// </summary>
        TransitToEnd = 128,
        TransitToMethodRun = 129,
        TransitToManualRun = 130,
        TransitToManualPause = 131,
        TransitToPause = 132,
        TransitToHold = 133,
        TransitToUserPause = 134,
        TransitToManualUserPause = 135,
        TransitToMethodFreeze = 136,
        TransitToManualFreeze = 137,
        TransitToAlarmError = 138
    }
}
