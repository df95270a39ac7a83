/*
 * Runs the management channel's VPN operations end to end against in-process test doubles and
 * checks what each operation leaves behind. Each test gets a fresh channel from TestChannel.Create
 * and drives it through connect, disconnect, location, subscription, traffic and network calls. It
 * then checks the tunnel's records (StartedWith, StopReasons), persisted registry values and the
 * events a subscribed Recorder received. Most connection tests call EndFirstRun first, because
 * during first run Connect starts no tunnel. Static billing status and discovered locations are
 * reset in DisposeAsync, and private channel fields are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Service.Application;
using Calnoren.Service.Common;
using Calnoren.Service.Configuration;
using Foundation.Common;
using Foundation.Common.Networking;
using Calnoren.Service.Management;
using Foundation.Vpn.Sdk;
using Foundation.Common.Data;
using Foundation.Common.NotificationChannel;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Premium;
using Foundation.Vpn;
using Foundation.Vpn.Authorization;
using Foundation.Vpn.BandwidthLimit;
using Foundation.Vpn.Common;
using Foundation.Vpn.Networking;
using Foundation.Vpn.ServiceDiscovery;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit builds a new instance per test and calls InitializeAsync before and DisposeAsync after
    /// it, so the fields below never carry over between tests.
    /// </summary>
    public sealed class VpnTests : IAsyncLifetime
    {
        /// <summary>
        /// The channel under test, created in InitializeAsync and closed in DisposeAsync.
        /// </summary>
        private ManagementChannelImpl _channel;
        /// <summary>
        /// Stays null until ConnectClient runs, so any test that asserts on events must subscribe
        /// first or Got throws a NullReferenceException.
        /// </summary>
        private Recorder<IManagementEvents> _client;

        /// <summary>
        /// Static tunnel double: StartedWith collects the options of each start and StopReasons the
        /// reason string of each stop attempt.
        /// </summary>
        private VpnTunnel Tunnel => VpnTunnel.Current;

        public Task InitializeAsync()
        {
            _channel = TestChannel.Create();
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            // Billing status is static, so a subscription set by one test would otherwise still
            // apply in the next.
            BillingBackend.Instance.SetStatus(null, null);
            // Discovered locations are also static and would leak into the location tests.
            InMemoryServiceDiscoverer.Clear();
            await TestChannel.Close(_channel);
        }

        /// <summary>The client subscribes as Subscribe does over WCF: its callback joins the channel.</summary>
        private void ConnectClient() => _client = TestChannel.Subscribe(_channel);

        /// <summary>The client ends its onboarding.</summary>
        private Task EndFirstRun() => _channel.SetClientState(new ClientState(false));

        [Fact]
        public async Task AdapterCollisionTakesFirstFreeAddressAndConfigUpdateReplacesOnlyTheInterface()
        {
            // GetField returns null when the private field is renamed, so the following GetValue
            // would throw and the test fails before asserting anything.
            var registry = (IServiceRegistry) typeof(ManagementChannelImpl).GetField("_serviceRegistry", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_channel);
            // Binds to the persisted current interface configuration, so stored.Value reads what
            // the channel wrote, with VpnInterfaceConfiguration.Default when nothing is stored.
            var stored = new RegistryDataContainer(RegistryKeys.DirectorySubscriberFull).Open("Fx")
                .CreateDataContractValuable(Calnoren.Service.StorageNames.CurrentConfiguration, VpnInterfaceConfiguration.Default);
            // One connect and disconnect put the stored configuration in use before the adapter
            // failure is broadcast.
            await EndFirstRun();
            await _channel.Connect(VpnProtocols.IpSec, ConnectionReason.User);
            await _channel.Disconnect(ConnectionReason.User);

            ((ManagementEventAsyncBroadcaster) registry.GetInstance<IManagementEventDispatcher>()).OnNetworkEvent(
                new NetworkEventArgs { Event = NetworkEvent.FailedToConnect, FailedState = ConnectionFailedState.CannotCreateVirtualAdapter });
            // A CannotCreateVirtualAdapter failure event marks the stored configuration as
            // colliding.
            Assert.True(stored.Value.Collision);
            // Only the MTU changes here, and the asserts that follow show that collision flag and
            // local address survive the update.
            await ((InterfaceConfigDiscoverer) registry.GetInstance<IInterfaceConfigDiscoverer>()).Update(new InterfaceConfig { Mtu = 1280 });
            Assert.Equal(1280, stored.Value.InterfaceConfig.Mtu);
            Assert.True(stored.Value.Collision);
            Assert.Equal(VpnInterfaceConfiguration.Default.LocalAddress, stored.Value.LocalAddress);

            // The next connect clears the collision both in the options it starts with and in
            // storage, and here the chosen local address is still the default one.
            await _channel.Connect(VpnProtocols.IpSec, ConnectionReason.User);
            var used = Tunnel.StartedWith.Last().InterfaceConfiguration;
            Assert.False(used.Collision);
            Assert.Equal(VpnInterfaceConfiguration.Default.LocalAddress, used.LocalAddress);
            Assert.False(stored.Value.Collision);
        }

        /// <summary>
        /// Carries APPLICATION_SHUTDOWN_HR as its HResult, which lets a failing stop be recognised
        /// as a shutdown case rather than an ordinary error.
        /// </summary>
        private sealed class ShutdownException : InvalidOperationException
        {
            public ShutdownException() { HResult = Constants.APPLICATION_SHUTDOWN_HR; }
        }

        [Fact]
        public async Task FailedDisconnectRestoresTheFlagAndAShutdownFailureIsIgnored()
        {
            // The WasConnected flag defaults to false and becomes true once a connection is made.
            var wasConnected = new RegistryDataContainer(RegistryKeys.DirectorySubscriberFull).Open(RegistryKeys.ManagementChannel).CreateValuable(Keys.WasConnected, Bool.False);
            await EndFirstRun();
            await _channel.ConnectTo(VpnProtocols.IpSec, "de", ConnectionReason.User);
            Assert.True(wasConnected.Value);

            // An ordinary stop failure reaches the caller, and the flag stays true because the
            // disconnect did not happen.
            Tunnel.FailNextStop(new InvalidOperationException("busy"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => _channel.Disconnect(ConnectionReason.User));
            Assert.True(wasConnected.Value);

            // A failure with the shutdown HResult is not thrown, and both failed stops still
            // appear in StopReasons with reason "user".
            Tunnel.FailNextStop(new ShutdownException());
            await _channel.Disconnect(ConnectionReason.User);
            Assert.Equal(new[] { "user", "user" }, Tunnel.StopReasons);
        }

        /// <summary>
        /// Each case runs the same broken-connection path, once for a free account and once for a
        /// premium one.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task NetworkEventRevertsTheNetFilterOnlyForAPaidSubscription(bool paid)
        {
            var root = new RegistryDataContainer(RegistryKeys.DirectorySubscriberFull);
            // Start with the net filter flag on so that any change made by the event handling can
            // be seen.
            root.TryWrite(Calnoren.Service.StorageNames.ManagementServiceUseNetFilterSdkKey, true);
            if (paid)
            {
                // Registers the account and an enabled Premium package before signing in, so the
                // channel sees a paid subscription.
                SignInBackend.Instance.AddAccount("vpn-paid", "pw");
                BillingBackend.Instance.SetStatus("vpn-paid", new SubscriptionStatus { Packages = new[] { new Package { Id = PackageId.Premium, Status = PackageStatus.Enabled } } });
                await _channel.SignIn(new SignInInfo { UserName = "vpn-paid", Password = "pw" });
            }
            try
            {
                await EndFirstRun();
                await _channel.ConnectTo(VpnProtocols.IpSec, "de", ConnectionReason.User);
                Tunnel.RaiseConnectionBroken();
                // The broken-connection handling completes asynchronously, so the registry is read
                // only after a pause. Paid is true: the flag expected is false. Paid is false: it
                // stays true.
                await Task.Delay(500);
                Assert.Equal(!paid, root.Read(Calnoren.Service.StorageNames.ManagementServiceUseNetFilterSdkKey, false));
            }
            finally
            {
                // Subscription.Version is global, so it goes back to Free even when an assert
                // above fails.
                Subscription.Version = SubscriptionVersion.Free;
            }
        }

        [Fact]
        public async Task ConnectSkipsDuringFirstRunThenConnectsWithGeneralSettings()
        {
            ConnectClient();
            // The client has not ended first run, so Connect returns without starting the tunnel.
            await _channel.Connect(VpnProtocols.IpSec, ConnectionReason.User);
            Assert.Empty(Tunnel.StartedWith);

            await EndFirstRun();
            // PreventIPLeak set here is expected to arrive as PreventIPLeaks in the start options.
            _channel.SetGeneralSettings(new GeneralSettingsData { PreventIPLeak = true });
            await _channel.Connect(VpnProtocols.OpenVpn, ConnectionReason.User);

            var options = Tunnel.StartedWith.Single();
            // Connect takes no location, so the start uses VpnLocation.Default.Code.
            Assert.Equal((VpnProtocols.OpenVpn, VpnLocation.Default.Code, true), (options.Protocol, options.Location, options.PreventIPLeaks));
            Assert.Equal(VpnInterfaceConfiguration.Default.LocalAddress, options.InterfaceConfiguration.LocalAddress);
            Assert.Equal(ConnectionState.Connected, _channel.GetConnectionState());
            // Got reports whether the recorder saw a matching call, here the state change to
            // Connected.
            Assert.True(await _client.Got<ConnectionState>(nameof(IManagementEvents.OnConnectionStateChanged), s => s == ConnectionState.Connected));
        }

        /// <summary>
        /// The adapter status at failure time decides the FailedState of the broadcast event, and a
        /// healthy adapter gives None.
        /// </summary>
        [Theory]
        [InlineData(NetworkAdapterStatus.AdapterNotFound, ConnectionFailedState.AdapterNotFound)]
        [InlineData(NetworkAdapterStatus.Corrupted, ConnectionFailedState.DriverCorrupted)]
        [InlineData(NetworkAdapterStatus.Ok, ConnectionFailedState.None)]
        public async Task FailedConnectIsNetworkEventAndFault(NetworkAdapterStatus adapter, ConnectionFailedState expected)
        {
            ConnectClient();
            await EndFirstRun();
            Tunnel.AdapterStatus = adapter;
            // Makes the next start throw, which reaches the client as a FaultException of
            // GenericOperationFault and is also broadcast as FailedToConnect.
            Tunnel.FailNextStart(new IOException("no route"));

            await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => _channel.ConnectTo(VpnProtocols.IpSec, "de", ConnectionReason.User));

            Assert.True(await _client.Got<NetworkEventArgs>(nameof(IManagementEvents.OnNetworkEvent), e => e.Event == NetworkEvent.FailedToConnect && e.FailedState == expected));
            Assert.Equal(ConnectionState.Disconnected, _channel.GetConnectionState());
        }

        /// <summary>
        /// HotKey keeps its own stop source, while OftenForgot is reported to the tunnel as a user
        /// stop.
        /// </summary>
        [Theory]
        [InlineData(ConnectionReason.HotKey, Constants.ConnectionSourceHotKey)]
        [InlineData(ConnectionReason.OftenForgot, Constants.ConnectionSourceUser)]
        public async Task DisconnectMapsReason(ConnectionReason reason, string source)
        {
            await EndFirstRun();
            await _channel.ConnectTo(VpnProtocols.IpSec, "de", ConnectionReason.User);

            await _channel.Disconnect(reason);

            Assert.Equal(source, Tunnel.StopReasons.Last());
            Assert.Equal(ConnectionState.Disconnected, _channel.GetConnectionState());
        }

        [Fact]
        public async Task ProtocolsAndSuggestion()
        {
            // With nothing discovered, the full protocol set is supported and IpSec is suggested.
            Assert.Equal(VpnProtocols.All, _channel.GetSupportedVpnProtocols());
            Assert.Equal(VpnProtocols.IpSec, await _channel.SuggestVpnProtocol());
        }

        [Theory]
        [InlineData(nameof(VpnTunnel.RaiseConnectionBroken), NetworkEvent.Broken)]
        [InlineData(nameof(VpnTunnel.RaiseUnexpectedDeceased), NetworkEvent.Broken)]
        [InlineData(nameof(VpnTunnel.RaiseFailedToConnect), NetworkEvent.FailedToConnect)]
        public async Task SessionEventsAreBroadcast(string raise, NetworkEvent expected)
        {
            ConnectClient();
            await EndFirstRun();
            await _channel.ConnectTo(VpnProtocols.IpSec, "de", ConnectionReason.User);

            // Calls the tunnel's raise method by name; nameof in the InlineData keeps these names
            // tied to real methods.
            typeof(VpnTunnel).GetMethod(raise).Invoke(Tunnel, null);

            Assert.True(await _client.Got<NetworkEventArgs>(nameof(IManagementEvents.OnNetworkEvent), e => e.Event == expected));
            Assert.Equal(ConnectionState.Disconnected, _channel.GetConnectionState());
        }

        [Fact]
        public async Task VirtualLocationsComeFromDiscovery()
        {
            // Before discovery has any entries only the default code is available.
            Assert.Equal(new[] { VpnLocation.Default.Code }, await _channel.GetAvailableVirtualLocations());
            InMemoryServiceDiscoverer.AddLocation("de", "Germany", 0.25);
            InMemoryServiceDiscoverer.AddLocation("us", "United States", 0.5);

            // GetVirtualLocations flattens each location into code then name, in the order they
            // were added.
            Assert.Equal(new[] { "de", "Germany", "us", "United States" }, await _channel.GetVirtualLocations());
            // A failed discovery query falls back to the default code, and the next query succeeds
            // again with both codes.
            InMemoryServiceDiscoverer.FailNextQuery(new TimeoutException());
            Assert.Equal(new[] { VpnLocation.Default.Code }, await _channel.GetVirtualLocations());
            Assert.Equal(new[] { "de", "us" }, await _channel.GetAvailableVirtualLocations());
            await _channel.SetVirtualLocation("us");
            Assert.Equal("us", await _channel.GetVirtualLocation());
            // The load of the selected location "us", which was added as 0.5.
            Assert.Equal(0.5, await _channel.GetServerLoad());
        }

        [Fact]
        public async Task DefaultLocationLoadIsTheLowestDiscovered()
        {
            // With no location discovered there is no load to pick, so the lookup throws
            // KeyNotFoundException.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => _channel.GetServerLoad());
            InMemoryServiceDiscoverer.AddLocation("us", "United States", 0.5);
            InMemoryServiceDiscoverer.AddLocation("de", "Germany", 0.25);

            // The lowest discovered load wins whatever the order of adding: min(0.5, 0.25) gives
            // 0.25.
            Assert.Equal(0.25, await _channel.GetServerLoad());
        }

        [Fact]
        public async Task SetVirtualLocationReconnectsWithStoredProtocol()
        {
            ConnectClient();
            await EndFirstRun();
            await _channel.ConnectTo(VpnProtocols.WireGuard, "us", ConnectionReason.User);

            // Setting the default code, upper-cased, starts no new tunnel, so StartedWith still
            // holds only the first connect.
            await _channel.SetVirtualLocation(VpnLocation.Default.Code.ToUpperInvariant());
            Assert.Single(Tunnel.StartedWith);

            await _channel.SetVirtualLocation("de");
            var options = Tunnel.StartedWith.Last();
            // The move to "de" restarts with WireGuard, the protocol stored from the first
            // connect, giving two starts in total.
            Assert.Equal((2, VpnProtocols.WireGuard, "de"), (Tunnel.StartedWith.Count, options.Protocol, options.Location));
            Assert.True(await _client.Got<string>(nameof(IManagementEvents.OnVirtualLocationChanged), l => l == "de"));

            // A null location falls back to the preselected "us", which is both reported and used
            // for the restart.
            await _channel.PreselectVirtualLocation("us");
            await _channel.SetVirtualLocation(null);
            Assert.Equal(("us", "us"), (await _channel.GetVirtualLocation(), Tunnel.StartedWith.Last().Location));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task SubscriptionChangeMovesLocationAndExpiryEndsPaidOnlyConnection(bool paidOnly)
        {
            ConnectClient();
            await EndFirstRun();
            await _channel.ConnectTo(VpnProtocols.IpSec, "us", ConnectionReason.User);
            // An enabled Premium package that expires tomorrow counts as an active subscription.
            var premium = new Package { Id = PackageId.Premium, Status = PackageStatus.Enabled, Expires = DateTimeOffset.UtcNow.AddDays(1) };
            BillingBackend.Instance.SetStatus(null, new SubscriptionStatus { Packages = new[] { premium } });
            await _channel.PreselectVirtualLocation("de");
            await _channel.QuerySubscription(true);
            // Until polls the condition; the reconnect to the preselected "de" runs asynchronously
            // after the subscription query.
            Assert.True(await TestChannel.Until(() => Tunnel.StartedWith.Count == 2 && _channel.GetConnectionState() == ConnectionState.Connected));
            Assert.Equal("de", Tunnel.StartedWith.Last().Location);

            // The paid-only flag is written straight to the registry as the string "True" or
            // "False".
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryKeys.DirectorySubscriberFull + "\\" + RegistryKeys.ManagementChannel))
                key.SetValue("Subscription.isPaidOnly", paidOnly.ToString());
            // Moving the expiry into the past turns the same package into an expired one.
            premium.Expires = DateTimeOffset.UtcNow.AddDays(-1);
            BillingBackend.Instance.SetStatus(null, new SubscriptionStatus { Packages = new[] { premium } });
            await _channel.QuerySubscription(true);

            // Paid-only: the connection ends; otherwise it moves to the default location.
            Assert.True(await TestChannel.Until(() => paidOnly
                ? Tunnel.StopReasons.Contains("reason_sub_expired") && _channel.GetConnectionState() == ConnectionState.Disconnected
                : Tunnel.StartedWith.Count == 3 && Tunnel.StartedWith.Last().Location == VpnLocation.Default.Code));
            // In both branches the selected location ends up as the default code.
            Assert.Equal(VpnLocation.Default.Code, await _channel.GetVirtualLocation());
        }

        [Fact]
        public async Task TrafficIsReportedAndBroadcast()
        {
            ConnectClient();
            // AddTraffic(100, 20) appears as RX 100 and TX 20 in the reported bandwidth data.
            Tunnel.AddTraffic(100, 20);
            var data = await _channel.GetBandwidthData();
            Assert.Equal((100L, 20L), (data.RX, data.TX));
            Assert.True(await _client.Got<BandwidthData>(nameof(IManagementEvents.OnBandwidthDataChanged), d => d.RX == 100));

            // 500 units over 2 seconds is reported as a speed of 500 / 2 = 250.
            BandwidthService.Current.ReportTraffic("laptop", 500, TimeSpan.FromSeconds(2));
            var device = (await _channel.GetUserTraffics()).Single();
            Assert.Equal(("laptop", 500L), (device.DeviceKey, device.Traffic));
            Assert.True(await _client.Got<double>(nameof(IManagementEvents.OnSpeedChanged), s => s == 250));
            Assert.True(await _client.Got(nameof(IManagementEvents.OnTrafficStatisticsChanged)));
            Assert.Equal("laptop", (await _channel.GetUserTrafficStatistics()).Single().DeviceKey);
            Assert.Equal("laptop", (await _channel.GetUserBandwidthUsage()).Single().DeviceKey);
        }

        [Fact]
        public async Task NetworkInformationFollowsFirstRunAndClient()
        {
            // Read by reflection, so renaming the private field breaks this test at runtime.
            var provider = (INetworkChangePropertiesProvider) typeof(ManagementChannelImpl).GetField("_networkChangePropertiesProvider", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_channel);
            var network = new NetworkDiscoveryManager();
            // Before first run ends and with no client subscribed, the address is empty and the
            // provider stays disabled.
            Assert.Equal(string.Empty, await _channel.GetIPv4Address());
            Assert.False(provider.IsEnabled);

            await EndFirstRun();
            ConnectClient();
            // The expected values come from a separate NetworkDiscoveryManager, so they match
            // whatever this machine currently reports.
            Assert.Equal(network.IPv4Address, await _channel.GetIPv4Address());
            Assert.Equal(network.IsConnectedToInternet, await _channel.GetIsInternetConnected());
            Assert.True(provider.IsEnabled);

            // The stand-in raises NetworkChanged when this machine's addresses change, as the real one does.
            var changes = typeof(ManagementChannelImpl).GetField("_networkChangeManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_channel);
            ((Delegate) changes.GetType().GetField(nameof(INetworkChangeManager.NetworkChanged), BindingFlags.NonPublic | BindingFlags.Instance).GetValue(changes)).DynamicInvoke(changes, EventArgs.Empty);
            // Invoking the private NetworkChanged delegate directly fires the change without a
            // real network change, and the client should get OnNetworkChanged.
            Assert.True(await _client.Got(nameof(IManagementEvents.OnNetworkChanged)));
        }

        [Fact]
        public async Task LatencyIsMeasuredOnLoopback()
        {
            // Latency stays zero until UpdateLatency has measured once.
            Assert.Equal(TimeSpan.Zero, _channel.GetCurrentLatency());
            await _channel.UpdateLatency();
            Assert.True(_channel.GetCurrentLatency() > TimeSpan.Zero);
        }

        [Fact]
        public async Task QuickProtectConnectsToTheStoredQuickLocation()
        {
            // With no quick location stored, the list holds one empty string.
            Assert.Equal(new[] { string.Empty }, await _channel.GetQuickLocations());
            Assert.True(await _channel.UpdateQuickLocations("de"));
            Assert.Equal(new[] { "de" }, await _channel.GetQuickLocations());
            await EndFirstRun();
            await _channel.ConnectTo(VpnProtocols.WireGuard, "us", ConnectionReason.User);
            // Quick protect keeps the protocol of the last connect (WireGuard) and switches only
            // the location to "de".
            Assert.True(await _channel.StartQuickProtect((await _channel.GetQuickLocations())[0]));
            Assert.Equal((VpnProtocols.WireGuard, "de"), (Tunnel.StartedWith.Last().Protocol, Tunnel.StartedWith.Last().Location));
            Tunnel.FailNextStart(new IOException("no route"));
            // A failed start surfaces from StartQuickProtect as the same fault that ConnectTo
            // throws.
            await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => _channel.StartQuickProtect("de"));
            Assert.Equal(string.Empty, await _channel.GetActiveAdapterSSID());
        }
    }
}
