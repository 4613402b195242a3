#pragma warning disable

using System;

namespace UNICORNExtendedAPI
{
    /// <summary>
    /// Interface for storing system status info
    /// </summary>
    public interface IInstrumentStatus
    {
        /// <summary>
        /// gets or sets the start time of the system run
        /// </summary>
        DateTimeOffset RunStartTime { get; set; }

        /// <summary>
        /// gets or sets the run state of the system
        /// </summary>
        SystemRunState SystemState { get; set; }

        /// <summary>
        /// gets or sets the current method name
        /// </summary>
        string MethodName { get; set; }

        /// <summary>
        /// gets or sets the index of scout that is being currently used
        /// </summary>
        int ScoutIndex { get; set; }

        /// <summary>
        /// gets or sets the current block name within the method
        /// </summary>
        string BlockName { get; set; }

        /// <summary>
        /// gets or sets the system availability
        /// </summary>
        bool InstrumentAvailable { get; set; }

        /// <summary>
        /// gets or sets the connection to database
        /// </summary>
        bool DatabaseAvailable { get; set; }
    }
}
