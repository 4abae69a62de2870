/*
 * Holds the fields common to CAW server replies, bound by Newtonsoft from the JSON names given;
 * IsSuccessful starts true and, like Error, has no JsonProperty name, so it changes only when code
 * or a key of the same name sets it.
 */
using QuadeVan.Common;

namespace QuadeVan
{
    public class ServerResponse
    {
        public bool IsSuccessful { get; set; } = true;

        [Newtonsoft.Json.JsonProperty("action")]
        public string Action { get; set; }

        [Newtonsoft.Json.JsonProperty("token")]
        public string Token { get; set; }

        [Newtonsoft.Json.JsonProperty("server_unix_time")]
        public string ServerUnixTime { get; set; }

        [Newtonsoft.Json.JsonProperty("nonce")]
        public string Nonce { get; set; }

        [Newtonsoft.Json.JsonProperty("account_name")]
        public string AccountName { get; set; }

        [Newtonsoft.Json.JsonProperty("account_guid")]
        public string AccountGuid { get; set; }

        [Newtonsoft.Json.JsonProperty("is_default")]
        public bool IsDefault { get; set; }

        public DalvoTorError Error { get; set; }
    }
}
