using System.Net;

namespace IxveVo.Shared
{
    /// <summary>
    /// The machine's local addresses and its public address, as found by RefreshAddress.
    /// </summary>
    public class AddressInfo
    {
        public IPAddress[] Local { get; set; }

        public IPAddress Remote { get; set; }

        /// <summary>
        /// True only when the public address differs from one already known.
        /// </summary>
        public bool RemoteChanged { get; set; }
    }
}
