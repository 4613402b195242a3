/*
 * JSON model of a connected user, serialized with name, role and client fields.
 */
using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    public class User
    {
        /// <summary>
        /// HeartbeatManager passes the API user status as the role.
        /// </summary>
        public User(string name, string role, string client)
        {
            Name = name;
            Role = role;
            Client = client;
        }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "role")]
        public string Role { get; set; }

        [JsonProperty(PropertyName = "client")]
        public string Client { get; set; }
    }
}
