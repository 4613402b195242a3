/*
 * One status value held in an int, float or string field; TimeStamp defaults to the local creation
 * time.
 */
using System;
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    class StatusData : IStatusData
    {
        public int Id { get; set; }
        public int? ValueInt { get; set; }
        public float? ValueFloat { get; set; }
        public string ValueString { get; set; }
        public DateTimeOffset TimeStamp { get; set; } = DateTime.Now;
    }
}
