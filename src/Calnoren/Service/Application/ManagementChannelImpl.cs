/*
 * Forms part of a single-instance WCF management channel that serves many calls at once, turning
 * back-end service events into broadcasts to connected clients and analytics records. Bandwidth
 * service events, once subscribed, pass straight to the shared _eventsBroadcaster, which also
 * reports its own dispatch failures back here. A failure from a client whose channel has closed
 * removes that client from the broadcaster, while other failures are only logged. Analytics arrive
 * as named property maps, as installer JSON or as a built app-start record, and go to the event
 * tracker, global-property builder or meta tracker. The static constructor fixes the logger, two
 * timeouts and the settings codecs before any instance runs.
 */
using ServiceInternals;
using Foundation.Analytics.Tracking.Services.Events;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Networking;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Runtime;
using Foundation.Common.Serialization;
using Foundation.Common.Threading;
using Foundation.Common.Tracking;
using Foundation.Common.Tracking.Distribution.Events;
using Foundation.Premium;
using Foundation.Vpn.BandwidthLimit;
using Foundation.Vpn.Common;
using Foundation.Vpn.Firewall;
using Foundation.Vpn.Networking;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.ServiceDiscovery;
using Calnoren.Common.Rpc;
using Calnoren.Common.Support.Review;
using Calnoren.Common.Support.Zendesk;
using Calnoren.Common.Wcf;
using Calnoren.Service.Backend;
using Calnoren.Service.Backend.Authentication;
using Calnoren.Service.Backend.Network;
using Calnoren.Service.Backend.Purchase;
using Calnoren.Service.Backend.Tracking;
using Calnoren.Service.Backend.VpnConnection;
using Calnoren.Service.BandwidthLimit;
using Calnoren.Service.Common;
using Calnoren.Service.Configuration;
using Calnoren.Service.Management;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.ServiceModel;

