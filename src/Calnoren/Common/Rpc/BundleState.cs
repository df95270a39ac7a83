/*
 * Copies the service's state to the client as one data contract that can also round-trip through
 * text. ToString and the string constructor each create the same DataContractCodec for
 * BundleState, so text produced by one decodes with the other. The constructor decodes into a
 * temporary instance and copies its property values onto the new object, because a constructor
 * cannot replace the instance being built.
 */
using System.Runtime.Serialization;
using Foundation.Common.Data;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Vpn;
using Foundation.Vpn.Common;
using Calnoren.Common.Wcf;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// A snapshot of the service for the client. Its string form (ToString) is the serialized state, which the
    /// string constructor reads back. AppOptimizationMode is the user setting's value as
    /// the client wrote it.
    /// </summary>
    [DataContract]
    public class BundleState
    {
        public BundleState()
        {
        }

        public BundleState(string text)
        {
            // Null or empty text leaves every property at its default, just as the parameterless
            // constructor does.
            if (string.IsNullOrEmpty(text)) return;
            // If the codec throws, the exception leaves the constructor before any property has
            // been set.
            var stored = DataContractCodec.Create<BundleState>().Decode(text);
            // Walks every public instance property by reflection, so a property added to the class
            // is copied without changing this loop.
            foreach (var property in typeof(BundleState).GetProperties())
            {
                // Properties without a setter are skipped, because SetValue would throw on them.
                if (property.CanWrite) property.SetValue(this, property.GetValue(stored));
            }
        }

        [DataMember] public string ProtocolState { get; set; }
        [DataMember] public SignInState AccountState { get; set; }
        [DataMember] public SubscriptionStatus SubscriptionStatus { get; set; }
        [DataMember] public ConnectionState VpnState { get; set; }
        [DataMember] public string VpnError { get; set; }
        [DataMember] public string ServerInfo { get; set; }
        [DataMember] public string VirtualLocation { get; set; }
        [DataMember] public object AppOptimizationMode { get; set; }
        [DataMember] public string[] NetworkNames { get; set; }
        [DataMember] public bool UseDomainFronting { get; set; }
        [DataMember] public bool UseDns64Compensation { get; set; }
        [DataMember] public bool UseLocalServerSwitching { get; set; }
        [DataMember] public bool UseCaptcha { get; set; }
        [DataMember] public bool UseAutoConnect { get; set; }
        [DataMember] public bool UseStealthMode { get; set; }
        [DataMember] public bool UseTapDialer { get; set; }
        [DataMember] public bool UseUwpPackageFilter { get; set; }
        [DataMember] public bool UseKillSwitch { get; set; }
        [DataMember] public bool UseNetFilter { get; set; }
        [DataMember] public bool UseSmartBlocking { get; set; }
        [DataMember] public bool UseStartAtLogon { get; set; }
        [DataMember] public bool UseUdpAmplification { get; set; }
        [DataMember] public bool UseBwControl { get; set; }
        [DataMember] public bool IsMajorUpdateAvailable { get; set; }
        [DataMember] public string VpnLogPath { get; set; }
        [DataMember] public string OriginalExternalIp { get; set; }

        public override string ToString() => DataContractCodec.Create<BundleState>().Encode(this);
    }
}
