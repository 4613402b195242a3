#pragma warning disable

using System;

namespace UNICORNExtendedAPI
{
    /// <summary>
    /// Interface for storing instrument data or service data
    /// </summary>
    public interface IStatusData
    {
        int Id { get; set; }
        /// <summary>
        /// The value is split across nullable int, float and string slots, so a reader must check
        /// which is non-null.
        /// </summary>
        int? ValueInt { get; set; }
        float? ValueFloat { get; set; }
        string ValueString { get; set; }
        DateTimeOffset TimeStamp { get; set; }
    }

    /// <summary>
    /// Interface for storing instrument data definitions
    /// </summary>
    public interface IStatusDataDefinition
    {
        int Id { get; }
        string Name { get; }
        string Unit { get; }
        int Precision { get; }
        bool IsDigital { get; }
    }
}
