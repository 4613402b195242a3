using System;

namespace UNICORNExtendedAPI
{
    /// <summary>
    /// Enum for types of alerts
    /// </summary>
    public enum TypeOfAlert
    {
        /// <summary>
        /// Warning alert
        /// </summary>
        Warning = 0,
        /// <summary>
        /// Alarm alert
        /// </summary>
        Alarm = 1,
        /// <summary>
        /// Error alert
        /// </summary>
        Error = 2,
        /// <summary>
        /// Message alert
        /// </summary>
        Message = 3
    }

    /// <summary>
    /// Interface for storing warning/alarm information
    /// </summary>
    public interface IAlert
    {
        /// <summary>
        /// gets or sets alert ID
        /// </summary>
        int Id { get; set; }
        /// <summary>
        /// gets or sets alert description
        /// </summary>
        string Info { get; set; }
        /// <summary>
        /// gets or sets alert status
        /// </summary>
        bool IsAcked { get; set; }
        /// <summary>
        /// gets or sets alert type
        /// </summary>
        TypeOfAlert Type { get; set; }
        /// <summary>
        /// gets or sets instrument time at which alert was generated
        /// </summary>
        DateTimeOffset TimeStamp { get; set; }
    }
}
