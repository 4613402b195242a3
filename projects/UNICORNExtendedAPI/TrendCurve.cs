using System;
using System.Collections.Generic;

namespace UNICORNExtendedAPI
{
    /// <summary>
    /// Interface for storing curve data information
    /// </summary>
    public interface ITrendCurveData
    {
        /// <summary>
        /// gets or sets curve id for which data is to be fetched
        /// </summary>
        int Id { get; set; }

        /// <summary>
        /// complete;if false indicates that the curve data is not complete and requires further data to be updated
        /// </summary>
        bool CompleteCurve { get; }

        /// <summary>
        /// gets or sets time stamp of current curve data point
        /// </summary>
        DateTimeOffset TimeStamp { get; set; }

        /// <summary>
        /// list of TrendCurvePoint containing actual curve data point
        /// </summary>
        List<ITrendCurvePoint> CurvePoints { get; }
    }

    /// <summary>
    /// Interface for storing curve data information corresponding to x-axis, y-axis and time components. 
    /// </summary>
    public interface ITrendCurvePoint
    {
        /// <summary>
        /// gets or sets time in hours corresponding to current volume and amplitude data point
        /// </summary>
        float Time { get; set; }

        /// <summary>
        /// gets or sets volume corresponding to the current data point
        /// </summary>
        float Volume { get; set; }

        /// <summary>
        /// amplitude corresponding to the current data point
        /// </summary>
        float Amplitude { get; set; }
    }

    /// <summary>
    /// interface to store information for each trend curve defined in the instrument
    /// </summary>
    public interface ITrendCurveDefinition
    {
        /// <summary>
        /// gets id of the curve definition
        /// </summary>
        int Id { get; }

        /// <summary>
        /// gets curve name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// gets the units for time (x-axis)
        /// </summary>
        string TimeUnit { get; }

        /// <summary>
        /// gets the units for volume or time (y-axis)
        /// </summary>
        string VolumeUnit { get; }

        /// <summary>
        /// gets the units for amplitude
        /// </summary>
        string AmplitudeUnit { get; }

        /// <summary>
        /// gets the decimal precision for amplitude values
        /// </summary>
        int AmplitudePrecision { get; }

        /// <summary>
        /// gets the decimal precision for volume
        /// </summary>
        int VolumePrecision { get; }

        /// <summary>
        /// gets the decimal precision for time
        /// </summary>
        int TimePrecision { get; }

        /// <summary>
        /// gets whether curve is enabled or not
        /// </summary>
        bool Enabled { get; }

        /// <summary>
        /// gets the curve data type
        /// </summary>
        CurveDataTypeName CurveDataType { get; }

        /// <summary>
        /// gets the data acquisition speed for the curve in hz
        /// </summary>
        double DataFrequency { get; }

        /// <summary>
        /// gets the curve number (from UNICORN StartUp)
        /// </summary>
        int CurveNo { get; }
    }
}
