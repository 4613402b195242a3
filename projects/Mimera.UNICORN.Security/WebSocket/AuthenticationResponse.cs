/*
 * The server's reply to an authentication request, as JSON. The session-id constructor marks
 * success. The bool constructor, used with false, leaves an empty session id, and the
 * parameterless one serves deserialisation.
 */
using Newtonsoft.Json;

namespace Mimera.UNICORN.Security.WebSocket
{
    public class AuthenticationResponse
    {
        public AuthenticationResponse()
        {
        }

        public AuthenticationResponse(string sessionId)
        {
            Status = true;
            SessionId = sessionId;
        }

        public AuthenticationResponse(bool status)
        {
            Status = status;
            SessionId = "";
        }

        [JsonProperty(PropertyName = "status")]
        public bool Status { get; set; }

        [JsonProperty(PropertyName = "sessionId")]
        public string SessionId { get; set; }
    }
}
