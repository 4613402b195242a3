/*
 * A key, value and unit triple serialized as one run data entry of the instrument JSON. All three
 * are strings, so numbers arrive as text.
 */
using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    public class RunData
    {
        [JsonProperty(PropertyName = "key")]
        public string Key { get; set; }

        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }

        [JsonProperty(PropertyName = "unit")]
        public string Unit { get; set; }

        public RunData(string key, string value, string unit)
        {
            Key = key;
            Value = value;
            Unit = unit;
        }
    }
}
