using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.NotificationChannel;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Premium;
using Foundation.Vpn.BandwidthLimit;
using Foundation.Vpn.Common;
using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using Calnoren.Service.Application;
using Calnoren.Service.Common;
using Calnoren.Service.Configuration;

namespace Calnoren.Service.Management
{
    /// <summary>
    /// Sends management events to every subscribed client. Events are queued and sent in order on
    /// the thread pool, so the caller never waits on a client; a failed send is reported through
    /// <see cref="DispatchException"/> with the client it was meant for.
    /// </summary>
    public sealed class ManagementEventAsyncBroadcaster : IManagementEventDispatcher, IDisposable
    {
        private readonly List<IManagementEvents> _targets = new List<IManagementEvents>();
        private readonly object _sync = new object();
        private Task _tail = Task.CompletedTask;
        private bool _disposed;

        public event EventHandler<DispatchExceptionEventArgs> DispatchException;

        public event EventHandler<ValueEventArgs<NetworkEventArgs>> NetworkEvent;

        /// <summary>Adds the client; true when the collection was empty before (and the client was added).</summary>
        public bool AddTarget(IManagementEvents target)
        {
            lock (_sync)
            {
                if (_disposed || target == null || IndexOf(target) >= 0)
                {
                    return false;
                }
                _targets.Add(target);
                return _targets.Count == 1;
            }
        }

        /// <summary>Removes the client; true when this removal left the collection empty.</summary>
        public bool RemoveTarget(IManagementEvents target)
        {
            lock (_sync)
            {
                var index = IndexOf(target);
                if (index < 0)
                {
                    return false;
                }
                _targets.RemoveAt(index);
                return _targets.Count == 0;
            }
        }

        /// <summary>Mono hands out a new callback proxy on every call, so a client is also known by its session.</summary>
        private int IndexOf(IManagementEvents target)
        {
            var session = (target as IContextChannel)?.SessionId;
            return _targets.FindIndex(t => Equals(t, target) || (session != null && (t as IContextChannel)?.SessionId == session));
        }

        public bool IsTargetCollectionEmpty()
        {
            lock (_sync)
            {
                return _targets.Count == 0;
            }
        }

        /// <summary>Answers once the events queued so far have been sent.</summary>
        public async Task<bool> IsTargetCollectionEmptyAsync()
        {
            Task tail;
            lock (_sync)
            {
                tail = _tail;
            }
            await tail.ConfigureAwait(false);
            return IsTargetCollectionEmpty();
        }

        public void OnBandwidthEvent(BandwidthEvent value) => Broadcast(t => t.OnBandwidthEvent(value));

        public void OnBandwidthStatusChanged(BandwidthStatus value) => Broadcast(t => t.OnBandwidthStatusChanged(value));

        public void OnTrafficStatisticsChanged(UserTrafficStatistics[] value) => Broadcast(t => t.OnTrafficStatisticsChanged(value));

        public void OnSpeedChanged(double value) => Broadcast(t => t.OnSpeedChanged(value));

        public void OnNotification(NotificationMetadata value) => Broadcast(t => t.OnNotification(value));

        public void OnMarketingMessage(MarketingMessage value) => Broadcast(t => t.OnMarketingMessage(value));

        public void OnBandwidthDataChanged(BandwidthData value) => Broadcast(t => t.OnBandwidthDataChanged(value));

        public void OnSubscriptionStatusChanged(SubscriptionStatus value) => Broadcast(t => t.OnSubscriptionStatusChanged(value));

        public void OnSubscriptionChanged(SubscriptionStatus value) => Broadcast(t => t.OnSubscriptionChanged(value));

        public void OnTrialwareStatusChanged(TrialwareStatus value) => Broadcast(t => t.OnTrialwareStatusChanged(value));

        public void OnDeviceHashChanged(string value) => Broadcast(t => t.OnDeviceHashChanged(value));

        public void OnUpsellRequested(UpsellRequest value) => Broadcast(t => t.OnUpsellRequested(value));

        public void OnGdprPolicyAcceptedChanged(Bool value) => Broadcast(t => t.OnGdprPolicyAcceptedChanged(value));

        public void OnVirtualLocationChanged(string value) => Broadcast(t => t.OnVirtualLocationChanged(value));

        public void OnConnectionStateChanged(ConnectionState value) => Broadcast(t => t.OnConnectionStateChanged(value));

        public void OnNetworkChanged() => Broadcast(t => t.OnNetworkChanged());

        /// <summary>Raises <see cref="NetworkEvent"/> inside the service, then sends the event to the clients.</summary>
        public void OnNetworkEvent(NetworkEventArgs value)
        {
            NetworkEvent?.Invoke(this, new ValueEventArgs<NetworkEventArgs>(value));
            Broadcast(t => t.OnNetworkEvent(value));
        }

        public Task OnConfigurationUpdated(MonitoredSettings value) => Broadcast(t => t.OnConfigurationUpdated(value));

        public Task OnConfigurationRestored(MonitoredSettings value) => Broadcast(t => t.OnConfigurationRestored(value));

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                _targets.Clear();
            }
        }

        private Task Broadcast(Action<IManagementEvents> send)
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return Task.CompletedTask;
                }
                _tail = _tail.ContinueWith(_ => Send(send), TaskScheduler.Default);
                return _tail;
            }
        }

        private void Send(Action<IManagementEvents> send)
        {
            IManagementEvents[] targets;
            lock (_sync)
            {
                targets = _targets.ToArray();
            }

            foreach (var target in targets)
            {
                try
                {
                    send(target);
                }
                catch (Exception ex)
                {
                    // Mono throws ObjectDisposedException for a client whose channel is gone: reported as an aborted one.
                    var reported = ex is ObjectDisposedException ? new CommunicationObjectAbortedException(ex.Message, ex) : ex;
                    DispatchException?.Invoke(this, new DispatchExceptionEventArgs(reported, target));
                }
            }
        }
    }
}
