/*
 * Serializable alert entry holding timestamp, type and message as plain strings. The only
 * constructor takes all three, so the timestamp format is whatever the caller passes.
 */
using System;
using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    public class Alert
    {
        [JsonProperty(PropertyName = "timeStamp")]
        public string TimeStamp { get; set; }

        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        public Alert(string timeStamp, string type, string message)
        {
            TimeStamp = timeStamp;
            Type = type;
            Message = message;
        }
    }
}
