/*
 * Granted session id: JSON body after authentication, request header on later calls.
 */
using Newtonsoft.Json;

namespace Mimera.UNICORN.Security.Http
{
    public class Session
    {
        public static readonly string SESSION_ID_HEADER = "LSSessionId";

        [JsonProperty(PropertyName = "sessionId")]
        public string SessionId { get; set; }
    }
}
