/*
 * Login state saved as JSON in protected storage, including the credentials when the login is
 * remembered. A positive UserId means logged in, and RefreshAddress appends to IPHistory and uses
 * its last entry as the baseline after a restart.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IxveVo.Shared
{
    public class UserInfo
    {
        [JsonProperty("userId")]
        public int UserId { get; set; }

        [JsonProperty("rememberlogin")]
        public bool RememberLogin { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }



        public enum LoginTypes
        {
            /// <summary>
            /// Numbering starts at 1, so a default value of 0 matches no named login type.
            /// </summary>
            Username = 1,
            Facebook,
            Google
        }

        [JsonProperty("logintype")]
        public LoginTypes LoginType { get; set; }

        // Address Hostory
        [JsonProperty("iphistory")]
        public List<IPHistoryEntry> IPHistory { get; set; }


        // Classes
        public class IPHistoryEntry
        {
            public string IP { get; set; }

            public DateTime Timestamp { get; set; }
        }
    }
}
