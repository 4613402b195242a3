/*
 * A key and value pair of strings for the instrument's systemStates list, set together through the
 * only constructor.
 */
using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    public class SystemState
    {
        [JsonProperty(PropertyName = "key")]
        public string Key { get; set; }

        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }

        public SystemState(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }
}
