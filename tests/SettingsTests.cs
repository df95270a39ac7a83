/*
 * Exercises the management channel's settings, configuration, state and first-run operations by
 * calling ManagementChannelImpl directly rather than over WCF. With runs a body on a channel and
 * always closes it, and WithSync wraps a synchronous body. Restart closes a channel, runs an
 * optional step while it is down and builds a new one, so tests can check what survives. Private
 * and Resolve reach private fields, private methods and the channel's service registry. Root and
 * Stored read and write the registry directly, to seed values or to check what was stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using Calnoren.Service;
using Calnoren.Service.Application;
using Calnoren.Service.Common;
using Calnoren.Service.Configuration;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Premium;
using Foundation.Vpn;
using Foundation.Vpn.Common;
using Foundation.Vpn.Authorization;
using Foundation.Vpn.Firewall;
using Foundation.Vpn.Networking;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Security;
using Xunit;

namespace Tests
{
    /// <summary>Settings, configuration and state jobs through the channel, on the emptied test registry key.</summary>
    public sealed class SettingsTests
    {
        /// <summary>
        /// A new container is built on each access; Stored is the management-channel subkey of
        /// Root.
        /// </summary>
        private static IDataContainer Root => new RegistryDataContainer(RegistryKeys.DirectorySubscriberFull);
        private static IDataContainer Stored => Root.Open(RegistryKeys.ManagementChannel);

        private static async Task With(Func<ManagementChannelImpl, Task> body, ManagementChannelImpl channel = null)
        {
            // A supplied channel lets a test continue on one made by Restart; otherwise a fresh
            // test channel is created.
            channel = channel ?? TestChannel.Create();
            try { await body(channel); }
            finally { await TestChannel.Close(channel); }
        }

        private static Task WithSync(Action<ManagementChannelImpl> body, ManagementChannelImpl channel = null)
            => With(c => { body(c); return Task.CompletedTask; }, channel);

        private static async Task<ManagementChannelImpl> Restart(ManagementChannelImpl channel, Action whileStopped = null)
        {
            await TestChannel.Close(channel);
            // Runs after the old channel is closed and before the new one is built, so values
            // written here are present at start-up.
            whileStopped?.Invoke();
            // Built directly with a fresh events behavior instead of through TestChannel.
            return new ManagementChannelImpl(new ChannelEventsBehavior());
        }

        /// <summary>
        /// With no arguments, name is a field to read; with arguments, it is a method to invoke. A
        /// parameterless private method therefore cannot be called this way.
        /// </summary>
        private static object Private(ManagementChannelImpl channel, string name, params object[] args) => args.Length == 0
            ? typeof(ManagementChannelImpl).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(channel)
            : typeof(ManagementChannelImpl).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(channel, args);

        private static T Resolve<T>(ManagementChannelImpl channel) => ((IServiceRegistry) Private(channel, "_serviceRegistry")).GetInstance<T>();

        [Theory]
        [InlineData(true, true, new[] { "a.exe" })]
        [InlineData(false, false, new string[0])]
        public async Task GeneralSettingsAreStoredAndReachTheFirewallAtOnce(bool preventLeak, bool bypass, string[] bypassed)
        {
            var channel = TestChannel.Create();
            // The process list mixes an active entry, an inactive entry and a null one.
            channel.SetGeneralSettings(new GeneralSettingsData
            {
                PreventIPLeak = preventLeak, BypassDomains = bypass, RunOnWindowsLaunch = false,
                BypassDomainsList = new List<BypassDomain> { new BypassDomain { Domain = "example.com", IsActive = true } },
                BypassProcessesList = new List<BypassProcess> { new BypassProcess { Process = "a.exe", IsActive = true }, new BypassProcess { Process = "b.exe" }, null }
            });
            var firewall = Resolve<IFirewall>(channel);
            Assert.Equal(preventLeak, firewall.PreventIpLeak);
            // The firewall takes only the active process, and only in the row where both flags are
            // set; the change applies without a restart.
            Assert.Equal(bypassed, firewall.BypassProcesses);
            await WithSync(c =>
            {
                var stored = c.GetGeneralSettings();
                Assert.Equal((preventLeak, bypass, false), (stored.PreventIPLeak, stored.BypassDomains, stored.RunOnWindowsLaunch));
                // After a restart both named processes are stored, active or not, and the null
                // entry is gone.
                Assert.Equal(new[] { "a.exe", "b.exe" }, stored.BypassProcessesList.Select(p => p.Process));
                Assert.Equal("example.com", stored.BypassDomainsList.Single().Domain);
            }, await Restart(channel));
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public Task NetworkSettingsAreStoredAndSetTheAutoOnFlagsButNeverIsEnabled(bool safe, bool other) => WithSync(channel =>
        {
            var provider = (INetworkChangePropertiesProvider) Private(channel, "_networkChangePropertiesProvider");
            // Preset to true to show that saving network settings leaves IsEnabled alone.
            provider.IsEnabled = true;
            channel.SetNetworkSettings(new NetworkSettingsData { AutoOn = new AutoOnSettings { SafeWifiHotspots = safe, Other = other } });
            var autoOn = channel.GetNetworkSettings().AutoOn;
            // The unsafe-hotspot flag was never set, so it reads false in both rows.
            Assert.Equal((safe, false, other), (autoOn.SafeWifiHotspots, autoOn.UnsafeWifiHotspots, autoOn.Other));
            Assert.Equal((true, safe, false, other), (provider.IsEnabled, provider.TurnOnForSafeHotspots, provider.TurnOnForUnsafeHotspots, provider.TurnOnForOtherNetworks));
        });

        /// <summary>Each update operation turns a mistake into a fault naming the operation; nothing is written.</summary>
        [Theory]
        [InlineData("SetGeneralSettings")]
        [InlineData("SetNetworkSettings")]
        [InlineData("UpdateAdvancedConfiguration")]
        [InlineData("UpdateUserSettings")]
        public Task MistakeComesBackAsFaultOfTheOperation(string operation) => WithSync(channel =>
        {
            Action call = operation switch
            {
                "SetGeneralSettings" => () => channel.SetGeneralSettings(null),
                "SetNetworkSettings" => () => channel.SetNetworkSettings(null),
                "UpdateAdvancedConfiguration" => () => channel.UpdateAdvancedConfiguration(new[]
                {
                    new ConfigurablePropertyMetadata { Name = nameof(Option.KillSwitch), Value = true },
                    new ConfigurablePropertyMetadata { Scope = typeof(ApplicationOptions).FullName, Name = "NoSuchOption", Value = true }
                }),
                _ => () => channel.UpdateUserSettings(null),
            };
            Assert.Equal(operation, Assert.Throws<FaultException<GenericOperationFault>>(call).Detail.Operation);
            // Every advanced option is still false and PreventIPLeak is unset, so the failed call
            // wrote nothing.
            Assert.All(channel.GetAdvancedConfiguration(), p => Assert.Equal(false, p.Value));
            Assert.False(channel.GetGeneralSettings().PreventIPLeak);
        });

        [Fact]
        public Task AdvancedConfigurationListsTheOptionsAndStoresUpdates() => With(async channel =>
        {
            // Options are listed in the order of ApplicationOptions.All, which also fixes the
            // order checked below.
            Assert.Equal(ApplicationOptions.All.Select(o => o.ToString()), channel.GetAdvancedConfiguration().Select(p => p.Name));
            channel.UpdateAdvancedConfiguration(new[]
            {
                new ConfigurablePropertyMetadata { Scope = typeof(ApplicationOptions).FullName, Name = nameof(Option.KillSwitch), Value = true },
                new ConfigurablePropertyMetadata { Name = nameof(Option.StealthMode), Value = "True" }
            });
            Assert.Equal(new[] { "StealthMode", "KillSwitch" }, channel.GetAdvancedConfiguration().Where(p => Equals(p.Value, true)).Select(p => p.Name));
            var state = await ((IManagementChannel) channel).GetState();
            // The state reports both stored options, while net filter stays off.
            Assert.Equal((true, true, false), (state.UseKillSwitch, state.UseStealthMode, state.UseNetFilter));
        });

        [Fact]
        public Task UserSettingsReachTheirOwnersAndServiceStatesFollow() => WithSync(channel =>
        {
            var unknown = Guid.NewGuid();
            channel.UpdateUserSettings(new[]
            {
                new KeyedValueMetadata { Key = UserSettingKeys.BlockFilter, Value = true },
                new KeyedValueMetadata { Key = UserSettingKeys.PreventIpLeak, Value = "true" }
            });
            // The unknown key in the middle is left out of the result, so only two values come
            // back.
            Assert.Equal(new object[] { true, true }, channel.QueryUserSettings(new[] { UserSettingKeys.PreventIpLeak, unknown, UserSettingKeys.BlockFilter }).Select(m => m.Value));
            // The user setting reaches the general settings too.
            Assert.True(channel.GetGeneralSettings().PreventIPLeak);
            Root.TryWrite("VpnDiagnostics", true);
            var states = channel.QueryServiceState(new[] { ServiceStateKey.IsBlockFilterEnabled, ServiceStateKey.IsFirewallEnabled, ServiceStateKey.IsPrimaryInterfaceValid, unknown });
            // Unlike QueryUserSettings, an unknown state key still yields an entry, with a null
            // value.
            Assert.Equal(new object[] { true, false, true, null }, states.Select(s => s.Value));
        });

        [Fact]
        public Task CanBypassProcessesIsTheFirewallsIsEnabled() => WithSync(channel =>
        {
            // Stays false until the firewall reports its driver installed; only the concrete
            // firewall type exposes that switch.
            Assert.False(channel.CanBypassProcesses());
            ((NetFilterSdkFirewall) Resolve<IFirewall>(channel)).SetDriverInstalled(true);
            Assert.True(channel.CanBypassProcesses());
        });

        [Fact]
        public Task GdprAcceptanceIsStoredWithdrawnAndBroadcast() => With(async channel =>
        {
            var client = TestChannel.Subscribe(channel);
            Assert.False(await channel.GetGdprPolicyAccepted());
            await channel.AcceptGdprPolicy(true);
            Assert.True(await channel.GetGdprPolicyAccepted());
            // Each change is pushed to the subscribed client with the new value.
            Assert.True(await client.Got<Bool>("OnGdprPolicyAcceptedChanged", v => v));
            await channel.AcceptGdprPolicy(false);
            Assert.False(await channel.GetGdprPolicyAccepted());
            Assert.True(await client.Got<Bool>("OnGdprPolicyAcceptedChanged", v => !v));
        });

        [Theory]
        [InlineData("de", "de")]
        [InlineData("xx-nowhere", "fr")]
        public Task LocalizationIsStoredAndSetsTheReplyLanguageWhenKnown(string code, string culture) => With(async channel =>
        {
            // The known preset lets the unknown-code row show that the culture is left unchanged.
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("fr");
            await channel.UpdateCurrentLocalization(code);
            // de is applied, while the unknown code leaves fr in place.
            Assert.Equal(culture, CultureInfo.DefaultThreadCurrentUICulture.Name);
            // The code is stored as given, whether it is known or not.
            Assert.Equal(code, Stored.Read(RegistryKeys.LanguageCodeIso2, string.Empty));
            // The default UI culture is process-wide, so it is reset for other tests.
            CultureInfo.DefaultThreadCurrentUICulture = null;
        });

        [Fact]
        public Task StateOfTheServiceRoundTripsThroughTheBundleState() => With(async channel =>
        {
            // Nothing is stored yet, so the bundle state has no virtual location.
            Assert.Null((await channel.GetBundleState()).VirtualLocation);
            var state = await ((IManagementChannel) channel).GetState();
            // Defaults: the default location, disconnected, and no major update.
            Assert.Equal((VpnLocation.Default.Code, ConnectionState.Disconnected, false), (state.VirtualLocation, state.VpnState, state.IsMajorUpdateAvailable));
            Assert.EndsWith("vpn.log", state.VpnLogPath);
            state.NetworkNames = new[] { "wifi", "ethernet" };
            state.AppOptimizationMode = "gaming";
            Assert.True(await channel.SetBundleState(state));
            var back = await channel.GetBundleState();
            // The round trip is compared through ToString and, separately, through the network
            // names.
            Assert.Equal(state.ToString(), back.ToString());
            Assert.Equal(new[] { "wifi", "ethernet" }, back.NetworkNames);
        });

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public Task ClientStateKeepsTheFirstRunFlagAndNamesTheCategories(bool premium) => With(async channel =>
        {
            if (premium)
            {
                // Registers an account whose premium package is enabled, then signs in with it.
                SignInBackend.Instance.AddAccount("settings", "pw");
                BillingBackend.Instance.SetStatus("settings", new SubscriptionStatus
                {
                    Subscription = new Subscription { Plan = "monthly" },
                    Packages = new[] { new Package { Id = PackageId.Premium, Status = PackageStatus.Enabled } }
                });
                await channel.SignIn(new SignInInfo { UserName = "settings", Password = "pw" });
            }
            // A fresh key starts with the first-run flag set; SetClientState then toggles it
            // either way.
            Assert.True((await channel.GetClientState()).IsFirstRun);
            await channel.SetClientState(new ClientState(false));
            Assert.False((await channel.GetClientState()).IsFirstRun);
            await channel.SetClientState(new ClientState(true));
            Assert.True((await channel.GetClientState()).IsFirstRun);
            var categories = await ((IManagementChannel) channel).GetClientState();
            // The expanded and premium categories follow the premium sign-in; the advanced
            // category is available in both rows.
            Assert.Equal((true, premium, premium, true), (categories.IsFirstRun, categories.IsExpanded, categories.IsPremiumCategoryAvailable, categories.IsAdvancedCategoryAvailable));
        });

        /// <summary>
        /// Rows: the experiment's name alone enables it. In a semicolon list, in any letter case
        /// with =true, it is also enabled. =false disables it, and with nothing stored it is off.
        /// </summary>
        [Theory]
        [InlineData("Win5593NewOnBoarding", true)]
        [InlineData("Other; win5593newonboarding=true", true)]
        [InlineData("Win5593NewOnBoarding=false", false)]
        [InlineData(null, false)]
        public Task ExperimentsAreReadFromTheStoredValue(string stored, bool onBoarding) => With(async channel =>
        {
            if (stored != null) Stored.TryWrite(ExperimentsDiscoverer.ExperimentsKey, stored);
            // The concrete method and the interface method must agree.
            Assert.Equal(onBoarding, (await channel.GetExperiments()).Win5593NewOnBoarding);
            Assert.Equal(onBoarding, (await ((IManagementChannel) channel).GetClientExperiments()).Win5593NewOnBoarding);
        });

        [Fact]
        public async Task FirstRunFollowsTheInstallAndTheStoredFlag()
        {
            (bool, bool, bool) Flags(IFirstRunService f) => (f.IsFirstInstall, f.IsFirstUpdate, f.IsFirstRun);
            async Task<(FirstRunFlag, bool)> State(ManagementChannelImpl c) { var state = await c.GetFirstRunState(); return (state.FirstRunFlag, state.IsCompleted); }
            var channel = TestChannel.Create();
            await channel.FirstRunService.WaitUntilFirstRunCheckCompleted();
            // A fresh key gives a first install and a first run, not an update.
            Assert.Equal((true, false, true), Flags(channel.FirstRunService));
            Assert.Equal((FirstRunFlag.AppRunStateFirst, false), await State(channel));
            // Completing the first run marks it done but keeps the flag.
            await channel.CompleteFirstRun();
            Assert.Equal((FirstRunFlag.AppRunStateFirst, true), await State(channel));
            channel = await Restart(channel);
            // After a restart on the same key nothing counts as first any more, and the state is
            // normal and completed.
            Assert.Equal((false, false, false), Flags(channel.FirstRunService));
            Assert.Equal((FirstRunFlag.AppRunStateNormal, true), await State(channel));
            // A different product version stored while the channel is down makes the next start a
            // first update.
            channel = await Restart(channel, () => Stored.TryWrite(FirstRunService.ProductVersionKey, "0.0.1"));
            await With(async c =>
            {
                Assert.Equal((false, true, false), Flags(c.FirstRunService));
                Assert.Equal(FirstRunFlag.AppRunStateUpdate, (await c.GetFirstRunState()).FirstRunFlag);
            }, channel);
        }

        [Fact]
        public Task SurveyMonkeyCompletionIsStored() => With(async channel =>
        {
            // The update reports success and stores the completion flag.
            Assert.True(await channel.UpdateSurveyMonkeyStatus());
            Assert.True(Stored.Read(Keys.WasSurveyMonkeyCompleted, false));
        });

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task DecoratorsFollowTheStoredConfiguration(bool stored)
        {
            // Values are seeded between the two channels: the net filter switch on Root, the
            // was-connected flag on Stored and the block filter under DataPath.
            var channel = await Restart(TestChannel.Create(), () =>
            {
                Root.TryWrite(StorageNames.ManagementServiceUseNetFilterSdkKey, stored);
                Stored.TryWrite(Keys.WasConnected, stored);
                Root.Open("DataPath").TryWrite("BlockFilter", stored);
            });
            await WithSync(c =>
            {
                Assert.Equal(stored, Resolve<IVpnPlatformOptionsProvider>(c).UseNetFilterSdk);
                var blockFilter = Resolve<IBlockFilterPropertiesProvider>(c);
                Assert.Equal((stored, stored), (blockFilter.IsEnabled, blockFilter.WasConnected));
                // Flipping the block filter user setting reaches the same provider at once.
                c.UpdateUserSettings(new[] { new KeyedValueMetadata { Key = UserSettingKeys.BlockFilter, Value = !stored } });
                Assert.Equal(!stored, blockFilter.IsEnabled);
            }, channel);
        }
    }
}
