/*
 * One status value whose type is shown by which nullable field, or the string, is set.
 */
using System;
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    internal class StatusData : IStatusData
    {
        public int Id { get; set; }
        public int? ValueInt { get; set; }
        public float? ValueFloat { get; set; }
        /// <summary>
        /// The timestamp is taken from local time when the object is created, not when the value
        /// was measured.
        /// </summary>
        public DateTimeOffset TimeStamp { get; set; } = DateTime.Now;
        public string ValueString { get; set; }
    }
}
