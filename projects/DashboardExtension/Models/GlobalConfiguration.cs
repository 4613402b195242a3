/*
 * Server connection settings from the dashboard configuration JSON: address and port form every
 * REST URL, and uid and pwd are the session credentials. With no parameterless constructor,
 * Json.NET builds this object through the constructor shown, matching parameter names to JSON
 * keys. It then sets uid and pwd through their setters.
 */
using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    public class GlobalConfiguration
    {
        [JsonProperty(PropertyName = "address")]
        public string Address { get; set; }

        [JsonProperty(PropertyName = "port")]
        public int Port { get; set; }

        [JsonProperty(PropertyName = "useSSL")]
        public bool UseSSL { get; set; }

        [JsonProperty(PropertyName = "uid")]
        public string Uid { get; set; }

        [JsonProperty(PropertyName = "pwd")]
        public string Pwd { get; set; }
        public GlobalConfiguration(string address, int port, bool useSSL)
        {
            Address = address;
            Port = port;
            UseSSL = useSSL;
        }


    }
}
