/*
 * The server's answer to a digest request, as JSON. A success carries the nonce and realm that the
 * client hashes into its authentication answer; a failure has status false, with both set to empty
 * strings.
 */
using Newtonsoft.Json;

namespace Mimera.UNICORN.Security.WebSocket
{
    public class DigestResponse
    {
        public DigestResponse()
        {
        }

        public DigestResponse(string nonce, string realm)
        {
            Status = true;
            Nonce = nonce;
            Realm = realm;
        }

        public DigestResponse(bool status)
        {
            Status = status;
            Nonce = "";
            Realm = "";
        }

        [JsonProperty(PropertyName = "status")]
        public bool Status { get; set; }

        [JsonProperty(PropertyName = "nonce")]
        public string Nonce { get; set; }

        [JsonProperty(PropertyName = "realm")]
        public string Realm { get; set; }
    }
}
