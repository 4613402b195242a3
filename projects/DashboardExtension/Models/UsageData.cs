/*
 * JSON model of usage data sent to the dashboard, serialized under the lower camel case names
 * given in the JsonProperty attributes.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DashboardExtension.Models
{
    public class UsageData
    {
        /// <summary>
        /// Creates all three collections up front, so UsageDataManager can clear and fill them
        /// without null checks.
        /// </summary>
        public UsageData(string instrumentId)
        {
            InstrumentId = instrumentId;
            ShortTermUsage = new List<ShortTermUsageData>();
            LongTermUsage = new List<LongTermUsageData>();
            AccumulatedUsage = new AccumulatedUsageData();
        }


        [JsonProperty(PropertyName = "instrumentId")]
        public string InstrumentId { get; private set; }

        [JsonProperty(PropertyName = "accumulated")]
        public AccumulatedUsageData AccumulatedUsage { get; set; }

        [JsonProperty(PropertyName = "shortTerm")]
        public List<ShortTermUsageData> ShortTermUsage { get; set; }

        [JsonProperty(PropertyName = "longTerm")]
        public List<LongTermUsageData> LongTermUsage { get; set; }
    }
}
