/*
 * One short-term usage sample: a time value plus run, idle and offline durations held as doubles,
 * serialized under the lower-case keys shown in the example.
 */
using Newtonsoft.Json;

namespace DashboardExtension.Models
{

    /*  Short term usage example format
    "shortTermUsageData":  [
        {
          "time": 1586169001,
          "runTime": 30,
          "idleTime": 30,
          "offlineTime": 30
        },
        {
          "time": 1586169002,
          "runTime": 30,
          "idleTime": 30,
          "offlineTime": 30
        }
      ]
    */

    public class ShortTermUsageData
    {
        /// <summary>
        /// Held as a long rather than a string, so it is written as a bare JSON number.
        /// </summary>
        [JsonProperty(PropertyName = "time")]
        public long Time { get; set; }

        [JsonProperty(PropertyName = "runTime")]
        public double RunTime { get; set; }

        [JsonProperty(PropertyName = "idleTime")]
        public double IdleTime { get; set; }

        [JsonProperty(PropertyName = "offlineTime")]
        public double OfflineTime { get; set; }
    }
}
