/*
 * The reply to a kill-session request: status is true when the server ended the session and false
 * on any failure.
 */
using Newtonsoft.Json;

namespace Mimera.UNICORN.Security.WebSocket
{
    public class KillSessionResponse
    {
        public KillSessionResponse()
        {
        }

        public KillSessionResponse(bool status)
        {
            Status = status;
        }

        [JsonProperty(PropertyName = "status")]
        public bool Status { get; set; }
    }
}
