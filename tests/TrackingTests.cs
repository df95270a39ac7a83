/*
 * Tests the channel's product information, analytics events, error and crash tracking, update
 * checks, service-discovery settings, notification forwarding and start-up as a real executable.
 * Reflection reaches the channel's private service registry, its fields and its non-public
 * methods. Sent analytics events are read from AnalyticsBackend.Sent, taking the newest match.
 * Eventually polls for events that arrive asynchronously. Most tests create a channel with
 * TestChannel and close it in finally. Several close a channel and construct a new one directly,
 * so the registry contents carry across starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Service.Application;
using Calnoren.Service.Backend.Events;
using Calnoren.Service.Common;
using Calnoren.Service.Configuration;
using Foundation.Analytics;
using Foundation.Analytics.Identification;
using Foundation.Common.Data;
using Foundation.Common.Diagnostics;
using Foundation.Common.Events;
using Foundation.Common.NotificationChannel;
using Foundation.Common.Security;
using Foundation.NativeCrashReport;
using Foundation.Update;
using Foundation.Vpn;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.ServiceDiscovery;
using Microsoft.Win32;
using NLog;
using TimeZoneConverter;
using Xunit;

namespace Tests
{
    public sealed class TrackingTests
    {
        // What the program keeps to itself: its registry and the members no public operation calls.
        private static T Get<T>(ManagementChannelImpl c) => ((IServiceRegistry) Field(c, "_serviceRegistry")).GetInstance<T>();

        private static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>
        /// The search covers both instance and static non-public methods. For an instance method,
        /// pass the channel as o.
        /// </summary>
        private static object Call(object o, string name, params object[] args)
            => typeof(ManagementChannelImpl).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(o, args);

        /// <summary>
        /// AnalyticsBackend.Sent outlives each test. LastOrDefault therefore returns the newest
        /// matching event, which is the one from the latest channel, or null if none matched.
        /// </summary>
        private static Event Sent(string name, Func<Event, bool> where = null)
            => AnalyticsBackend.Sent.LastOrDefault(e => e.Name == name && (where == null || where(e)));

        /// <summary>
        /// Works like TestChannel.Until, but returns the value read, with null meaning "not there
        /// yet". This lets a test wait for an event and use it in one step.
        /// </summary>
        private static async Task<T> Eventually<T>(Func<T> read) where T : class
        {
            for (var i = 0; i < 100 && read() == null; i++) await Task.Delay(50);
            return read();
        }

        /// <summary>
        /// Each access gives a new container over the same key that TestChannel.Create empties.
        /// </summary>
        private static RegistryDataContainer Root => new RegistryDataContainer(RegistryKeys.DirectorySubscriberFull);

        [Fact]
        public async Task ProductInformationComesFromAssemblyTagAndDeviceHash()
        {
            var channel = TestChannel.Create();
            var hash = (IValuable<string>) UserHash.Provider;
            var original = hash.Value;
            try
            {
                Assert.Equal(typeof(ManagementChannelImpl).Assembly.GetName().Version.ToString(), channel.GetVersion());
                // With no client tag the channel reads "release". The tag "Beta-2" then reads as
                // "beta".
                Assert.Equal("release", channel.GetChannel());
                Root.TryWrite(UpdateConstants.ClientTagSetting, "Beta-2");
                Assert.Equal("beta", channel.GetChannel());
                Assert.Equal(original, channel.GetDeviceHash());
                // The client subscribes before the hash changes, because only subscribed clients
                // are told of the change.
                var client = TestChannel.Subscribe(channel);
                hash.Value = "changed";
                Assert.Equal("changed", channel.GetDeviceHash());
                // The change event is delivered asynchronously, so Got polls for it rather than
                // checking once.
                Assert.True(await client.Got<string>(nameof(IManagementEvents.OnDeviceHashChanged), h => h == "changed"));
                var zone = ((IValueProvider<string>) Field(channel, "_timeZone")).Value;
                // The expected zone is the IANA name of the local Windows zone, or an empty string
                // when no mapping exists.
                Assert.Equal(TZConvert.TryWindowsToIana(TimeZoneInfo.Local.Id, out var iana) ? iana : string.Empty, zone);
            }
            finally
            {
                // UserHash.Provider is shared by every test in the process, so its value is put
                // back.
                hash.Value = original;
                await TestChannel.Close(channel);
            }
        }

        [Fact]
        public async Task InstallerAndBodyEventsAreTrackedAndAppStartIsSent()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallerEvents");
            Directory.CreateDirectory(folder);
            // The test expects files 1 and 2 to give the events inst_props (with step "done") and
            // inst_plain. Files 3 to 5 must give no event. All five files must still be removed
            // from the folder.
            var files = new Dictionary<string, string>
            {
                ["1.json"] = "{\"#1494\":\"inst_props\",\"#1686\":{\"step\":\"done\"}}",
                ["2.json"] = "{\"#1494\":\"inst_plain\"}",
                ["3.json"] = "{\"#1686\":{\"step\":\"no name\"}}",
                ["4.json"] = "{\"#1494\":\"\"}",
                ["5.json"] = "not json",
            };
            foreach (var file in files) File.WriteAllText(Path.Combine(folder, file.Key), file.Value);
            // Counting first means the final check looks only at events sent after this channel
            // started.
            var before = AnalyticsBackend.Sent.Count;
            var channel = TestChannel.Create();
            try
            {
                // app_start is read straight after construction without waiting, so it is sent
                // while the channel is being built. On this freshly emptied key it reports
                // Graceful 1 and First 0.
                var start = Sent("app_start");
                Assert.Equal("#1738", start.Properties["Reason"]);
                Assert.Equal(1, start.Properties["Graceful"]);
                Assert.Equal(0, start.Properties["First"]);
                Assert.True((long) start.Properties["InstallationTime"] > 0);
                Assert.Contains("_win_netfx", start.Properties.Keys);
                Assert.Contains("_win_iever", start.Properties.Keys);

                Assert.Equal("done", (await Eventually(() => Sent("inst_props"))).Properties["step"]);
                Assert.NotNull(await Eventually(() => Sent("inst_plain")));
                // This waits up to about five seconds for the folder to empty, including the files
                // that gave no event.
                for (var i = 0; i < 100 && Directory.GetFiles(folder).Length > 0; i++) await Task.Delay(50);
                Assert.Empty(Directory.GetFiles(folder));
                // && binds tighter than ||. The check therefore rejects any event carrying step
                // "no name", and any event with an empty name.
                Assert.DoesNotContain(AnalyticsBackend.Sent.Skip(before), e => e.Properties.TryGetValue("step", out var s) && "no name".Equals(s) || e.Name == "");

                // This call sends nothing under its own name. Its "global" value does appear on
                // the later ui_click event, alongside that event's own "button" property. So
                // properties given here are merged into events tracked afterwards.
                await (Task) Call(channel, "TrackEventFromBody", "#1488", "{\"global\":\"g1\"}");
                Assert.Null(Sent("#1488"));
                await (Task) Call(channel, "TrackEventFromBody", "ui_click", "{\"button\":\"ok\"}");
                var click = Sent("ui_click");
                Assert.Equal("ok", click.Properties["button"]);
                Assert.Equal("g1", click.Properties["global"]);
            }
            finally
            {
                await TestChannel.Close(channel);
            }
        }

        [Fact]
        public async Task RunFlagClearedOnCloseAndLeftFlagMeansNotGraceful()
        {
            var channel = TestChannel.Create();
            // The flag reads true while a channel runs and false once Close has finished.
            var flag = Root.Open("Fx").CreateValuable(global::ServiceState.EncryptedStrings.Decoder.Get(1414), false);
            Assert.True(flag.Value);
            await TestChannel.Close(channel);
            Assert.False(flag.Value);

            // Setting the flag again stands for a run that never closed. The next channel is
            // constructed directly, not through Create, so the key and the flag are not emptied.
            // Its app_start then reports Graceful 0 and First 1.
            flag.Value = true;
            channel = new ManagementChannelImpl(new Calnoren.Common.Wcf.ChannelEventsBehavior());
            try
            {
                Assert.Equal(0, Sent("app_start").Properties["Graceful"]);
                Assert.Equal(1, Sent("app_start").Properties["First"]);
            }
            finally
            {
                await TestChannel.Close(channel);
            }
        }

        [Fact]
        public async Task ErrorsAreStoredBeforeStartThenTrackedUntilClose()
        {
            // The error raised before any channel exists is kept by early storage. It is sent as
            // an app_error once the channel starts. The offered version 99.0 gives the update
            // checks later in this test something to find.
            global::ServiceApp.ErrorReportingServiceControls.SetupEarlyErrorStorage();
            ExceptionManager.HandleException(new InvalidOperationException("early"));
            UpdateServer.Offer(new Version(99, 0), true);
            var channel = TestChannel.Create();
            try
            {
                Assert.NotNull(await Eventually(() => Sent("app_error", e => "early".Equals(e.Properties["Message"]))));
                // HandleException returns true while a channel tracks errors. The late error
                // records the exception's full type name and a target_version property.
                Assert.True(ExceptionManager.HandleException(new ArgumentException("late")));
                var late = Sent("app_error", e => "late".Equals(e.Properties["Message"]));
                Assert.Equal(typeof(ArgumentException).FullName, late.Properties["ExceptionType"]);
                Assert.Contains("target_version", late.Properties.Keys);
                // A cancellation is not sent as an app_error. An OutOfMemoryException goes to the
                // crash-report backend instead.
                ExceptionManager.HandleException(new OperationCanceledException("ignored"));
                Assert.Null(Sent("app_error", e => "ignored".Equals(e.Properties["Message"])));
                ExceptionManager.HandleException(new OutOfMemoryException("critical"));
                Assert.Contains(CrashReportBackend.Sent, r => r.Message == "critical");

                Assert.True(Get<INativeCrashMonitor>(channel).IsRunning);
                // The update check runs asynchronously. Eventually needs a reference value, so the
                // flag is mapped to "" when true and null when false.
                Assert.True(await Eventually(() => Get<IUpdateService>(channel).IsUpdateAvailable.Value ? "" : null) != null);
                Assert.True(Get<IUpdateService>(channel).IsMajorUpdateAvailable.Value);
                Assert.True((await channel.GetUpdateStatus()).IsAvailable);
                // Once the offer is withdrawn, Update returns false and the status no longer
                // reports an update.
                UpdateServer.Clear();
                Assert.False(await channel.Update());
                Assert.False((await channel.GetUpdateStatus()).IsAvailable);
            }
            finally
            {
                // The offer is cleared again here so that it cannot reach later tests when an
                // assertion fails above.
                UpdateServer.Clear();
                await TestChannel.Close(channel);
                // The test's own early-storage call left one early handler more than the start took off.
                ExceptionManager.RemoveExceptionHandler((Action<ExceptionInfo>) Delegate.CreateDelegate(typeof(Action<ExceptionInfo>),
                    typeof(global::ServiceApp.ErrorReportingServiceControls).GetMethod("StoreAppError", BindingFlags.NonPublic | BindingFlags.Static)));
            }
            // After Close, no handler takes the exception any more, so HandleException returns
            // false.
            Assert.False(ExceptionManager.HandleException(new InvalidOperationException("after close")));
        }
    
        [Fact]
        public async Task AnalyticsIdentityMixesMachineGuidElseOneStoredGuidWithDeviceHash()
        {
            var channel = TestChannel.Create();
            // key names the registry value under which the channel stores its generated identifier
            // GUID.
            var key = OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(922);
            // The expected cid mixes a GUID with the current device hash, the same way for every
            // case.
            string Expected(Guid guid) => new AnalyticsIdentificationFactory().Mixed(ValueProvider.Create(guid), UserHash.Provider).Value;
            try
            {
                // Without a MachineGuid value, the channel stores a non-empty GUID. Reopening the
                // channel without emptying the key gives the same cid.
                Assert.True(Root.TryRead(key, out Guid stored) && stored != Guid.Empty);
                Assert.Equal(Expected(stored), Sent("app_start").Properties["cid"]);
                await TestChannel.Close(channel);
                channel = new ManagementChannelImpl(new Calnoren.Common.Wcf.ChannelEventsBehavior());
                Assert.Equal(Expected(stored), Sent("app_start").Properties["cid"]);
                await TestChannel.Close(channel);

                var machine = Guid.NewGuid();
                // The test writes MachineGuid under the machine's Cryptography key. The finally
                // block deletes that value.
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography").SetValue("MachineGuid", machine.ToString());
                // Create empties the key. With MachineGuid present, the cid is built from the
                // machine GUID and no identifier is stored.
                channel = TestChannel.Create();
                Assert.Equal(Expected(machine), Sent("app_start").Properties["cid"]);
                Assert.False(Root.TryRead(key, out Guid _));
            }
            finally
            {
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography").DeleteValue("MachineGuid", false);
                await TestChannel.Close(channel);
            }
        }

        [Fact]
        public async Task SdConfigStartsWithTheChannelConvertsAndRepublishesUntilClosed()
        {
            var channel = TestChannel.Create();
            // The discoverer is the channel's in-memory one. The subscription is made before the
            // update so that the republished settings are caught.
            var discoverer = Get<InMemorySdSettingsDiscoverer>(channel);
            var republished = new List<GprSettingsData>();
            Get<IEventBus>(channel).Subscribe<GprSettingsDataUpdatedEvent>(e => republished.Add(e.Settings));
            var settings = new GprSettings { Endpoints = { Direct = new[] { "https://direct" }, Bypass = new[] { "https://bypass1", "https://bypass2" } } };
            try
            {
                await discoverer.Update(settings);
                var service = Get<ISdConfigService>(channel);
                // Default settings stay empty both before and after discovery. Only
                // QueryGprSettings reflects the discovered values.
                Assert.Empty(service.GetDefaultGprSettings().PrimaryUrls);
                var queried = await service.QueryGprSettings();
                // Direct endpoints become PrimaryUrls and Bypass endpoints become BackupUrls,
                // keeping their order. The converted settings are published exactly once.
                Assert.Equal(new[] { "https://direct" }, queried.PrimaryUrls);
                Assert.Equal(new[] { "https://bypass1", "https://bypass2" }, queried.BackupUrls);
                Assert.Equal(queried.BackupUrls, Assert.Single(republished).BackupUrls);
                Assert.Empty(service.GetDefaultGprSettings().BackupUrls);
                var tracking = new TrackingSettings { IsEnabled = true };
                // The tracking update is not awaited. The query still returns the very instance
                // that was handed in.
                discoverer.Update(tracking);
                Assert.Same(tracking, await service.QueryTrackingSettings());
            }
            finally
            {
                await TestChannel.Close(channel);
            }
            // After Close, a further update is no longer republished, so the list still holds one
            // entry.
            await discoverer.Update(settings);
            Assert.Single(republished);
        }

        [Fact]
        public async Task NotificationsAreForwardedToClients()
        {
            var channel = TestChannel.Create();
            try
            {
                var client = TestChannel.Subscribe(channel);
                var message = new MarketingMessage { Id = "m1" };
                var notification = new NotificationMetadata { Id = "n1" };
                Get<INotificationChannelService<MarketingMessage>>(channel).Deliver(message);
                Get<INotificationChannelService<NotificationMetadata>>(channel).Deliver(notification);
                // Each delivered object reaches the subscribed client through its own event,
                // matched with ==.
                Assert.True(await client.Got<MarketingMessage>(nameof(IManagementEvents.OnMarketingMessage), m => m == message));
                Assert.True(await client.Got<NotificationMetadata>(nameof(IManagementEvents.OnNotification), n => n == notification));
            }
            finally
            {
                await TestChannel.Close(channel);
            }
        }

        [Fact]
        public void ExecutableUnderDebugQuirkLogsTraceAndHasChannelQuirkLogContextAndExtProcFolders()
        {
            // The tool folders are found from the entry assembly, and quirks from the configuration file: the executable's
            // Main runs in its own domain first (service mode: Mono's ServiceBase.Run returns at once outside mono-service).
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // The test's own configuration is copied to a temporary file, with two quirk settings
            // added to appSettings. The executable's domain reads this copy.
            var config = Path.Combine(Path.GetTempPath(), "TrackingTests.exe.config");
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace("<appSettings>",
                "<appSettings><add key=\"Quirk.#5594\" value=\"True\" /><add key=\"Quirk.Update.Channel\" value=\"nightly\" />"));
            var product = typeof(ManagementChannelImpl).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            var storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), product, "vpn");
            // The storage folder is deleted first, so the later Directory.Exists check shows the
            // executable created it.
            if (Directory.Exists(storage)) Directory.Delete(storage, true);
            // A separate domain gets its own static state, configuration and entry assembly. Its
            // base folder is that of the test assembly.
            var domain = AppDomain.CreateDomain("exe", null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = config });
            try
            {
                domain.ExecuteAssembly(Path.Combine(folder, "Calnoren.Service.exe"));
                // InExecutable runs inside the other domain. Its result comes back as a string
                // array stored with SetData.
                domain.DoCallBack(InExecutable);
                // The first three entries are the global diagnostics values. Then come "True"
                // because every logging rule logs Trace, and "nightly" because the channel quirk
                // wins over the "beta-1" tag that InExecutable writes. Last are the two tool
                // folders under the base folder and the created storage folder.
                Assert.Equal(new[] { product, "", product, "True", "nightly",
                        Path.Combine(folder, "Tools32"), Path.Combine(folder, "Tools64"), storage },
                    (string[]) domain.GetData("result"));
                Assert.True(Directory.Exists(storage));
            }
            finally
            {
                // Unloading ends everything the executable left running in that domain. The
                // temporary configuration file is then deleted.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        /// <summary>
        /// This runs in the executable's domain, so the channel sees that domain's configuration,
        /// quirks and entry assembly.
        /// </summary>
        private static void InExecutable()
        {
            var channel = TestChannel.Create();
            Root.TryWrite(UpdateConstants.ClientTagSetting, "beta-1");
            var extProc = Get<IExtProcConfiguration>(channel);
            // The three keys are read from NLog's GlobalDiagnosticsContext, followed by the trace
            // check, the channel name and the external-process folders.
            var result = new[] { "#5278", "LogEncryption", "ProductName" }.Select(GlobalDiagnosticsContext.Get).Concat(new[]
            {
                LogManager.Configuration.LoggingRules.All(r => r.IsLoggingEnabledForLevel(LogLevel.Trace)).ToString(), channel.GetChannel(),
                extProc.Tools32Directory, extProc.Tools64Directory, extProc.GetOrCreateIsolatedStorageDirectory("vpn"),
            });
            AppDomain.CurrentDomain.SetData("result", result.ToArray());
            // DoCallBack takes a synchronous delegate, so the close is waited on here.
            TestChannel.Close(channel).Wait();
        }
    }
}
