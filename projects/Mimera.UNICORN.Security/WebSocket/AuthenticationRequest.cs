/*
 * Carries the client's second handshake message: the user name and the computed digest answer,
 * serialised as JSON under camelCase names that the server reads.
 */
using Newtonsoft.Json;

namespace Mimera.UNICORN.Security.WebSocket
{
    public class AuthenticationRequest
    {
        public AuthenticationRequest(string username, string authenticationResponse)
        {
            Username = username;
            AuthenticationResponse = authenticationResponse;
        }

        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

        [JsonProperty(PropertyName = "authenticationResponse")]
        public string AuthenticationResponse { get; set; }
    }
}
