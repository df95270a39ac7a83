using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>Bytes received (RX) and transmitted (TX) in the current VPN session.</summary>
    [DataContract]
    public class BandwidthData
    {
        [DataMember]
        public long RX { get; set; }

        [DataMember]
        public long TX { get; set; }
    }
}