namespace Calnoren.Service.Application
{
  [ErrorHandlerBehavior, ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
  public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable
  {
    private readonly IBandwidthInfoConfigurationProvider _bandwidthSettingsProvider;
    private readonly IBandwidthService _bandwidthService;
    private readonly GlobalPropertiesEventBuilder _globalPropertiesEventBuilder;
    private readonly IEventTracker _eventTracker;
    private readonly IMetaEventTracker _metaEventTracker;
    private readonly IServiceDiagnostics _diagnostics;
    private readonly IDictionary<string, Type> _typeCache;
    /// <summary>
    /// The static constructor registers a data contract codec for GeneralSettingsData, and one for
    /// NetworkSettingsData used by _networkSettings.
    /// </summary>
    private readonly Valuable<GeneralSettingsData> _generalSettings;
    private readonly Valuable<NetworkSettingsData> _networkSettings;
    private readonly IConfigurationManager _configurationManager;
    private readonly UserSettingsManager _userSettingsManager;
    private readonly IReviewService _reviewService;
    private readonly IHelpService _helpService;
    private readonly ITicketService _ticketService;
    private readonly IServiceDiscoverer _serviceDiscoverer;
    private readonly Valuable<string> _virtualLocation;
    private string _preselectedVirtualLocation;
    /// <summary>
    /// Assigned once in the static constructor, after the module initializer has run.
    /// </summary>
    private static readonly NLog.ILogger Logger;
    /// <summary>
    /// Fixed at ten seconds by the static constructor.
    /// </summary>
    private static readonly TimeSpan NetworkAvailabilityTimeout;
    private readonly ManagementEventAsyncBroadcaster _eventsBroadcaster;
    private readonly RegistryDataContainer _rootRegistryDataContainer;
    private readonly RegistryDataContainer _registryDataContainer;
    private readonly IServiceRegistry _serviceRegistry;
    private readonly IServiceStateAggregatorInternal _serviceStateAggregator;
    private readonly PurchaseFacade _purchaseFacade;
    private readonly IUpsellRequestsManager _upsellRequestsManager;
    private readonly IChannelEvents _channelEvents;
    private readonly Valuable<Bool> _gdprPolicyAcceptedHolder;
    private readonly Valuable<string> _languageCodeIso2;
    private readonly Valuable<SubscriptionConfiguration> _subscriptionConfiguration;
    private readonly Valuable<TrafficStatisticsData> _trafficStatisticsProvider;
    private readonly Valuable<SubscriptionStatus> _subscriptionProvider;
    private readonly IValueProvider<string> _timeZone;
    private readonly IValueProvider<Bool> _isPaidOnly;
    private readonly IValueProvider<BundleState> _bundleState;
    private readonly IValueProvider<ClientState> _clientState;
    private readonly IProductInstance _productInstance;
    private readonly IIPAddressService _ipAddressService;
    private readonly IAppConfigService _appConfigService;
    private readonly IVpnSessionStatistic _vpnSessionStatistic;
    private readonly INetworkChangePropertiesProvider _networkChangePropertiesProvider;
    private readonly INetworkDiscoveryManager _networkDiscoveryManager;
    private readonly IUserStatus _userStatus;
    private readonly IGracefulChecker _gracefulChecker;
    private readonly AsyncLock _servicePowerEventsLock;
    private readonly AsyncLock _uiConnectedLock;
    private readonly BackendFactory _backendFactory;
    private readonly ILatencyService _latencyService;
    private readonly IServerLoadService _serverLoadService;
    private readonly IFirewall _netFilterSdkFirewall;
    private readonly IExperimentsDiscoverer _experimentsDiscoverer;
    private bool _wasConnectedBeforeSuspend;
    private long _disposeCounter;
    private readonly IFirstRunService _firstRunService;
    private readonly IAuthenticationService _authenticationService;
    private int _isSigningIn;
    private int _isSigningOut;
    /// <summary>
    /// Fixed at five seconds by the static constructor.
    /// </summary>
    private static readonly TimeSpan UiClientConnectTimeout;
    private readonly IVpnConnectionService _vpnConnectionService;
    private readonly INetworkChangeManager _networkChangeManager;
    private readonly Valuable<Bool> _isTrafficDiverted;
    private readonly Valuable<string> _protocol;
    private readonly Valuable<Bool> _wasConnected;
    private readonly Valuable<string> _quickLocations;
    private readonly Valuable<Bool> _wasSurveyMonkeyCompleted;

    /// <summary>
    /// Resolves the bandwidth service from the registry and hooks four of its events before
    /// returning it. Each handler reads _eventsBroadcaster when the event fires, so that field must
    /// be assigned before the service starts raising events, or the handler will throw.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IBandwidthService InitializeBandwidthService(IServiceRegistry serviceRegistry)
    {
        IBandwidthService instance = serviceRegistry.GetInstance<IBandwidthService>();
        instance.BandwidthEvent += HandleBandwidthEvent;
        instance.BandwidthStatusChanged += HandleBandwidthStatusChanged;
        instance.TrafficStatisticsChanged += HandleTrafficStatisticsChanged;
        instance.SpeedChanged += HandleSpeedChanged;
        return instance;
    }

    /// <summary>
    /// This and the three handlers below pass only the event's Value on to the broadcaster, leaving
    /// out the sender, so clients never see which service raised it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleBandwidthEvent(object sender, ValueEventArgs<BandwidthEvent> args)
    {
        _eventsBroadcaster.OnBandwidthEvent(args.Value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleBandwidthStatusChanged(object sender, ValueEventArgs<BandwidthStatus> args)
    {
        _eventsBroadcaster.OnBandwidthStatusChanged(args.Value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleTrafficStatisticsChanged(object sender, ValueEventArgs<UserTrafficStatistics[]> args)
    {
        _eventsBroadcaster.OnTrafficStatisticsChanged(args.Value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleSpeedChanged(object sender, ValueEventArgs<double> args)
    {
        _eventsBroadcaster.OnSpeedChanged(args.Value);
    }

    /// <summary>
    /// One event name, compared ordinally and so case-sensitively, is never tracked. Its properties
    /// go to the global-property builder and the method returns. Every other name goes to the event
    /// tracker with its properties unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TrackEvent(string eventName, IDictionary<string, object> properties)
    {
        if (string.Equals(eventName, ProtectedStrings.StringTable.Get(1488),
                StringComparison.Ordinal))
        {
            _globalPropertiesEventBuilder.AddGlobalProperties(properties);
            return;
        }
        _eventTracker.Track(eventName, properties);
    }

    /// <summary>
    /// Parses installer JSON into a dictionary and tracks one event from it. An entry under the
    /// name key is required, and if it is missing the raw JSON is logged as a warning and nothing
    /// is tracked. The properties entry is optional.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TrackInstallerEvent(string jsonString)
    {
        Dictionary<string, object> installerEvent = ObjectFormatter.FromJson<Dictionary<string, object>>(jsonString);
        object nameValue;
        string eventName;
        if (!installerEvent.TryGetValue(ProtectedStrings.StringTable.Get(1494),
                out nameValue))
        {
            Logger.Warn(ProtectedStrings.StringTable.Get(1508), jsonString);
            return;
        }
        // A name that is not a string, such as a number, becomes null through the cast, so the
        // empty-name check below rejects it the same way as an empty string.
        eventName = (nameValue as string);
        if (string.IsNullOrEmpty(eventName))
        {
            Logger.Warn(ProtectedStrings.StringTable.Get(1594), jsonString);
            return;
        }
        object propertiesValue;
        Dictionary<string, object> eventProperties;
        // If the properties value is missing or is not a Dictionary<string, object>, such as a
        // scalar, the event is still tracked, just with no properties.
        if (installerEvent.TryGetValue(ProtectedStrings.StringTable.Get(1686), out propertiesValue)
            && (eventProperties = propertiesValue as Dictionary<string, object>) != null)
        {
            _eventTracker.Track(eventName, eventProperties);
        }
        else
        {
            _eventTracker.Track(eventName);
        }
        // The trace is written only after an event was tracked, since both rejection paths return
        // early.
        Logger.Trace(ProtectedStrings.StringTable.Get(1710), jsonString);
    }

    /// <summary>
    /// Builds an app-start record and sends it through the meta tracker instead of the plain event
    /// tracker.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TrackAppStartEvent(IInstallInfoService installInfoService)
    {
        IAppStartEvent appStartEvent = DataContract.Create<IAppStartEvent>();
        appStartEvent.Reason = ProtectedStrings.StringTable.Get(1738);
        // The flags run in opposite directions. First is 0 on a first install and 1 otherwise,
        // while Graceful is 1 when the checker reports graceful.
        appStartEvent.First = (FirstRunService.IsFirstInstall ? 0 : 1);
        appStartEvent.Graceful = (_gracefulChecker.IsGraceful ? 1 : 0);
        appStartEvent.InstallationTime = Chrono.ToUnixTimeMilliseconds(installInfoService.InstallationTime);
        // TickCount is milliseconds since the system started, held in an int. It turns negative
        // after about 24.9 days of uptime.
        appStartEvent.Uptime = Environment.TickCount;
        appStartEvent.InternetExplorerVersion = BrowserVersion.InternetExplorer.ToString();
        appStartEvent.FrameworkVersion = GetFrameworkVersion();
        _metaEventTracker.Track<IAppStartEvent>(appStartEvent);
    }

    /// <summary>
    /// Reads the product version of the assembly that defines System.Object, which is the core
    /// runtime library. Any failure, for example an empty Location, is swallowed, and the caller
    /// gets an empty string instead of an exception.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string GetFrameworkVersion()
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(typeof(object).Assembly.Location).ProductVersion;
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Hooks the broadcaster's dispatch failures so that each one reaches HandleDispatchException
    /// below.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitializeDispatcherExceptionHandling(ManagementEventAsyncBroadcaster eventsBroadcaster)
    {
        eventsBroadcaster.DispatchException += HandleDispatchException;
    }

    /// <summary>
    /// A dispatch failure with no exception is ignored. ChannelTerminatedException and
    /// CommunicationObjectAbortedException mean the client on that channel is gone, so its Source
    /// is removed from _eventsBroadcaster, which is the field and not the sender, so no more events
    /// go to it. Any other exception is logged as an error and the target stays registered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDispatchException(object sender, DispatchExceptionEventArgs args)
    {
        Exception exception;
        if ((exception = args.Exception) != null)
        {
            if ((exception is ChannelTerminatedException) || (exception is CommunicationObjectAbortedException))
            {
                _eventsBroadcaster.RemoveTarget(args.Source);
                return;
            }
            Logger.Error(exception, ProtectedStrings.StringTable.Get(1756));
        }
    }

    /// <summary>
    /// Runs once, before the first instance or static use. The module initializer runs first, so
    /// the logger and codecs below are created only after it has finished. Registering the two
    /// settings codecs here means they exist before any constructor needs them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static ManagementChannelImpl()
    {
        ModuleInitialization.ModuleInitializer.Initialize();
        Logger = NLog.LogManager.GetCurrentClassLogger();
        NetworkAvailabilityTimeout = TimeSpan.FromSeconds(10.0);
        UiClientConnectTimeout = TimeSpan.FromSeconds(5.0);
        BitCodec.RegisterCodec<GeneralSettingsData>(DataContractCodec.Create<GeneralSettingsData>());
        BitCodec.RegisterCodec<NetworkSettingsData>(DataContractCodec.Create<NetworkSettingsData>());
    }
}
}
