using System.Collections.Generic;
using Newtonsoft.Json;

namespace CADashboard.Models
{
  /// <summary>
  /// An instrument's usage as the UNICORN dashboard extension posts it (same wire names as DashboardExtension.Models.UsageData).
  /// </summary>
  public class UsageData
  {
    [JsonProperty(PropertyName = "instrumentId")]
    public string InstrumentId { get; set; }

    /// <summary>
    /// Defaults to an empty object and empty lists, so a post that omits them leaves them non-null;
    /// a JSON null still replaces them.
    /// </summary>
    [JsonProperty(PropertyName = "accumulated")]
    public AccumulatedUsageData AccumulatedUsage { get; set; } = new AccumulatedUsageData();

    [JsonProperty(PropertyName = "shortTerm")]
    public List<ShortTermUsageData> ShortTermUsage { get; set; } = new List<ShortTermUsageData>();

    [JsonProperty(PropertyName = "longTerm")]
    public List<LongTermUsageData> LongTermUsage { get; set; } = new List<LongTermUsageData>();
  }

  /// <summary>
  /// Each short-term entry is keyed by a numeric time, and each long-term entry by a month string.
  /// </summary>
  public class ShortTermUsageData
  {
    [JsonProperty(PropertyName = "time")]
    public long Time { get; set; }

    [JsonProperty(PropertyName = "runTime")]
    public double RunTime { get; set; }

    [JsonProperty(PropertyName = "idleTime")]
    public double IdleTime { get; set; }

    [JsonProperty(PropertyName = "offlineTime")]
    public double OfflineTime { get; set; }
  }

  public class LongTermUsageData
  {
    /// <summary>
    /// The month is kept as the posted string, not parsed into a date here.
    /// </summary>
    [JsonProperty(PropertyName = "month")]
    public string Month { get; set; }

    [JsonProperty(PropertyName = "runTime")]
    public double RunTime { get; set; }

    [JsonProperty(PropertyName = "idleTime")]
    public double IdleTime { get; set; }

    [JsonProperty(PropertyName = "offlineTime")]
    public double OfflineTime { get; set; }
  }

  /// <summary>
  /// An instrument's accumulated run, idle and offline time, as the dashboard shows it.
  /// </summary>
  public class Usage : AccumulatedUsageData
  {
  }
}
