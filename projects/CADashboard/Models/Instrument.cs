using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CADashboard.Models
{
  /// <summary>
  /// An instrument as the dashboard holds it: what the UNICORN dashboard extension posts (same wire names as
  /// DashboardExtension.Models.Instrument), its run curve and usage as posted later, and the time of its last update.
  /// </summary>
  public class Instrument
  {
    [JsonProperty(PropertyName = "id")]
    public string Id { get; set; }

    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    [JsonProperty(PropertyName = "type")]
    public string Type { get; set; }

    [JsonProperty(PropertyName = "image")]
    public string Image { get; set; }

    [JsonProperty(PropertyName = "location")]
    public string Location { get; set; }

    [JsonProperty(PropertyName = "url")]
    public string Url { get; set; }

    [JsonProperty(PropertyName = "heartbeat")]
    public string Heartbeat { get; set; }

    [JsonProperty(PropertyName = "group")]
    public string Group { get; set; }

    /// <summary>
    /// A post that omits one of these lists keeps the empty list set here, but an explicit JSON
    /// null still replaces it with null.
    /// </summary>
    [JsonProperty(PropertyName = "alerts")]
    public List<Alert> Alerts { get; set; } = new List<Alert>();

    [JsonProperty(PropertyName = "systemStates")]
    public List<SystemState> SystemStates { get; set; } = new List<SystemState>();

    [JsonProperty(PropertyName = "users")]
    public List<User> Users { get; set; } = new List<User>();

    [JsonProperty(PropertyName = "systemMethodInfo")]
    public List<SystemMethodInfo> SystemMethodInfo { get; set; } = new List<SystemMethodInfo>();

    [JsonProperty(PropertyName = "extensions")]
    public List<Extension> Extensions { get; set; } = new List<Extension>();

    [JsonProperty(PropertyName = "runData")]
    public List<RunData> RunData { get; set; } = new List<RunData>();

    [JsonProperty(PropertyName = "remoteControl")]
    public string RemoteControl { get; set; }

    /// <summary>
    /// Unlike the lists above, this has no default, so it stays null until a curve is posted or
    /// assigned.
    /// </summary>
    [JsonProperty(PropertyName = "runCurve")]
    public List<CurveDataItem> RunCurve { get; set; }

    /// <summary>
    /// Both stay null until set: UsageData is the usage as posted, and Usage is the accumulated
    /// totals the dashboard shows.
    /// </summary>
    [JsonProperty(PropertyName = "usageData")]
    public UsageData UsageData { get; set; }

    [JsonProperty(PropertyName = "usage")]
    public Usage Usage { get; set; }

    /// <summary>
    /// When the dashboard last received the instrument (the daily cleanup removes instruments not updated for CleanupDelay days).
    /// </summary>
    [JsonIgnore]
    public DateTime LastUpdateTime { get; set; }
  }

  /// <summary>
  /// This is kept as a list of key/value pairs rather than a dictionary, so duplicate keys survive
  /// deserialization in posted order.
  /// </summary>
  public class SystemState
  {
    [JsonProperty(PropertyName = "key")]
    public string Key { get; set; }

    [JsonProperty(PropertyName = "value")]
    public string Value { get; set; }
  }

  public class SystemMethodInfo
  {
    [JsonProperty(PropertyName = "key")]
    public string Key { get; set; }

    [JsonProperty(PropertyName = "value")]
    public string Value { get; set; }
  }

  public class RunData
  {
    [JsonProperty(PropertyName = "key")]
    public string Key { get; set; }

    [JsonProperty(PropertyName = "value")]
    public string Value { get; set; }

    /// <summary>
    /// Value and unit stay strings as posted; nothing here parses them into numbers.
    /// </summary>
    [JsonProperty(PropertyName = "unit")]
    public string Unit { get; set; }
  }

  public class User
  {
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    [JsonProperty(PropertyName = "role")]
    public string Role { get; set; }

    [JsonProperty(PropertyName = "client")]
    public string Client { get; set; }
  }
}
