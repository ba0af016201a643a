/*
 * Maps the JSON fields of an IP lookup response onto string properties; every address stays raw
 * text and has to be parsed, for example with IPAddress.Parse, before use.
 */
using Newtonsoft.Json;

namespace IxveVo.Shared
{
    public class JsonIPInfo
    {
        [JsonProperty("ip")]
        public string IP { get; set; }

        [JsonProperty("ipv4")]
        public string IPv4 { get; set; }

        [JsonProperty("ipv6")]
        public string IPv6 { get; set; }

        [JsonProperty("clientip")]
        public string ClientIp { get; set; }

        [JsonProperty("cfconnectingip")]
        public string CFConnectingIP { get; set; }
    }
}
