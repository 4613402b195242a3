/*
 * Usage totals split into run, idle and offline time, written by Json.NET under lower camel-case
 * names.
 */
using Newtonsoft.Json;

namespace CADashboard.Models
{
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
