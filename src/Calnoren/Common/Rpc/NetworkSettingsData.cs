/*
 * The AutoOn getter creates an all-false AutoOnSettings the first time it is read while unset, so
 * callers never see null. Setting AutoOn to null makes the next read create a fresh one.
 */
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>Network settings: when the VPN turns on by itself.</summary>
    [DataContract]
    public class NetworkSettingsData
    {
        private AutoOnSettings _autoOn;

        [DataMember]
        public AutoOnSettings AutoOn
        {
            get => _autoOn ?? (_autoOn = new AutoOnSettings());
            set => _autoOn = value;
        }
    }

    [DataContract]
    public class AutoOnSettings
    {
        [DataMember]
        public bool SafeWifiHotspots { get; set; }

        [DataMember]
        public bool UnsafeWifiHotspots { get; set; }

        [DataMember]
        public bool Other { get; set; }
    }
}
