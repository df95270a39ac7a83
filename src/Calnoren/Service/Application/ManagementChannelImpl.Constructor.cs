/*
 * Builds the Windows service side of the management channel in one constructor. It creates
 * registry-backed values under a ManagementChannel subkey and a service registry that combines
 * library modules with this class's own Register* groups. It then resolves services from that
 * registry, subscribes this class's handlers to their events and starts background work. Order
 * matters: values and the product instance must exist before the builder chain runs, every
 * GetInstance call needs the built registry, and `_gracefulChecker.IsRunning` is set only after
 * every earlier step has run.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading.Tasks;

using Foundation.Analytics;
using Foundation.Common;
using Foundation.Common.Build;
using Foundation.Common.Crypto;
using Foundation.Common.Data;
using Foundation.Common.Data.Access;
using Foundation.Common.Debug;
using Foundation.Common.Networking;
using Foundation.Common.NotificationChannel;
using Foundation.Common.Process;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Threading;
using Foundation.Common.Threading.ReaderWriterLocks;
using Foundation.Common.Tracking;
using Foundation.Common.Tracking.Distribution.Events;
using Foundation.Common.Tracking.Events;
using Foundation.NativeCrashReport;
using Foundation.Premium;
using Foundation.Premium.Products;
using Foundation.Premium.Scenarios;
using Foundation.SurveyMonkey;
using Foundation.Update;
using Foundation.Update.Configuration;
using Foundation.Vpn;
using Foundation.Vpn.BandwidthLimit;
using Foundation.Vpn.Common;
using Foundation.Vpn.Dns;
using Foundation.Vpn.Firewall;
using Foundation.Vpn.Networking;
using Foundation.Vpn.ServerList;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.ServiceDiscovery;
using Foundation.Vpn.ServiceDiscovery.Configuration;
using Foundation.Vpn.ServiceDiscovery.Updates;

using Calnoren.Common.Hotspot;
using Calnoren.Common.Rpc;
using Calnoren.Common.Rpc.SCMaintenance;
using Calnoren.Common.Support.Review;
using Calnoren.Common.Support.Zendesk;
using Calnoren.Common.Wcf;
using Calnoren.Service;
using Calnoren.Service.Backend;
using Calnoren.Service.Backend.Authentication;
using Calnoren.Service.Backend.Data;
using Calnoren.Service.Backend.Localizable;
using Calnoren.Service.Backend.Tracking.Decorators;
using Calnoren.Service.Backend.Network;
using Calnoren.Service.Common;
using Calnoren.Service.Configuration;
using Calnoren.Service.Common.Settings;
using Calnoren.Service.Dns;
using Calnoren.Service.FreeService;
using Calnoren.Service.Management;
using Calnoren.Service.NetFirewall;
using Calnoren.Service.Support;
using Calnoren.Service.Support.LiveChat;
using Calnoren.Service.Support.LiveChat.Announcement;
using Calnoren.Service.Support.Zendesk.TicketForm;
using Calnoren.Service.Tray;
using System.Configuration;
using Calnoren.Service.DataPath;
using Calnoren.Service.DataPath.Diagnostics;
using TimeZoneConverter;
using System.Collections.Immutable;

namespace Calnoren.Service.Application
{
  public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable, IDisposable
  {
    /// <summary>
    /// NoInlining keeps the JIT from folding this constructor into its callers, so it keeps its own
    /// stack frame in traces and profiles.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ManagementChannelImpl(IChannelEvents channelEvents)
    {
      _typeCache = new ConcurrentDictionary<string, Type>();
      _servicePowerEventsLock = new AsyncLock();
      _uiConnectedLock = new AsyncLock();
      // Unlike the values below, this flag is held only in memory and starts as False on every
      // start; it is registered under Keys.IsTrafficDiverted and updated through the
      // INetworkStateAwareness subscription further down.
      _isTrafficDiverted = Valuable.Create<Bool>(Bool.False);

      Guard.ArgumentNotNull(channelEvents, nameof(channelEvents));

      // This is a process-wide static, so it affects every later ServicePointManager-based
      // connection in the process; the assignment replaces the previous protocol set rather than
      // adding to it.
      System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
      _eventsBroadcaster = new ManagementEventAsyncBroadcaster();
      // The broadcaster is created and hooked up before any module or service is built, so
      // dispatcher exception handling can report through it from the start.
      InitializeDispatcherExceptionHandling(_eventsBroadcaster);

      _rootRegistryDataContainer = new RegistryDataContainer(RegistryKeys.DirectorySubscriberFull);
      // The lambda reads `_serviceRegistry` only when it runs, and that field is assigned only at
      // the Build call below, so the decorator must not be asked for its tracker before then.
      _eventTracker = new LazyEventTrackerDecorator(() => _serviceRegistry.GetInstance<IEventTracker>());

      // The cast throws InvalidCastException if Open returns any other container type; every
      // persisted value below lives under this subkey, not under the root.
      _registryDataContainer = (RegistryDataContainer) _rootRegistryDataContainer.Open(RegistryKeys.ManagementChannel);

      // Each CreateValuable call binds a value to a key in this container; the second argument
      // supplies the value used as the starting point, e.g. False or an empty string.
      _wasConnected = _registryDataContainer.CreateValuable(Keys.WasConnected, Bool.False);
      _quickLocations = _registryDataContainer.CreateValuable(Keys.QuickLocations, string.Empty);

      _wasSurveyMonkeyCompleted = _registryDataContainer.CreateValuable(Keys.WasSurveyMonkeyCompleted, Bool.False);

      _subscriptionConfiguration = _registryDataContainer.CreateValuable(Keys.SubscriptionConfiguration, SubscriptionConfiguration.Undefined);
      _trafficStatisticsProvider = _registryDataContainer.CreateSecureValuable(Keys.TrafficStatistics, TrafficStatisticsData.Empty);
      _languageCodeIso2 = _registryDataContainer.CreateValuable(RegistryKeys.LanguageCodeIso2, string.Empty);
      _generalSettings = _registryDataContainer.CreateSecureValuable(RegistryKeys.GeneralSettings, new GeneralSettingsData());
      _networkSettings = _registryDataContainer.CreateSecureValuable(RegistryKeys.NetworkSettings, new NetworkSettingsData());
      // DataContractComparer decides when this value counts as changed; the two proxies subscribed
      // further down use EnablementsComparer instead, so they react under a different rule.
      _subscriptionProvider = _registryDataContainer.CreateValuable(RegistryKeys.SubscriptionStatus, SubscriptionStatus.Undefined, SubscriptionStatus.DataContractComparer);
      _gdprPolicyAcceptedHolder = _registryDataContainer.CreateValuable(Keys.GdprPolicyAccepted, Bool.False);
      _virtualLocation = _registryDataContainer.CreateValuable(Keys.VirtualLocation, VpnLocation.Default.Code);
      _protocol = _registryDataContainer.CreateValuable(Keys.Protocol, string.Empty);
      // Time zone is not persisted: the provider wraps GetTimeZone instead of a stored value.
      _timeZone = ValueProvider.Create(GetTimeZone);
      _isPaidOnly = _registryDataContainer.CreateValuable(Keys.IsPaidOnly, Bool.False);

      _bundleState = _registryDataContainer.CreateValuable(Keys.BundleState, new BundleState());
      _clientState = _registryDataContainer.CreateValuable(Keys.ClientState, new ClientState());

      // The product instance is made from the root container and must exist before the builder
      // chain, which takes it as its argument.
      _productInstance = CreateProductInstance(_rootRegistryDataContainer);

      // Every provider created above is registered under a key so registry services can read and
      // observe it. Each ServiceModule.Create lambda hands one of this class's Register* methods
      // to the builder, so those methods can use the fields set above.
      _serviceRegistry = new ServiceRegistryBuilder(_productInstance).Initialize().RegisterBasicServices().RegisterKnownValueProviders()
        .RegisterRootDataContainer(_rootRegistryDataContainer)
        .RegisterValueProvider(Keys.LanguageCodeIso2, _languageCodeIso2)
        .RegisterValueProvider(Keys.BundleState, _bundleState)
        .RegisterValueProvider(Keys.ClientState, _clientState)
        .RegisterValueProvider(Keys.IsTrafficDiverted, _isTrafficDiverted)
        .RegisterValueProvider(Keys.SubscriptionConfiguration, _subscriptionConfiguration)
        .RegisterValueProvider(Keys.SubscriptionStatus, _subscriptionProvider)
        .RegisterValueProvider(Keys.TrafficStatistics, _trafficStatisticsProvider)
        .RegisterValueProvider(Keys.VirtualLocation, _virtualLocation)
        .RegisterValueProvider(Keys.GeneralSettings, _generalSettings)
        .RegisterValueProvider(Keys.NetworkSettings, _networkSettings)
        .RegisterValueProvider(Keys.WasConnected, _wasConnected)
        .RegisterValueProvider(Keys.Protocol, _protocol)
        .RegisterValueProvider(Keys.QuickLocations, _quickLocations)
        .RegisterValueProvider(Keys.WasSurveyMonkeyCompleted, _wasSurveyMonkeyCompleted)
        .RegisterValueProvider(Keys.TimeZone, _timeZone)
        .RegisterValueProvider(Keys.IsPaidOnly, _isPaidOnly)
        .AddToRegistry(new VpnModule(_rootRegistryDataContainer))
        .AddToRegistry(new Foundation.Vpn.BandwidthLimit.BandwidthLimitModule())
        .AddToRegistry(new DataPathModule())
        .AddToRegistry(new Foundation.Common.NotificationChannel.NotificationChannelModule())
        .AddToRegistry(new Calnoren.Service.Backend.BackendModule())
        .AddToRegistry(new Foundation.Update.UpdateModule())
        .AddToRegistry(new Calnoren.Service.Support.SupportModule())
        .AddToRegistry(new Foundation.Premium.PremiumModule())
        .AddToRegistry(new Calnoren.Service.Configuration.UpsellModule())
        .AddToRegistry(new Foundation.NativeCrashReport.NativeCrashReportModule())
        .AddToRegistry(new Foundation.Analytics.AnalyticsModule(true))
        .AddToRegistry(new HotspotModule())
        .AddToRegistry(ServiceModule.Create(registrar =>
        {
          RegisterConfigurationServices(registrar);
        }))
        .AddToRegistry(ServiceModule.Create(registrar =>
        {
          RegisterSessionServices(registrar);
        }))
        .AddToRegistry(ServiceModule.Create(registrar =>
        {
          RegisterBackendServices(registrar);
        }))
        .AddToRegistry(ServiceModule.Create(registrar =>
        {
          RegisterAuthenticationServices(registrar);
        }))
        .AddToRegistry(ServiceModule.Create(registrar =>
        {
          RegisterTrackingServices(registrar);
        }))
        .AddToRegistry(ServiceModule.Create(registrar =>
        {
          RegisterDiagnosticsServices(registrar);
        }))
        .AddToRegistry(ServiceModule.Create(registrar =>
        {
          RegisterPurchaseServices(registrar);
        }))
        .AddToRegistry(ServiceModule.Create(registrar =>
        {
          RegisterSupportServices(registrar);
        }))
        .AddToRegistry(ServiceModule.Create(registrar =>
        {
          RegisterNetworkingServices(registrar);
        }))
        .AddToRegistry(ServiceModule.Create(registrar =>
        {
          RegisterServices(registrar);
        }))
        .Build();

      // First lookup after Build; every GetInstance call from here on depends on the registry
      // having been built successfully.
      _diagnostics = _serviceRegistry.GetInstance<IDiagnosticsService>();

      // Both the bool result and the out value are discarded, so this constructor keeps no handle
      // with which to remove this observer.
      _productInstance.DeviceHash.TryObserveValueChanged(HandleDeviceHashChanged, out _);

      _configurationManager = _serviceRegistry.GetInstance<Calnoren.Service.Common.IConfigurationManager>();
      _vpnConnectionService = InitializeConnectionService(_serviceRegistry);
      _serviceDiscoverer = _serviceRegistry.GetInstance<IServiceDiscoverer>();
      _experimentsDiscoverer = _serviceRegistry.GetInstance<IExperimentsDiscoverer>();
      _networkChangeManager = _serviceRegistry.GetInstance<INetworkChangeManager>();
      // From this point on, handlers may be invoked if their sources raise events, so any field a
      // handler uses should be assigned above its subscription.
      _networkChangeManager.NetworkChanged += HandleNetworkChanged;
      _vpnSessionStatistic = _serviceRegistry.GetInstance<IVpnSessionStatistic>();
      _vpnSessionStatistic.CountersChanged += HandleTrafficCountersChanged;
      _virtualLocation.ValueChanged += HandleVirtualLocationChanged;
      _serviceRegistry.GetInstance<INetworkStateAwareness>().IsTrafficDivertedChanged += HandleIsTrafficDivertedChanged;
      InitializeNotificationChannel(_serviceRegistry);
      // Created directly rather than resolved from the registry; it gets the security manager's
      // settings registered into it further down.
      _userSettingsManager = new Calnoren.Service.Configuration.UserSettingsManager();
      _serviceStateAggregator = _serviceRegistry.GetInstance<IServiceStateAggregatorInternal>();
      // Resolved only for their side effects (the SD config service subscribes to GPR updates); the registry disposes them.
      _serviceRegistry.GetInstance<ILoggerConfiguration>();
      _serviceRegistry.GetInstance<ISdConfigService>();

      _gdprPolicyAcceptedHolder.ValueChanged += HandleGdprPolicyAcceptedChanged;

      // Two separate proxies are created, each with EnablementsComparer, and both handlers are
      // attached to the change event; HandleSubscriptionChanged is attached before
      // OnSubscriptionChanged.
      _subscriptionProvider.CreateProxy(SubscriptionStatus.EnablementsComparer).ValueChanged += HandleSubscriptionChanged;
      _subscriptionProvider.CreateProxy(SubscriptionStatus.EnablementsComparer).ValueChanged += OnSubscriptionChanged;
      _backendFactory = new BackendFactory(_serviceRegistry);
      // Called before the installer-event task and TrackAppStartEvent, the first tracking calls in
      // this constructor.
      _backendFactory.InitializeTracker();
      // The task is started and not awaited, so the constructor does not wait for it and any
      // exception it throws does not surface here.
      Task.Run(TrackInstallerEventsAsync);

      _metaEventTracker = _serviceRegistry.GetInstance<IMetaEventTracker>();
      _gracefulChecker = _serviceRegistry.GetInstance<IGracefulCloseChecker>();

      _firstRunService = _serviceRegistry.GetInstance<IFirstRunService>();

      TrackAppStartEvent(_serviceRegistry.GetInstance<IInstallInfoService>());
      _globalPropertiesEventBuilder = _serviceRegistry.GetInstance<GlobalPropertiesEventBuilder>();
      _authenticationService = _serviceRegistry.GetInstance<IAuthenticationService>();
      _purchaseFacade = _backendFactory.CreatePurchaseFacade();

      _bandwidthSettingsProvider = _serviceRegistry.GetInstance<IBandwidthInfoConfigurationProvider>();
      _bandwidthService = InitializeBandwidthService(_serviceRegistry);
      _ipAddressService = _serviceRegistry.GetInstance<IIPAddressService>();

      // Auto-login runs only after the authentication service and the purchase facade have been
      // resolved above.
      TryPerformAutoLogin(_registryDataContainer);

      // The subscription query starts only when the stored status sets ShouldUpdateDataContract;
      // its task is not awaited.
      if (_subscriptionProvider.Value.ShouldUpdateDataContract)
      {
        _authenticationService.QuerySubscription(true).IgnoreFault();
      }

      // The concrete type is resolved and then cast to two interfaces; either cast throws
      // InvalidCastException if the type stops implementing that interface. It supplies both user
      // settings and service states.
      var securityManager = _serviceRegistry.GetInstance<NetworkSecurityManager>();
      foreach (var setting in ((IUserSettingsProvider) securityManager).Query())
      {
        _userSettingsManager.RegisterSetting(setting);
      }

      foreach (var state in ((IServiceStatesProvider) securityManager).Query())
      {
        _serviceStateAggregator.RegisterState(state);
      }

      // The lambda defers the read of Registry.VpnDiagnostics.IsEnabled to whenever the provider
      // is evaluated, instead of capturing the value at construction time.
      var isPrimaryInterfaceValid = ValueProvider.Create<object, bool>(() => Registry.VpnDiagnostics.IsEnabled);
      _serviceStateAggregator.RegisterState(new ServiceState(ServiceStateKey.IsPrimaryInterfaceValid, isPrimaryInterfaceValid));
      _userStatus = _serviceRegistry.GetInstance<IUserStatus>();
      _upsellRequestsManager = _serviceRegistry.GetInstance<IUpsellRequestsManager>();
      _upsellRequestsManager.UpsellRequested += HandleUpsellRequested;

      // The field is stored before the subscription, so HandleClientChannelConnected finds it set
      // if the event arrives right away.
      _channelEvents = channelEvents;
      channelEvents.ChannelConnected += HandleClientChannelConnected;

      var vpnSessionEvents = _serviceRegistry.GetInstance<IVpnSessionEvents>();
      vpnSessionEvents.ConnectionBroken += HandleConnectionBroken;
      vpnSessionEvents.FailedToConnect += HandleFailedToConnect;
      vpnSessionEvents.UnexpectedDeceased += HandleUnexpectedDeceased;

      _helpService = _serviceRegistry.GetInstance<IHelpService>();
      _ticketService = _serviceRegistry.GetInstance<ITicketService>();
      _reviewService = _serviceRegistry.GetInstance<IReviewService>();
      _netFilterSdkFirewall = _serviceRegistry.GetInstance<IFirewall>();
      _appConfigService = _serviceRegistry.GetInstance<IAppConfigService>();
      _appConfigService.TrialwareStatusChanged += HandleTrialwareStatusChanged;
      // Each change of the stored language code calls UpdateWcfConnection.
      _languageCodeIso2.ValueChanged += UpdateWcfConnection;
      _networkDiscoveryManager = _serviceRegistry.GetInstance<INetworkDiscoveryManager>();
      _networkChangePropertiesProvider = _serviceRegistry.GetInstance<INetworkChangePropertiesProvider>();
      _latencyService = _serviceRegistry.GetInstance<ILatencyService>();
      _serverLoadService = _serviceRegistry.GetInstance<IServerLoadService>();
      // Update, paid upsell setup and native crash monitoring start last, after every service
      // field they may use has been assigned.
      RunUpdate(_serviceRegistry);
      TrySetupPaidUpsellRequests();
      StartNativeCrashMonitoring(_serviceRegistry);
      // This runs only if every previous step has completed; an exception anywhere above leaves
      // the flag unset.
      _gracefulChecker.IsRunning = true;
    }
  }
}
