/*
 * A key and active flag pair serialized as JSON, with both values set together through the only
 * constructor.
 */
using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    public class Extension
    {
        [JsonProperty(PropertyName = "key")]
        public string Key { get; set; }

        [JsonProperty(PropertyName = "active")]
        public bool Active { get; set; }

        public Extension(string key, bool active)
        {
            Key = key;
            Active = active;
        }

    }
}
