/*
 * JSON shape for totals of run, idle and offline time, written under the lower-case keys shown in
 * the example, each held as a double.
 */
using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    /* Example format
    "accumulatedUsageData": {
          "runTime": 1,
          "idleTime": 1,
          "offlineTime": 1
    }
    */

    public class AccumulatedUsageData
    {
        [JsonProperty(PropertyName = "runTime")]
        public double RunTime { get; set; }

        [JsonProperty(PropertyName = "idleTime")]
        public double IdleTime { get; set; }

        [JsonProperty(PropertyName = "offlineTime")]
        public double OfflineTime { get; set; }
    }
}
