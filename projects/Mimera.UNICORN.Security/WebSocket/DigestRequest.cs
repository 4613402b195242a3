/*
 * The first handshake message: JSON with only the user name, answered by a DigestResponse.
 */
using Newtonsoft.Json;

namespace Mimera.UNICORN.Security.WebSocket
{
    public class DigestRequest
    {
        public DigestRequest(string username)
        {
            Username = username;
        }

        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }
    }
}
