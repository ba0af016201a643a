/*
 * Holds the service's reply about the user's current network profile. RefreshAddress parses
 * Data.IP with IPAddress.Parse and compares it with the external address.
 */
using Newtonsoft.Json;

namespace IxveVo.Shared
{
    public class NetworkInfo
    {
        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("data")]
        public NetworkData Data { get; set; }

        public class NetworkData
        {
            [JsonProperty("id")]
            public int Id { get; set; }

            [JsonProperty("network_name")]
            public string NetworkName { get; set; }

            [JsonProperty("ip")]
            public string IP { get; set; }
        }
    }
}
