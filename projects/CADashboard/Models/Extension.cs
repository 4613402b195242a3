/*
 * A keyed on/off flag; the constructor sets both values, and the properties stay writable
 * afterwards.
 */
using Newtonsoft.Json;

namespace CADashboard.Models
{
  public class Extension
  {
    public Extension(string key, bool active)
    {
      Key = key;
      Active = active;
    }

    [JsonProperty(PropertyName = "key")]
    public string Key { get; set; }

    [JsonProperty(PropertyName = "active")]
    public bool Active { get; set; }
  }
}
