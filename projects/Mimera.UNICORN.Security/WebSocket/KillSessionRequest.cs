/*
 * Ends a session: JSON carrying the session id that the client received from the authentication
 * response.
 */
using Newtonsoft.Json;

namespace Mimera.UNICORN.Security.WebSocket
{
    public class KillSessionRequest
    {
        public KillSessionRequest(string sessionId)
        {
            SessionId = sessionId;
        }

        [JsonProperty(PropertyName = "sessionId")]
        public string SessionId { get; set; }
    }
}
