/*
 * Per-instrument settings from the dashboard configuration JSON, selecting which entry applies to
 * this instrument, what it publishes and how often.
 */
using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    public class InstrumentConfiguration
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Compared exactly with the system name at startup, and the first equal entry is used.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "group")]
        public string Group { get; set; }

        [JsonProperty(PropertyName = "location")]
        public string Location { get; set; }

        /// <summary>
        /// Comma-separated curve IDs; entries that are not integers are skipped when parsed.
        /// </summary>
        [JsonProperty(PropertyName = "curves")]
        public string Curves { get; set; }

        /// <summary>
        /// Null is replaced with an empty string at startup and reported as a warning.
        /// </summary>
        [JsonProperty(PropertyName = "rundata")]
        public string Rundata { get; set; }

        [JsonProperty(PropertyName = "heartbeatInterval")]
        public int HeartbeatInterval { get; set; }

        [JsonProperty(PropertyName = "curveDataInterval")]
        public int CurveDataInterval { get; set; }

        [JsonProperty(PropertyName = "usageDataInterval")]
        public int UsageDataInterval { get; set; }

        [JsonProperty(PropertyName = "maxCurveCoordinates")]
        public int MaxCurveCoordinates { get; set; }

        [JsonProperty(PropertyName = "isCurveTimeUnit")]
        public bool IsCurveTimeUnit { get; set; }

        /// <summary>
        /// False makes startup stop for this instrument.
        /// </summary>
        [JsonProperty(PropertyName = "isEnabled")]
        public bool IsEnabled { get; set; }

        [JsonProperty(PropertyName = "remoteControl")]
        public string RemoteControl { get; set; }
    }
}
