// Stand-in for the maker's RPC data contract of one device's traffic (Foundation.Common.Rpc).
using System;
using System.Runtime.Serialization;

namespace Foundation.Common.Rpc
{
    [DataContract]
    public class UserTrafficStatistics
    {
        [DataMember]
        public string DeviceKey { get; set; }

        /// <summary>Bytes counted for the device.</summary>
        [DataMember]
        public long Traffic { get; set; }

        [DataMember]
        public TimeSpan TimeConsumed { get; set; }
    }
}
