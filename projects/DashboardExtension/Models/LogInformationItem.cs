/*
 * A timestamped log message serialized under the keys datetime and message. Json.NET writes the
 * DateTime in ISO 8601 form by default.
 */
using System;
using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    public class LogInformationItem
    {

        [JsonProperty(PropertyName = "datetime")]
        public DateTime DateTime { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        public LogInformationItem(DateTime dateTime, string message)
        {
            DateTime = dateTime;
            Message = message;
        }
    }
}
