/*
 * Manages the service side of a management channel over its lifetime: it reacts to subscription
 * changes, auto-connects at start, tears the instance down, and answers the UI client's state
 * queries. Subscription changes adjust the virtual location and then reconnect or disconnect the
 * VPN, and start-up connects with the stored protocol and location. Both of these first wait for a
 * UI client to connect and give up if none appears within the timeout. Disposal unhooks event
 * handlers, waits on the UI-connection and power-event locks, and stops helpers before disposing
 * the service registry. The `_wasConnected` flag is shared by these paths and is handled carefully
 * during teardown.
 */
namespace Calnoren.Service.Application
{
  using System;
  using System.Globalization;
  using System.IO;
  using System.Runtime.CompilerServices;
  using System.ServiceModel;
  using System.Threading;
  using System.Threading.Tasks;
  using Foundation.Analytics;
  using Foundation.Common;
  using Foundation.Common.Networking;
  using Foundation.Common.NotificationChannel;
  using Foundation.Common.Rpc;
  using Foundation.Common.Rpc.Subscription;
  using Foundation.Common.Threading;
  using Foundation.Common.Tracking;
  using Foundation.Common.Tracking.CrashReporting;
  using Foundation.Vpn;
  using Foundation.Vpn.Authorization;
  using Foundation.Vpn.Common;
  using Foundation.Vpn.NetFilter;
  using Foundation.Vpn.Sdk;
  using Calnoren.Common.Rpc;
  using Calnoren.Common.Support;
  using Calnoren.Common.Wcf;
  using Calnoren.Service.Logging;
  using BoolSession = Foundation.Common.Threading.NotifiableValueSession<Foundation.Common.Bool>;
  using Credentials = Foundation.Common.Rpc.Subscription.Credentials;
  using Event = Foundation.Analytics.Event;
  using ProtocolSession = Foundation.Common.Threading.NotifiableValueSession<Foundation.Vpn.Common.Protocol>;
  using Resources = Foundation.Common.Resources;
  using SignInInfo = Foundation.Common.Rpc.Subscription.SignInInfo;
  using StringSession = Foundation.Common.Threading.NotifiableValueSession<string>;
  using StringSettings = Foundation.Common.Rpc.Subscription.StringSettings;
  using Subscription = Foundation.Common.Rpc.Subscription.Subscription;
  using UserInfo = Foundation.Common.Rpc.Subscription.UserInfo;
  using ValueSettings = Foundation.Common.Rpc.Subscription.ValueSettings;
  using VirtualLocationSession = Foundation.Common.Threading.NotifiableValueSession<Foundation.Vpn.Common.VpnLocation>;

