using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    /*  Long term usage example format   Timestamps are stored with an accuracy of one day - so that 2020-03-01T00:00:00Z is March 2020
    "longTermUsageData": [
        {
          "month": 2020-03-01T00:00:00Z,
          "runTime": 1,
          "idleTime": 1,
          "offlineTime": 1
        },
        {
          "month": 2020-04-01T00:00:00Z,
          "runTime": 1,
          "idleTime": 1,
          "offlineTime": 1
        }
      ]
    */

    public class LongTermUsageData
    {
        /// <summary>
        /// Kept as a string, so the value is written back exactly as given. Nothing checks that it
        /// falls on the first day of a month.
        /// </summary>
        [JsonProperty(PropertyName = "month")]
        public string Month { get; set; }

        /// <summary>
        /// One record per month, holding three double totals.
        /// </summary>
        [JsonProperty(PropertyName = "runTime")]
        public double RunTime { get; set; }


        [JsonProperty(PropertyName = "idleTime")]
        public double IdleTime { get; set; }

        [JsonProperty(PropertyName = "offlineTime")]
        public double OfflineTime { get; set; }
    }
}
