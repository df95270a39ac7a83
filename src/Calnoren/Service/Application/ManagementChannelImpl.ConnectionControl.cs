/*
 * Relays connection activity between the VPN connection service and the events broadcaster, and
 * drives upsell prompts and net-filter rollback around connects and failures. Connection state
 * changes, broken or failed connections and adapter errors all become broadcaster events. Network
 * failures also revert the net-filter configuration, but only for a paid subscription. Connects
 * and subscription status changes can raise upsell requests, and those prompts are limited by the
 * paid-only mode and by a stored timestamp. Smaller helpers map enum values to strings, build
 * property metadata and forward backend configuration notifications.
 */
using Foundation.Analytics;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Networking;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Text;
using Foundation.Common.Text.Json;
using Foundation.Common.Time;
using Foundation.Common.Tracking;
using Foundation.Extensions;
using Foundation.Vpn.Common;
using Foundation.Vpn.Sdk;
using Calnoren.Common;
using Calnoren.Common.Configuration;
using Calnoren.Common.Rpc;
using Calnoren.Service.Analytics;
using Calnoren.Service.Backend.Configuration;
using Calnoren.Service.Backend.Tracking;
using Calnoren.Service.Backend.VpnConnection;
using Calnoren.Service.Common;
using Calnoren.Service.Configuration;
using Calnoren.Service.Configuration.NetFilter;
using Calnoren.Service.Configuration.PropertyMonitors;
using Calnoren.Service.Management;
using Calnoren.Service.Update;
using Calnoren.Service.Vpn;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Foundation.Common.Diagnostics;
using Calnoren.Common.Support;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable, IDisposable
    {
        #region IManagementChannel Members

        /// <summary>
        /// Only an InvalidOperationException whose HResult equals the application-shutdown code is
        /// swallowed, so a disconnect during shutdown ends quietly. Any other exception still
        /// reaches the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task Disconnect(ConnectionReason reason)
        {
            try
            {
                await InternalDisconnect(reason);
            }
            catch (InvalidOperationException ex) when (ex.HResult == Constants.APPLICATION_SHUTDOWN_HR)
            {
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConnectionState GetConnectionState() => _vpnConnectionService.ConnectionState;

        #endregion

        #region Connection control

        /// <summary>
        /// The state handler is attached before the service is returned, so every state change the
        /// service raises from then on is passed to the broadcaster.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IVpnConnectionService InitializeConnectionService(IServiceRegistry serviceRegistry)
        {
            var vpnConnectionService = serviceRegistry.GetInstance<IVpnConnectionService>();

            vpnConnectionService.ConnectionStateChanged += HandleConnectionStateChanged;

            return vpnConnectionService;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleConnectionStateChanged(object sender, ValueEventArgs<ConnectionState> args)
        {
            _eventsBroadcaster.OnConnectionStateChanged(args.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleNetworkChanged(object sender, EventArgs args) => _eventsBroadcaster.OnNetworkChanged();

        /// <summary>
        /// Broadcasts Connecting, waits for the service to connect, then raises at most one kind of
        /// upsell: the connect prompt if it applies, otherwise the rate-limited disconnected
        /// prompt.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task InternalConnect(string protocol, string reason)
        {
            // This must be read before Connect runs, because Connect moves the service out of
            // Disconnected.
            var isDisconnected = _vpnConnectionService.ConnectionState == ConnectionState.Disconnected;

            // Clients see Connecting right away instead of waiting for the service's own state
            // event.
            _eventsBroadcaster.OnConnectionStateChanged(ConnectionState.Connecting);

            await _vpnConnectionService.Connect(protocol, reason);

            // Because of short-circuit evaluation, TryRequestUpsell is called only in paid-only
            // mode and only when the connect started from Disconnected. If it returns false, the
            // code falls through to the disconnected prompt.
            if (IsPaidOnly() && isDisconnected && _upsellRequestsManager.TryRequestUpsell(UpsellRequest.Connect))
            {
                return;
            }

            TryRequestDisconnectedUpsellNotification();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleConnectionBroken(object sender, ValueEventArgs<(VpnSession, VpnConnection)> args)
        {
            HandleNetworkEvent(NetworkEvent.Broken);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleFailedToConnect(object sender, ValueEventArgs<(VpnSession, VpnConnection)> args)
        {
            HandleNetworkEvent(NetworkEvent.FailedToConnect);
        }

        /// <summary>
        /// An unexpected death of the connection is reported the same way as a broken connection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleUnexpectedDeceased(object sender, ValueEventArgs<(VpnSession, VpnConnection)> args)
        {
            HandleNetworkEvent(NetworkEvent.Broken);
        }

        /// <summary>
        /// Each adapter status is translated one to one into a failure state, and any status not
        /// listed becomes Unknown. For example, VersionMismatch maps to DriverVersionMismatch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ConnectionFailedState Map(NetworkAdapterStatus state)
        {
            switch (state)
            {
                case NetworkAdapterStatus.AdapterNotFound: return ConnectionFailedState.AdapterNotFound;
                case NetworkAdapterStatus.AdapterNotInstalled: return ConnectionFailedState.AdapterNotInstalled;
                case NetworkAdapterStatus.AdapterNotSupported: return ConnectionFailedState.AdapterNotSupported;
                case NetworkAdapterStatus.VersionMismatch: return ConnectionFailedState.DriverVersionMismatch;
                case NetworkAdapterStatus.Corrupted: return ConnectionFailedState.DriverCorrupted;
                default: return ConnectionFailedState.Unknown;
            }
        }

        /// <summary>
        /// The failure state stays None unless the exception unwraps to a VpnAdapterException. In
        /// that case its adapter status is mapped to a specific failure state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleNetworkError(Exception exception)
        {
            var failedState = ConnectionFailedState.None;

            if (exception.TryUnwrapInnerException(out VpnAdapterException adapterException))
            {
                failedState = Map(adapterException.AdapterStatus);
            }

            HandleNetworkEvent(NetworkEvent.FailedToConnect, failedState);
        }

        /// <summary>
        /// Because this method is async void, callers return as soon as the event is broadcast and
        /// do not wait for the revert. The broadcast happens for every subscription version, but
        /// the net-filter revert happens only when the version is Paid.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void HandleNetworkEvent(NetworkEvent networkEvent, ConnectionFailedState failedState = ConnectionFailedState.None)
        {
            _eventsBroadcaster.OnNetworkEvent(new NetworkEventArgs
            {
                Event = networkEvent,
                FailedState = failedState
            });

            if (Subscription.Version != SubscriptionVersion.Paid)
            {
                return;
            }

            await _configurationManager.RevertNetFilterConfiguration();
        }

        /// <summary>
        /// User and OftenForgot produce the same source string. An unlisted reason is logged and
        /// falls back to the enum member's name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string MapConnectionReason(ConnectionReason reason)
        {
            switch (reason)
            {
                case ConnectionReason.User:
                case ConnectionReason.OftenForgot: return Constants.ConnectionSourceUser;
                case ConnectionReason.HotKey: return Constants.ConnectionSourceHotKey;
                case ConnectionReason.SystemTrayIcon: return Constants.ConnectionSourceSystemTrayIcon;
                case ConnectionReason.Other: return Constants.ConnectionSourceOther;
                case ConnectionReason.MetroTile: return Constants.ConnectionSourceMetroTile;

                default:
                    Logger.Warn("Undefined connection source: {0}.", reason);
                    return reason.ToString();
            }
        }

        /// <summary>
        /// Outside paid-only mode nothing is set up. Otherwise the network change manager state is
        /// refreshed first, so it matches the current subscription before any change event arrives.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TrySetupPaidUpsellRequests()
        {
            if (!IsPaidOnly())
            {
                return;
            }

            UpdateNetworkChangeManagerEnabledState();

            _subscriptionProvider.ValueChanged += HandleSubscriptionStatusChanged;
        }

        /// <summary>
        /// A prompt is allowed at most once every three days, with the time of the last prompt kept
        /// in the registry container. For example, if the last prompt was 2 days ago then 2 &lt; 3
        /// and nothing happens. If it was 4 days ago, the prompt is requested and the current time
        /// is stored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryRequestDisconnectedUpsellNotification()
        {
            const string lastRequestDateKey = "LastDisconnectedUpsellRequest";

            // When no timestamp is stored, MinValue makes the elapsed time very large, so the
            // first prompt always passes the check.
            if (!_registryDataContainer.TryRead(lastRequestDateKey, out DateTimeOffset lastRequestDate))
            {
                lastRequestDate = DateTimeOffset.MinValue;
            }

            var lastRequestTimeSpan = DateTimeOffset.UtcNow - lastRequestDate;
            var requestInterval = TimeSpan.FromDays(3);

            if (lastRequestTimeSpan < requestInterval)
            {
                return;
            }

            _upsellRequestsManager.RequestUpsell(UpsellRequest.AutomaticDisconnected);

            // A failed write is only logged, so the next call can prompt again without the
            // three-day wait.
            if (!_registryDataContainer.TryWrite(lastRequestDateKey, DateTimeOffset.UtcNow))
            {
                Logger.Warn("Can't save the date of the last disconnected upsell request.");
            }
        }

        #endregion

        /// <summary>
        /// The body text is turned into event properties through GetProperties and tracked
        /// synchronously. An already completed task is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task TrackEventFromBody(string @event, string body)
        {
            TrackEvent(@event, body.GetProperties());

            return Foundation.Common.Threading.TaskServices.CompletedTask;
        }

        /// <summary>
        /// Returns the second dash-separated part of the tag. For example, "a-b-c" gives "b" and
        /// "a-" gives an empty string. Null, whitespace or a tag with no dash gives "N/A".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetTagSegment(string tag)
        {
            if (String.IsNullOrWhiteSpace(tag))
            {
                return "N/A";
            }

            var segments = tag.Split('-');

            if (segments.Length < 2)
            {
                return "N/A";
            }

            return segments[1];
        }

        #region Data access

        [MethodImpl(MethodImplOptions.NoInlining)]
        private GeneralSettingsData GetStaticGeneralSettings() => _generalSettings.Value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private NetworkSettingsData GetStaticNetworkSettings() => _networkSettings.Value;

        /// <summary>
        /// Builds one metadata entry per configurable property, carrying the property's default
        /// value and not its current value. Each non-null scope type is also cached by its full
        /// name, and a later property with the same scope overwrites the earlier entry. Properties
        /// with a null scope get a null Scope and are not cached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ConfigurablePropertyMetadata[] GetAllProperties()
        {
            var metadataList = _configurationManager.GetAllProperties(true).ToImmutableList();
            var propertyInfoList = new List<ConfigurablePropertyMetadata>(metadataList.Count);

            foreach (var metadata in metadataList)
            {
                var scopeName = metadata.Scope?.FullName;

                if (scopeName != null)
                {
                    _typeCache[scopeName] = metadata.Scope;
                }

                var propertyInfo = new ConfigurablePropertyMetadata
                {
                    Scope = scopeName,
                    Name = metadata.Name,
                    Value = metadata.DefaultValue
                };

                propertyInfoList.Add(propertyInfo);
            }

            return propertyInfoList.ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task HandleBackendConfigurationUpdated()
        {
            await _eventsBroadcaster.OnConfigurationUpdated(new MonitoredSettings());
        }

        /// <summary>
        /// Clients are told of the restore first and then of an update, each with a new
        /// MonitoredSettings instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task HandleBackendConfigurationRestored()
        {
            await _eventsBroadcaster.OnConfigurationRestored(new MonitoredSettings());

            await HandleBackendConfigurationUpdated();
        }

        #endregion

        /// <summary>
        /// The network change manager state is refreshed on every status change, before the upsell
        /// checks run. Anonymous users get the premium-property prompt.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleSubscriptionStatusChanged(
            object sender,
            ValueEventArgs<SubscriptionStatus> args)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "A subscription status is --> {0}", args.Value);

            UpdateNetworkChangeManagerEnabledState();

            var status = args.Value;

            if (status.IsAnonymous)
            {
                Logger.Trace("Anonymous user.");
                _upsellRequestsManager.TryRequestUpsell(UpsellRequest.GetPremiumProperty);
                return;
            }

            // This condition is true when no enabled package has an Expires value, including when
            // no package is enabled at all. In that case the extend-premium prompt is requested.
            if (!status.Packages.Where(p => p.Status == PackageStatus.Enabled).Any(p => p.Expires.HasValue))
            {
                Logger.Trace("All enabled products expired.");
                _upsellRequestsManager.TryRequestUpsell(UpsellRequest.ExtendPremium);
                return;
            }

            // Reached when at least one enabled package has an expiry date. Only a trace is
            // written and no upsell is requested.
            Logger.Trace("Too soon to upsell for a subscription.");
        }
    }
}
