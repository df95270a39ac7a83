/*
 * Declares the calls the service makes on the callback object each management channel client
 * supplies. Every operation is one-way, so the service does not wait for the client to handle a
 * call, and an exception in a client handler does not travel back to the service. A client must
 * implement every method, even the ones it ignores.
 */
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.NotificationChannel;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Premium;
using Foundation.Vpn.BandwidthLimit;
using Foundation.Vpn.Common;
using Calnoren.Service.Application;
using Calnoren.Service.Common;
using Calnoren.Service.Configuration;
using Calnoren.Service.Management;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// Callback contract of the management channel: one one-way operation per event the service
    /// pushes to its UI clients.
    /// </summary>
    public interface IManagementEvents
    {
        [OperationContract(IsOneWay = true)]
        void OnBandwidthEvent(BandwidthEvent bandwidthEvent);

        [OperationContract(IsOneWay = true)]
        void OnBandwidthStatusChanged(BandwidthStatus status);

        [OperationContract(IsOneWay = true)]
        void OnTrafficStatisticsChanged(UserTrafficStatistics[] statistics);

        /// <summary>
        /// The speed arrives as a bare double; the contract states no unit.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnSpeedChanged(double speed);

        [OperationContract(IsOneWay = true)]
        void OnNotification(NotificationMetadata notification);

        [OperationContract(IsOneWay = true)]
        void OnMarketingMessage(MarketingMessage message);

        [OperationContract(IsOneWay = true)]
        void OnBandwidthDataChanged(BandwidthData data);

        /// <summary>
        /// OnSubscriptionStatusChanged and OnSubscriptionChanged both deliver a SubscriptionStatus,
        /// so a client handling both may see the same status through either.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnSubscriptionStatusChanged(SubscriptionStatus status);

        [OperationContract(IsOneWay = true)]
        void OnSubscriptionChanged(SubscriptionStatus status);

        [OperationContract(IsOneWay = true)]
        void OnTrialwareStatusChanged(TrialwareStatus status);

        [OperationContract(IsOneWay = true)]
        void OnDeviceHashChanged(string deviceHash);

        [OperationContract(IsOneWay = true)]
        void OnUpsellRequested(UpsellRequest request);

        /// <summary>
        /// The flag's type is Bool, not the built-in bool.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnGdprPolicyAcceptedChanged(Bool accepted);

        [OperationContract(IsOneWay = true)]
        void OnVirtualLocationChanged(string location);

        [OperationContract(IsOneWay = true)]
        void OnConnectionStateChanged(ConnectionState state);

        /// <summary>
        /// OnNetworkChanged carries no data. OnNetworkEvent carries the kind of failure and, in
        /// FailedState, the adapter or driver cause, or None.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNetworkChanged();

        [OperationContract(IsOneWay = true)]
        void OnNetworkEvent(NetworkEventArgs args);

        /// <summary>
        /// MonitoredSettings has no members, so the updated and restored callbacks only tell the
        /// client that a change happened.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnConfigurationUpdated(MonitoredSettings settings);

        [OperationContract(IsOneWay = true)]
        void OnConfigurationRestored(MonitoredSettings settings);
    }
}
