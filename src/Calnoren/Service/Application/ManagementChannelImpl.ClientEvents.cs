/*
 * Serves management requests from UI clients and pushes backend events back to them through
 * _eventsBroadcaster. Most request methods read a service or the _registryDataContainer, log any
 * exception, and rethrow it as the result of CreateFaultException so the caller gets a fault
 * rather than a raw error. AddCallbackChannel and RemoveCallbackChannel keep the set of client
 * callbacks; the first client to arrive and the last to leave recompute whether
 * _networkChangePropertiesProvider is enabled. HandlePowerEvent, HandleIsTrafficDivertedChanged
 * and HandleWakeupEvent share _isTrafficDiverted and _wasConnectedBeforeSuspend, so a connection
 * active at suspend is re-established after resume once a client is back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Networking;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Threading;
using Foundation.Common.Tracking;
using Foundation.Premium;
using Foundation.Vpn.Common;
using Foundation.Vpn.Networking;
using Foundation.Vpn.Sdk;
using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using Calnoren.Service.Backend.Purchase;
using Calnoren.Service.Backend.Tracking;
using Calnoren.Service.Backend.VpnConnection;
using Calnoren.Service.Common;
using Calnoren.Service.Management;
using NLog;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable, IDisposable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task UpdateCurrentLocalization(string code)
        {
            try
            {
                // Only stores the code; the call completes synchronously, and a failure while
                // setting it surfaces as a fault.
                _languageCodeIso2.Value = code;
                return TaskServices.CompletedTask;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.", nameof(UpdateCurrentLocalization));
                var message = ex.GetBaseException().Message;
                throw CreateFaultException(nameof(UpdateCurrentLocalization), message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<BandwidthData> GetBandwidthData()
        {
            try
            {
                var bandwidthData = new BandwidthData();

                // Counters is read once into a local so RX and TX come from the same snapshot
                // object.
                var counters = _vpnSessionStatistic.Counters;
                bandwidthData.RX = counters.ReceivedBytes;
                bandwidthData.TX = counters.TransmittedBytes;

                return Task.FromResult(bandwidthData);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.", nameof(GetBandwidthData));
                var message = ex.GetBaseException().Message;
                throw CreateFaultException(nameof(GetBandwidthData), message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<string> GetIPv4Address()
        {
            // Yielding first makes the rest of the method run as a continuation instead of inside
            // the caller's synchronous call.
            await Task.Yield();

            try
            {
                // While the first run is in progress the address is hidden and an empty string is
                // returned instead.
                return FirstRunService.IsFirstRun ? string.Empty : _networkDiscoveryManager.IPv4Address;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.");
                var message = ex.GetBaseException().Message;
                throw CreateFaultException(nameof(GetIPv4Address), message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<bool> GetIsInternetConnected()
        {
            try
            {
                return Task.FromResult(_networkDiscoveryManager.IsConnectedToInternet);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.", nameof(GetIsInternetConnected));
                var message = ex.GetBaseException().Message;
                throw CreateFaultException(nameof(GetIsInternetConnected), message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetVersion()
        {
            return _productInstance.Version.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetChannel()
        {
            return _productInstance.Channel.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetDeviceHash()
        {
            return _productInstance.DeviceHash.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void HandlePowerEvent(PowerBroadcastStatus powerStatus)
        {
            // A status other than Suspend or ResumeAutomatic is only logged; no handler is started
            // for it.
            Logger.Info(CultureInfo.InvariantCulture, "Received power event: {0}", powerStatus);

            // The lock serialises power events, so a resume cannot be processed while a suspend is
            // still being set up by this method.
            using (_servicePowerEventsLock.Lock())
            {
                Task handlerTask = null;
                switch (powerStatus)
                {
                    case PowerBroadcastStatus.Suspend:
                        // The diversion state at suspend decides whether HandleWakeupEvent
                        // reconnects later; _wasConnected is cleared at the same time.
                        _wasConnectedBeforeSuspend = _isTrafficDiverted.Value;
                        _wasConnected.Value = false;

                        handlerTask = Task.Run(InternalSuspend);
                        break;
                    case PowerBroadcastStatus.ResumeAutomatic:
                        handlerTask = Task.Run(HandleWakeupEvent);
                        break;
                }

                if (handlerTask == null)
                {
                    return;
                }

                Logger.Trace(CultureInfo.InvariantCulture, "Waiting for power event handler to complete: {0}", powerStatus);
                // The wait is capped at one second while the lock is held; on timeout the handler
                // keeps running in the background and the lock is released anyway.
                if (handlerTask.Wait(TimeSpan.FromSeconds(1)))
                {
                    Logger.Trace(CultureInfo.InvariantCulture, "Power event handler completed completed: {0}", powerStatus);
                }
                else
                {
                    Logger.Trace(CultureInfo.InvariantCulture, "Power event handler did not complete in time: {0}", powerStatus);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddCallbackChannel(IManagementEvents callback)
        {
            // AddTarget reports whether the collection was empty before this add. Faulted and
            // Closing are hooked once on every client; OnClientConnected runs only on that
            // empty-to-non-empty transition.
            var wasEmpty = _eventsBroadcaster.AddTarget(callback);
            if (callback is ICommunicationObject channel)
            {
                // Removing before adding keeps at most one subscription per handler even when the
                // same callback is added again.
                channel.Faulted -= HandleFaulted;
                channel.Closing -= HandleClosing;
                channel.Faulted += HandleFaulted;
                channel.Closing += HandleClosing;
            }

            if (wasEmpty)
            {
                OnClientConnected();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveCallbackChannel(IManagementEvents callback)
        {
            // Mirrors AddCallbackChannel: handlers are unhooked from every client, and
            // OnClientDisconnected runs only when this removal leaves the collection empty.
            var becameEmpty = _eventsBroadcaster.RemoveTarget(callback);
            if (callback is ICommunicationObject channel)
            {
                channel.Faulted -= HandleFaulted;
                channel.Closing -= HandleClosing;
            }

            if (becameEmpty)
            {
                OnClientDisconnected();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnClientConnected()
        {
            UpdateNetworkChangeManagerEnabledState();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnClientDisconnected()
        {
            // The first-run state is reset when the last client leaves, before the network-change
            // state is recomputed without clients.
            FirstRunService.Reset();
            UpdateNetworkChangeManagerEnabledState();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleTrafficCountersChanged(object sender, ValueEventArgs<VpnConnectionCounters> args)
        {
            // The counters are deconstructed into received and transmitted byte counts, in that
            // order.
            var (rx, tx) = args.Value;

            var bandwidthData = new BandwidthData
            {
                RX = rx,
                TX = tx
            };

            _eventsBroadcaster.OnBandwidthDataChanged(bandwidthData);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void HandleSubscriptionChanged(object sender, ValueEventArgs<SubscriptionStatus> args)
        {
            var status = args.Value;

            // The property is tracked only when there is no subscription or it lacks premium
            // validity; with a null subscription but premium validity it still records "1".
            if (status.Subscription == null || !status.HasPremiumValidity)
                _eventTracker.Property("subscriptionHasPremium", status.HasPremiumValidity ? "1" : "0");

            // Clients receive the whole subscription status and then its trialware part as a
            // separate event, in that order.
            _eventsBroadcaster.OnSubscriptionStatusChanged(status);
            _eventsBroadcaster.OnTrialwareStatusChanged(status.TrialwareStatus);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleDeviceHashChanged(object sender, ValueEventArgs<string> args)
        {
            _eventsBroadcaster.OnDeviceHashChanged(args.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsPaidOnly()
        {
            // A missing or unreadable flag counts as not paid-only; only a stored true value
            // returns true.
            return _registryDataContainer.TryRead("Subscription.isPaidOnly", out bool isPaidOnly) && isPaidOnly;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleTrialwareStatusChanged(object sender, ValueEventArgs<TrialwareStatus> args)
        {
            // Exceptions are logged and swallowed here, so a broadcast failure does not propagate
            // back to the event source.
            try
            {
                _eventsBroadcaster.OnTrialwareStatusChanged(args.Value);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.", nameof(HandleTrialwareStatusChanged));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleClientChannelConnected(object sender, EventArgs args)
        {
            // Both jobs start on the thread pool and are not awaited, so this handler returns at
            // once and their exceptions are not observed here.
            _ = Task.Run(TryPerformAutoLogin);
            _ = Task.Run(_purchaseFacade.UpdateSubscriptionConfigurationIfOutdated);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AreUiClientConnected()
        {
            // Any registered callback counts as a connected UI client.
            return !_eventsBroadcaster.IsTargetCollectionEmpty();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task<bool> WaitForUiClientConnected(TimeSpan timeout)
        {
            // Delegates to TaskServices.WaitUntil with AreUiClientConnected as the condition;
            // HandleWakeupEvent treats a false result as a timeout.
            return TaskServices.WaitUntil(AreUiClientConnected, timeout);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleUpsellRequested(object sender, ValueEventArgs<UpsellRequest> args)
        {
            var request = args.Value;
            Logger.Trace(CultureInfo.InvariantCulture, "Requesting upsell screen: {0}.", request);

            _eventsBroadcaster.OnUpsellRequested(request);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleGdprPolicyAcceptedChanged(object sender, ValueEventArgs<Bool> args)
        {
            _eventsBroadcaster.OnGdprPolicyAcceptedChanged(args.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleClosing(object sender, EventArgs args)
        {
            // Closing and faulting are handled alike: both record the same tracking event and
            // unregister the callback.
            Logger.Trace("Client closing channel");
            _eventTracker.Track("ProcessExit_ClientCommunicationChannelClosing");
            // The sender is the communication object hooked in AddCallbackChannel, which is also
            // the callback registered with the broadcaster.
            RemoveCallbackChannel((IManagementEvents)sender);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleFaulted(object sender, EventArgs args)
        {
            Logger.Trace("Client faulted channel");
            _eventTracker.Track("ProcessExit_ClientCommunicationChannelClosing");
            RemoveCallbackChannel((IManagementEvents)sender);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateNetworkChangeManagerEnabledState()
        {
            // Enabled only with at least one client and either no paid-only restriction or a
            // premium user; for example, a client connected, paid-only true and a non-premium user
            // gives false.
            _networkChangePropertiesProvider.IsEnabled = AreUiClientConnected() && (!IsPaidOnly() || _userStatus.IsPremium);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task HandleWakeupEvent()
        {
            // Only a session whose traffic was diverted at suspend time is restored; otherwise
            // resume does nothing.
            if (!_wasConnectedBeforeSuspend)
            {
                return;
            }

            Logger.Trace(CultureInfo.InvariantCulture, "Waiting for one client to connect.");

            // Reconnection needs a UI client; after ten seconds without one the attempt is
            // dropped.
            var clientConnected = await WaitForUiClientConnected(TimeSpan.FromSeconds(10));
            if (!clientConnected)
            {
                Logger.Trace(CultureInfo.InvariantCulture, "Did not receive any client wakeup event in time.");
                return;
            }

            // A further two-second pause passes between the client appearing and the reconnect.
            await Task.Delay(TimeSpan.FromSeconds(2));

            Logger.Trace(CultureInfo.InvariantCulture, "Reconnecting, because connection was underway during hibernation.");
            try
            {
                // This runs as a background power handler, so a connect failure is only logged and
                // not rethrown.
                await ConnectTo();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleIsTrafficDivertedChanged(object sender, ValueEventArgs<bool> args)
        {
            var isDiverted = args.Value;
            // _wasConnected is set here only on diversion; in this part of the class it is cleared
            // only on suspend.
            _isTrafficDiverted.Value = isDiverted;
            if (isDiverted)
            {
                _wasConnected.Value = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<BundleState> GetBundleState()
        {
            try
            {
                // The bundle state is kept as a string in the data container, with an empty string
                // as the default for a missing entry.
                var bundleStateData = _registryDataContainer.Create(nameof(BundleState), string.Empty);
                return new BundleState(bundleStateData.Value);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.");
                var message = ex.GetBaseException().Message;
                throw CreateFaultException(nameof(GetBundleState), message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<bool> SetBundleState(BundleState state)
        {
            try
            {
                var bundleStateData = _registryDataContainer.Create(nameof(BundleState), string.Empty);
                // The state is stored in its ToString form, which GetBundleState passes back to
                // the BundleState constructor.
                bundleStateData.Value = state.ToString();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.");
                var message = ex.GetBaseException().Message;
                throw CreateFaultException(nameof(SetBundleState), message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<ClientState> GetClientState()
        {
            try
            {
                var isFirstRunValuable = _registryDataContainer.Create<bool>("FirstRun", string.Empty);
                // The returned first-run flag comes from FirstRunService, not from the stored
                // FirstRun value.
                return new ClientState(FirstRunService.IsFirstRun);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.");
                var message = ex.GetBaseException().Message;
                throw CreateFaultException(nameof(GetClientState), message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<bool> SetClientState(ClientState state)
        {
            try
            {
                var isFirstRunData = _registryDataContainer.Create<bool>("FirstRun", string.Empty);
                // FirstRunService is reset before the new flag is written to the container.
                FirstRunService.Reset();
                isFirstRunData.Value = state.IsFirstRun;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.");
                var message = ex.GetBaseException().Message;
                throw CreateFaultException(nameof(SetClientState), message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<ClientExperiments> GetExperiments()
        {
            try
            {
                // A missing entry is turned into an empty string, so the translator never receives
                // null.
                var value = _registryDataContainer.Read("Experiments", string.Empty) ?? string.Empty;
                return ClientExperimentsTranslator.TranslateAsExperiments(value);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.");
                var message = ex.GetBaseException().Message;
                throw CreateFaultException(nameof(GetExperiments), message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task UpdateLatency()
        {
            try
            {
                // Failures of the ping are returned to the caller as faults; the measured value is
                // read later through GetCurrentLatency.
                await _latencyService.PingLatencyServerAsync();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.");
                var message = ex.GetBaseException().Message;
                throw CreateFaultException(nameof(UpdateLatency), message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TimeSpan GetCurrentLatency()
        {
            return _latencyService.Latency;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<SubscriptionStatus> SignIn(SignInInfo info)
        {
            // Unlike most requests here, the sign-in calls have no catch, so facade exceptions
            // reach the caller unchanged.
            return await _purchaseFacade.SignIn(new SigninData(info.UserName, info.Password));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<SubscriptionStatus> SignOut()
        {
            return await _purchaseFacade.SignOut();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<SubscriptionStatus> QuerySubscription(bool invalidate)
        {
            return await _purchaseFacade.QuerySubscription(invalidate);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryPerformAutoLogin(IDataContainer registryDataContainer)
        {
            // The stored user name is the only trigger: empty or whitespace means no automatic
            // login.
            var usernameData = registryDataContainer.CreateValuable(AutoLogon.RegistryKey, string.Empty);
            var username = usernameData.Value;
            if (string.IsNullOrWhiteSpace(username))
            {
                return;
            }

            // Login starts in the background and the stored name is cleared straight away, so each
            // stored value triggers at most one attempt from here.
            _ = Task.Run(AutoLogin);
            usernameData.Value = string.Empty;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<string> GetSupportedVpnProtocols()
        {
            return _vpnConnectionService.Protocols;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<string> SuggestVpnProtocol()
        {
            // The suggestion is fixed to IPsec and does not depend on the supported protocol list.
            return Task.FromResult(VpnProtocols.IpSec);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task Connect(string protocol, ConnectionReason reason)
        {
            try
            {
                // Connecting waits for the first-run check, and while the first run is in progress
                // the request returns without connecting or raising an error.
                await FirstRunService.WaitUntilFirstRunCheckCompleted();

                if (FirstRunService.IsFirstRun)
                {
                    Logger.Trace(CultureInfo.InvariantCulture, "Called Connect(), but first run is in progress. Skipping this connect attempt.");

                    return;
                }

                // A null location leaves the choice of location to ConnectToImpl; the shared
                // cancellation token lets pending connects be cancelled together.
                await ConnectToImpl(null, protocol, reason, _cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.");
                var message = ex.GetBaseException().Message;

                throw CreateFaultException(nameof(Connect), message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task ConnectTo(string protocol, string location, ConnectionReason reason)
        {
            try
            {
                // Same first-run gate as Connect, so a connect request during the first run
                // completes silently.
                await FirstRunService.WaitUntilFirstRunCheckCompleted();

                if (FirstRunService.IsFirstRun)
                {
                    Logger.Trace(CultureInfo.InvariantCulture, "Called ConnectTo(), but first run is in progress. Skipping this connect attempt.");

                    return;
                }

                // ConnectToImpl takes the location before the protocol, the reverse of this
                // method's parameter order.
                await ConnectToImpl(location, protocol, reason, _cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to handle request.");
                var message = ex.GetBaseException().Message;

                throw CreateFaultException(nameof(ConnectTo), message);
            }
        }
    }
}