  public partial class ManagementChannelImpl :
    IManagementChannel,
    IAsyncDisposable
  {
    // Added to workaround wrongly defined code in Common.ValueEventArgs class (contravariance)
    private async void OnSubscriptionChanged(object sender,
                                             ValueEventArgs<SubscriptionStatus> args)
    {
      // This is an async void handler, so the catch below keeps every exception inside the method,
      // because there is no returned task to carry a failure to the raiser.
      Logger.Trace("Service on ManagementChannelProxy::OnSubscriptionChanged");
      var status = args.Value;
      try
      {
        // Attempting to reconnect only in case we are already connected.
        _eventsBroadcaster.OnSubscriptionChanged(status);

        // A subscription counts as invalid when it has no premium package or that package has
        // expired; for example, an expired premium package resets the location to the default
        // code.
        var package = status.FindPackage(PackageId.Premium);
        var invalidSubscription = package == null || package.HasExpired;

        if (invalidSubscription)
        {
          _virtualLocation.Value = VpnLocation.Default.Code;
        }
        // Not applied in case subscription is not active.
        else if (_preselectedVirtualLocation != null)
        {
          // A location preselected earlier takes effect only once a valid premium package is
          // present.
          _virtualLocation.Value = _preselectedVirtualLocation;
        }

        // Cleared in every case, so a preselection is used at most once and is dropped if the
        // subscription turns out invalid.
        _preselectedVirtualLocation = null;

        // If no UI client connects within the timeout, the VPN is left alone, although the
        // location changes above have already been applied.
        var clientConnected = await WaitForUiClientConnected(UiClientConnectTimeout);
        if (clientConnected)
        {
          // Nothing is reconnected or disconnected while the VPN is already disconnected.
          if (!_vpnConnectionService.IsDisconnected())
          {
            // The 'invalidSubscription' flag needs to be used here instead
            // of IsActive so that connection is restored when the subscription expires
            // but the package is still active.
            if (IsPaidOnly() & invalidSubscription)
            {
              // Need to reset the wasConnected flag manually since it won't be done by disconnect -
              // the service won't be able to connect to backend due to lack of account, for example.
              _wasConnected.Value = false;

              await _vpnConnectionService.Disconnect("reason_sub_expired");
            }
            else
            {
              Logger.Trace("Connection to new server on subscription change");
              // For a valid or non-paid-only subscription, reconnecting picks up the virtual
              // location that may have just changed.
              await InternalReconnect();
            }
          }
        }
      }
      catch (Exception exc)
      {
        // Failures are only logged, and the subscription state already set stays in place.
        Logger.Error(exc, "Failed to connect to new server after subscription has changed");
      }
    }

    // IManagementChannel members
    private async Task StartServiceCore()
    {
      Logger.Trace("START started");
      try
      {
        // Auto-connect needs a UI client, and returning here leaves `_wasConnectedBeforeSuspend`
        // set for a later call.
        var clientConnected = await WaitForUiClientConnected(UiClientConnectTimeout);
        if (!clientConnected)
        {
          Logger.Trace("UI client is not connected, auto-connect is ignored.");
          return;
        }

        if (!_wasConnectedBeforeSuspend)
        {
          Logger.Trace("Not autoconnecting to the server since it was not connected before suspend.");
          return;
        }

        // The flag is cleared before the network wait, so this connection attempt happens once,
        // even if the network never appears or the connect fails.
        _wasConnectedBeforeSuspend = false;

        Logger.Trace("Waiting for internet connection...");
        // Waits up to NetworkAvailabilityTimeout and returns false if no internet connection comes
        // up in that time.
        var connected =
          await _networkDiscoveryManager.WaitForInternetConnection(NetworkAvailabilityTimeout);
        if (!connected)
        {
          Logger.Error("Failed to auto-start since internet connection is absent.");
          return;
        }

        // Uses the stored protocol and virtual location, which are the same values the
        // subscription handler may have changed.
        await InternalConnectTo(_protocol.Value, _virtualLocation.Value, "StartService");

        Logger.Trace("START finished");
      }
      catch (Exception exc)
      {
        Logger.Error(exc, "Failed to start service");
      }
    }

    // IAsyncDisposable members
    public async ValueTask DisposeAsync()
    {
      // Only the first caller gets past this point, because the counter is never decremented;
      // later or concurrent calls return at once.
      if (Interlocked.Increment(ref _disposeCounter) > 1)
      {
        return;
      }

      // Moves the rest of teardown onto the thread pool before it waits on the locks.
      await ContextEx.SwitchToThreadPool(false);

      // The handlers are unhooked first from the sources the constructor hooked them to, so no
      // further events reach this instance.
      _serviceRegistry.GetInstance<INetworkStateAwareness>().IsTrafficDivertedChanged -= HandleIsTrafficDivertedChanged;
      _upsellRequestsManager.UpsellRequested -= HandleUpsellRequested;
      _channelEvents.ChannelConnected -= HandleClientChannelConnected;
      _appConfigService.TrialwareStatusChanged -= HandleTrialwareStatusChanged;
      _vpnSessionStatistic.CountersChanged -= HandleTrafficCountersChanged;
      _gdprPolicyAcceptedHolder.ValueChanged -= HandleGdprPolicyAcceptedChanged;
      Logger.Trace("Waiting for UI client connection lock...");
      // Acquiring the lock waits for any current holder to finish, and the lock is then disposed
      // without being released, so nothing can take it again.
      await _uiConnectedLock.LockAsync();
      _uiConnectedLock.Dispose();

      // The value is saved, held at false during teardown, and put back at the end, so the flag
      // keeps its pre-disposal value after this method.
      var wasConnected = _wasConnected.Value;
      Logger.Trace("Resetting _wasConnected value...");
      _wasConnected.Value = false;

      Logger.Trace("Waiting for ServicePowerEvents lock...");
      await _servicePowerEventsLock.LockAsync();
      _servicePowerEventsLock.Dispose();

      Logger.Trace("Disposing _gracefulChecker...");
      _backendFactory.Dispose();

      Logger.Trace("Disposing _defaultGateway...");
      // Any targets still registered only produce a warning, and the broadcaster is disposed
      // anyway.
      if (!await _eventsBroadcaster.IsTargetCollectionEmptyAsync())
      {
        Logger.Warn(CultureInfo.InvariantCulture, "{0} is not empty", "Events broadcaster");
      }

      _eventsBroadcaster.Dispose();

      Logger.Trace("Disposing _gracefulChecker...");
      _gracefulChecker.IsRunning = false;

      Logger.Trace("Restoring _wasConnected value...");
      _wasConnected.Value = wasConnected;

      // The registry is disposed last, after the handlers, locks and helpers that use its
      // instances have been stopped.
      await _serviceRegistry.TryAsyncDispose().ConfigureAwait(false);
      Disposable.TryDispose(_serviceRegistry);
      Logger.Trace("Service channel implementation disposed.");
    }

    async Task<BundleState> IManagementChannel.GetState()
    {
      // The snapshot is built in a task started by Task.Factory.StartNew, and each field is read
      // separately rather than as one atomic group.
      return await Task.Factory.StartNew(() =>
      {
        return new BundleState
        {
          ProtocolState = _protocol.Value,
          AccountState = _signInInfo.Value.SignInState,
          SubscriptionStatus = _subscriptionProvider.Value,
          VpnState = _vpnConnectionService.CurrentState.VpnState,
          VpnError = _vpnConnectionService.CurrentState.VpnError,
          ServerInfo = _vpnConnectionService.CurrentState.ServerInfo,
          VirtualLocation = VirtualLocation,
          AppOptimizationMode = _optimizationMode.Value?.Value,
          NetworkNames = _networkDiscoveryManager.CurrentNetworkTypes,

          UseDomainFronting = _applicationOptions.Get(Option.DomainFronting),
          UseDns64Compensation = _applicationOptions.Get(Option.Dns64Compensation),
          UseLocalServerSwitching = _applicationOptions.Get(Option.Switching),
          UseCaptcha = _applicationOptions.Get(Option.SignIn),
          UseAutoConnect = _applicationOptions.Get(Option.AutoConnect),
          UseStealthMode = _applicationOptions.Get(Option.StealthMode),
          UseTapDialer = _applicationOptions.Get(Option.TapDialer),
          UseUwpPackageFilter = _applicationOptions.Get(Option.UwpPackageFilter),
          UseKillSwitch = _applicationOptions.Get(Option.KillSwitch),
          UseNetFilter = _applicationOptions.Get(Option.VpnFirewall),
          UseSmartBlocking = _applicationOptions.Get(Option.SmartBlocking),
          UseStartAtLogon = _applicationOptions.Get(Option.StartAtLogon),
          UseUdpAmplification = _applicationOptions.Get(Option.UdpAmplification),
          UseBwControl = _applicationOptions.Get(Option.BandwidthLimiter),

          IsMajorUpdateAvailable = _updateService.IsMajorUpdateAvailable.Value,
          VpnLogPath = Path.Combine(Resources.LogsPath, Configuration.VpnLogFileName),
          OriginalExternalIp = _vpnConnectionService.OriginalExternalIp.Value
        };
      });
    }

    /// <summary>
    /// This combines the public GetClientState result with the category checks that the client
    /// uses.
    /// </summary>
    async Task<ClientState> IManagementChannel.GetClientState()
    {
      // Both category checks finish before the base state is fetched, so the order of these awaits
      // is fixed.
      var isPremium = await IsPremiumCategoryAvailable();
      var isAdvanced = await IsAdvancedCategoryAvailable();

      // The first-run flag comes from the public GetClientState.
      var state = await GetClientState();
      // For compatibility with the old client.
      state.IsExpanded = isPremium;
      // IsExpanded and IsPremiumCategoryAvailable always carry the same premium result.
      state.IsPremiumCategoryAvailable = isPremium;
      state.IsAdvancedCategoryAvailable = isAdvanced;
      return state;
    }

    async Task<ClientExperiments> IManagementChannel.GetClientExperiments()
    {
      // Only the one experiment flag that the client knows about is copied into the reply.
      var experiments = await _experimentsDiscoverer.QueryExperiments();
      return new ClientExperiments
      {
        Win5593NewOnBoarding = experiments.Win5593NewOnBoarding,
      };
    }
  }
}
