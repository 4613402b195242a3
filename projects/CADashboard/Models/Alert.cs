/*
 * One alert entry, with timestamp, type and message all kept as strings for JSON.
 */
using Newtonsoft.Json;

namespace CADashboard.Models
{
  public class Alert
  {
    [JsonProperty(PropertyName = "timeStamp")]
    public string TimeStamp { get; set; }

    [JsonProperty(PropertyName = "type")]
    public string Type { get; set; }

    [JsonProperty(PropertyName = "message")]
    public string Message { get; set; }
  }
}
