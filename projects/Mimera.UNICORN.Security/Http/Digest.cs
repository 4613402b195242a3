using Newtonsoft.Json;

namespace Mimera.UNICORN.Security.Http
{
    /// <summary>
    /// Challenge that the server sends to the client as JSON. Both sides also share its header
    /// keys.
    /// </summary>
    public class Digest
    {
        // keys used for HTTP header field
        public static readonly string DIGEST_KEY = "Digest";
        public static readonly string USERNAME_KEY = "username";

        // attributes used in JSON
        [JsonProperty(PropertyName = "nonce")]
        public string Nonce { get; set; }

        [JsonProperty(PropertyName = "realm")]
        public string Realm { get; set; }
    }
}
