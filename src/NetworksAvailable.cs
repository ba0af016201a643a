/*
 * Holds the service's list of network profiles, read from its "data" array. UpdateNetworkList keys
 * them by Id, and profile switching passes each entry's UserId and Id to the service.
 */
using Newtonsoft.Json;

namespace IxveVo.Shared
{
    public class NetworksAvailable
    {
        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("data")]
        public NetworkData[] Networks { get; set; }

        public class NetworkData
        {
            [JsonProperty("id")]
            public int Id { get; set; }

            [JsonProperty("userid")]
            public int UserId { get; set; }

            [JsonProperty("network_name")]
            public string NetworkName { get; set; }

            [JsonProperty("ip")]
            public string IP { get; set; }
        }
    }
}
