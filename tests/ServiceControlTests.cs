/*
 * Integration tests that run the service application, reach it through its management endpoint and
 * check its lifecycle, client launches, power handling and event delivery. Most tests call
 * StartApp, which seeds settings through a short-lived TestChannel before starting a ServiceApp.
 * They then open duplex NetTcp clients with Connect, whose ControlEvents callback queues pushed
 * connection states, and stop the application in a finally block with a ten-second timeout.
 * Eventually polls a condition so asynchronous effects can be awaited. Private reads non-public
 * fields by reflection to reach the host, listener and broadcaster. Two tests run the built
 * executable as a separate process instead.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using Calnoren.Service.Application;
using Calnoren.Service.Management;
using Calnoren.Service.Configuration;
using Foundation.Vpn;
using Foundation.Vpn.Common;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Client-side view of the management contract. It carries the service contract's name so WCF
    /// derives matching action names, declares just the operations these tests call, and receives
    /// callbacks through IControlEvents.
    /// </summary>
    [ServiceContract(Name = nameof(IManagementChannel), CallbackContract = typeof(IControlEvents))]
    public interface IControlClient
    {
        [OperationContract]
        void SubscribeToEvents();

        [OperationContract]
        bool CheckHeartbeat(bool communicationLayerOnly);

        [OperationContract]
        void UnsubscribeFromEvents();

        [OperationContract]
        void Connect(string protocol, ConnectionReason reason);
    }

    public interface IControlEvents
    {
        /// <summary>
        /// One-way, so the service sends the state change without waiting for the client to reply.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnConnectionStateChanged(ConnectionState state);
    }

    public sealed class ControlEvents : IControlEvents
    {
        /// <summary>
        /// Concurrent because WCF delivers callbacks on its own threads while the test reads the
        /// queue.
        /// </summary>
        public readonly ConcurrentQueue<ConnectionState> States = new ConcurrentQueue<ConnectionState>();

        public void OnConnectionStateChanged(ConnectionState state) => States.Enqueue(state);
    }

    public sealed class ServiceControlTests
    {
        /// <summary>
        /// Path.GetTempFileName creates an empty file, and xUnit builds a new instance for each
        /// test, so every test starts with its own empty log.
        /// </summary>
        private readonly string _launchLog = Path.GetTempFileName();

        public ServiceControlTests()
        {
            // The client-app script (App.config's ClientAppPath) appends its arguments to this file.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Set on this process, so any process it starts inherits the variable.
            Environment.SetEnvironmentVariable("CLIENT_APP_LOG", _launchLog);
        }

        /// <summary>
        /// One entry per line the script appended; an empty log gives an empty array.
        /// </summary>
        private string[] Launches() => File.ReadAllLines(_launchLog);

        /// <summary>Whether the program started by hand (its own configuration: the default port) listens.</summary>
        private static bool ManagementChannelListens()
        {
            // A TCP connection that succeeds proves the port listens; a refused connection throws
            // SocketException and yields false.
            try { new TcpClient("localhost", PublicPorts.DefaultManagementChannel).Close(); return true; }
            catch (SocketException) { return false; }
        }

        private async Task<bool> Eventually(Func<bool> condition, double seconds = 10)
        {
            // Checks up to seconds × 10 times with 100 ms pauses and stops early once the
            // condition holds; the default of 10 seconds allows 100 pauses.
            for (var i = 0; i < seconds * 10 && !condition(); i++) await Task.Delay(100);
            // Returns the final check rather than throwing, so callers decide whether to assert;
            // some use it only as a bounded wait and ignore the result.
            return condition();
        }

        /// <summary>Starts the application on a registry key where a channel has run before (so this version is
        /// stored) with RunOnWindowsLaunch as given; for a first install, on an emptied key.</summary>
        private static async Task<ServiceCore.ServiceApp> StartApp(bool firstInstall = false, bool runOnLaunch = true)
        {
            var channel = TestChannel.Create();
            // The channel is closed only after its first-run check has finished, so the key holds
            // what a completed run leaves behind.
            await channel.FirstRunService.WaitUntilFirstRunCheckCompleted();
            var settings = channel.GetGeneralSettings();
            settings.RunOnWindowsLaunch = runOnLaunch;
            // Persisted on the key, so the application started below finds the setting stored.
            channel.SetGeneralSettings(settings);
            await TestChannel.Close(channel);
            // Deleting the whole tree (false: no error if it is absent) makes the next start look
            // like a first install.
            if (firstInstall) Registry.LocalMachine.DeleteSubKeyTree(RegistryKeys.DirectorySubscriberFull, false);
            var application = new ServiceCore.ServiceApp();
            application.Bootstrap();
            await application.Start();
            return application;
        }

        private static (DuplexChannelFactory<IControlClient>, IControlClient) Connect(ControlEvents events)
        {
            // The returned factory lets callers Close or Abort the client. The 15-second send
            // timeout bounds calls made to an application that is stopping or stopped.
            var factory = new DuplexChannelFactory<IControlClient>(new InstanceContext(events),
                new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromSeconds(15) }, new EndpointAddress(ServiceHostFactory.ManagementChannelAddress));
            return (factory, factory.CreateChannel());
        }

        /// <summary>
        /// Looks up only non-public instance fields on the object's runtime type. A misspelt name
        /// makes GetField return null, and the call then throws NullReferenceException.
        /// </summary>
        private static object Private(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        [Fact]
        public async Task ConsoleModeStopsOnCtrlCAndEndsOnAKey()
        {
            // The program in a terminal (script gives it one), as a user starts it from the README;
            // exec makes it script's own child whatever shell script runs (dash forks otherwise).
            var exe = new Uri(typeof(ServiceCore.ServiceApp).Assembly.CodeBase).LocalPath;
            // script -q runs quietly, -e returns the child's exit code, -c gives the command and
            // /dev/null discards the typescript, so the exit code checked below is the program's
            // own.
            var start = new ProcessStartInfo("script", $"-qec \"exec mono '{exe}' '#11962'\" /dev/null")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var program = Process.Start(start))
            {
                var output = new StringBuilder();
                // Output lines arrive on another thread, so the buffer is locked on both write and
                // read.
                program.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                program.BeginOutputReadLine();
                string Output() { lock (output) return output.ToString(); }

                // The collected output is the failure message, so a start that never listens shows
                // what the program printed.
                Assert.True(await Eventually(ManagementChannelListens, 30), Output());
                // Ctrl+C is routed to Stop once the handler is set, after Mono's terminal set-up (up to a second).
                await Task.Delay(2500);
                // -P selects the children of script, which after exec is the mono process itself,
                // so only the program receives SIGINT.
                Process.Start("pkill", $"-INT -P {program.Id}").WaitForExit();
                // Waits for the expected marker to appear in the output before sending the key
                // that ends the program.
                Assert.True(await Eventually(() => Output().Contains("#12192")), Output());
                program.StandardInput.Write("x");
                // The key press must end the program within ten seconds, and its exit code must be
                // zero.
                Assert.True(program.WaitForExit(10000));
                Assert.Equal(0, program.ExitCode);
            }
        }

        [Fact]
        public async Task ServiceModeStartsUnderMonoServiceAndStopsGracefullyOnSigterm()
        {
            var exe = new Uri(typeof(ServiceCore.ServiceApp).Assembly.CodeBase).LocalPath;
            // mono-service writes the service's process id to this lock file; deleting the file
            // first keeps a stale id from being read.
            var lockFile = Path.Combine(Path.GetTempPath(), "calnoren-test.lock");
            File.Delete(lockFile);
            // The run flag under the program's own registry key: set while it runs, cleared when the channel is disposed.
            string RunFlag()
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Calnoren\Service\Fx"))
                    return key?.GetValue(global::ServiceState.EncryptedStrings.Decoder.Get(1414)) as string;
            }
            // Waits only for the mono-service command itself; the service keeps running and is
            // found later through the lock file.
            Process.Start("mono-service", $"-l:{lockFile} \"{exe}\"").WaitForExit();
            Assert.True(await Eventually(ManagementChannelListens, 30));
            Assert.True(await Eventually(() => RunFlag() == "True"));
            // mono-service takes SIGTERM only once OnStart has returned, a moment after the port listens.
            await Task.Delay(2000);

            // SIGTERM goes to the recorded process. The checks after it pass only when the stop is
            // graceful: the port closes and the run flag turns False.
            Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
            Assert.True(await Eventually(() => !ManagementChannelListens()));
            Assert.True(await Eventually(() => RunFlag() == "False"));
        }

        [Fact]
        public async Task StopPastTimeoutFaultsExitedAndSecondStopClosesTheRest()
        {
            var application = await StartApp();
            // A zero timeout makes Stop throw TimeoutException, and Exited then faults with that
            // same exception instance.
            var timeout = await Assert.ThrowsAsync<TimeoutException>(() => application.Stop(TimeSpan.Zero));
            Assert.Same(timeout, await Assert.ThrowsAsync<TimeoutException>(() => application.Exited));

            // A second Stop with room to finish completes the shutdown. Afterwards any heartbeat
            // call must fail, whatever exception type the transport raises.
            await application.Stop(TimeSpan.FromSeconds(10));
            Assert.ThrowsAny<Exception>(() => Connect(new ControlEvents()).Item2.CheckHeartbeat(true));
        }

        [Fact]
        public async Task StopClosesTheHostsListenerRatherThanAbortingIt()
        {
            var application = await StartApp();
            var events = new ConcurrentQueue<string>();
            // The host has a single channel dispatcher; its listener's events record whether
            // shutdown closes or aborts it.
            var listener = ((ServiceHost) Private(application, "_host")).ChannelDispatchers.Single().Listener;
            listener.Closing += (sender, e) => events.Enqueue("Closing");
            listener.Closed += (sender, e) => events.Enqueue("Closed");
            // A call served shows that the host's listening loop runs; the client then leaves.
            var (factory, client) = Connect(new ControlEvents());
            client.CheckHeartbeat(true);
            factory.Close();

            await application.Stop(TimeSpan.FromSeconds(10));
            // Mono's host aborts the listener (Closed without Closing) when its close timeout runs out first.
            Assert.Equal(new[] { "Closing", "Closed" }, events);
        }

        /// <summary>
        /// Rows: outside a first install, RunOnWindowsLaunch gives two launches, one after start
        /// and one at logon. With the option off there are none. A first install skips the launch
        /// after start, leaving only the logon one.
        /// </summary>
        [Theory]
        [InlineData(false, true, 2)]
        [InlineData(false, false, 0)]
        [InlineData(true, true, 1)]
        public async Task ClientAppStartsAfterStartAndAtLogonOnlyWhenRunOnLaunchAndNotFirstInstall(bool firstInstall, bool runOnLaunch, int launches)
        {
            var application = await StartApp(firstInstall, runOnLaunch);
            try
            {
                // Waits for launches / 2 after start: 2 / 2 = 1 in the first row, 0 / 2 = 0 in the
                // second, and 0 for a first install. Only the wait matters; the result is ignored.
                await Eventually(() => Launches().Length >= (firstInstall ? 0 : launches / 2), 3);
                application.HandleSessionLogon();
                await Eventually(() => Launches().Length >= launches, 3);
                // The extra half second lets an unexpected further launch show up before the count
                // is checked.
                await Task.Delay(500);
                // Each launch appends one line, so launches made without arguments leave empty
                // lines.
                Assert.Equal(Enumerable.Repeat("", launches), Launches());
            }
            finally
            {
                await application.Stop(TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>
        /// Commands 128 to 130 each launch the client once with the argument string given; 131
        /// launches nothing.
        /// </summary>
        [Theory]
        [InlineData(128, "#426")]
        [InlineData(129, "#412")]
        [InlineData(130, "#480 #522")]
        [InlineData(131, null)]
        public async Task CustomCommandStartsClientInUserSessionWithItsArguments(int command, string arguments)
        {
            // The command is handled on an application that was never bootstrapped or started.
            new ServiceCore.ServiceApp().HandleExternalCommand(command);

            // Allows five seconds when a launch is expected, and one second to confirm that none
            // comes.
            await Eventually(() => Launches().Length > 0, arguments == null ? 1 : 5);
            Assert.Equal(arguments == null ? new string[0] : new[] { arguments }, Launches());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task SuspendDisconnectsAndWakeupReconnectsOnlyWhenTrafficWasDiverted(bool diverted)
        {
            var application = await StartApp();
            var (factory, client) = Connect(new ControlEvents());
            try
            {
                client.SubscribeToEvents();
                // The current tunnel records each stop reason and each start, which the checks
                // below read.
                var tunnel = VpnTunnel.Current;
                // A plain power status change is reported as handled but stops nothing.
                Assert.True(application.HandlePowerEvent(System.ServiceProcess.PowerBroadcastStatus.PowerStatusChange));
                Assert.Empty(tunnel.StopReasons);
                // Only in the diverted case is a connection made, which starts the tunnel once.
                if (diverted) client.Connect(VpnProtocols.IpSec, ConnectionReason.User);

                application.HandlePowerEvent(System.ServiceProcess.PowerBroadcastStatus.Suspend);
                // Suspend stops the tunnel exactly once, with the reason Suspend, whether or not a
                // connection was made.
                Assert.True(await Eventually(() => tunnel.StopReasons.SequenceEqual(new[] { "Suspend" })));

                application.HandlePowerEvent(System.ServiceProcess.PowerBroadcastStatus.ResumeAutomatic);
                // When diverted, a second start (count above 1) must come within 15 seconds;
                // otherwise no start at all may come within 3 seconds.
                Assert.Equal(diverted, await Eventually(() => tunnel.StartedWith.Count > (diverted ? 1 : 0), diverted ? 15 : 3));
            }
            finally
            {
                // Abort drops the client without a closing exchange before the application stops.
                factory.Abort();
                await application.Stop(TimeSpan.FromSeconds(10));
            }
        }

        [Fact]
        public async Task EventsReachSubscribedClientsUntilTheyUnsubscribeOrClose()
        {
            var application = await StartApp();
            // The first client stays subscribed, the second unsubscribes and the third is aborted
            // while still subscribed.
            ControlEvents first = new ControlEvents(), second = new ControlEvents(), third = new ControlEvents();
            var (firstFactory, firstClient) = Connect(first);
            var (secondFactory, secondClient) = Connect(second);
            var (thirdFactory, thirdClient) = Connect(third);
            try
            {
                firstClient.SubscribeToEvents();
                secondClient.SubscribeToEvents();
                thirdClient.SubscribeToEvents();
                secondClient.UnsubscribeFromEvents();
                thirdFactory.Abort();

                firstClient.Connect(VpnProtocols.IpSec, ConnectionReason.User);
                Assert.True(await Eventually(() => first.States.Contains(ConnectionState.Connected)));
                // The second and third clients must get nothing from the same connection.
                Assert.Empty(second.States);
                Assert.Empty(third.States);
                // Once the aborted client's channel is gone, the next event drops it: with the first one gone too, none is left.
                firstClient.UnsubscribeFromEvents();
                var broadcaster = (ManagementEventAsyncBroadcaster) Private(Private(application, "_channel"), "_eventsBroadcaster");
                // Each attempt adds traffic to raise a new event, which gives the broadcaster a
                // chance to drop the dead client; the loop ends once no target remains.
                Assert.True(await Eventually(() => { VpnTunnel.Current.AddTraffic(1, 1); return broadcaster.IsTargetCollectionEmpty(); }));
            }
            finally
            {
                firstFactory.Abort();
                secondFactory.Abort();
                await application.Stop(TimeSpan.FromSeconds(10));
            }
        }

        [Fact]
        public async Task ASecondClientWhoseChannelFaultsIsRemoved()
        {
            // No host is involved: callbacks are registered by calling the channel's private
            // methods directly.
            var channel = TestChannel.Create();
            var first = TestChannel.Subscribe(channel);
            var second = new FaultingChannel();
            // Registering the proxy makes the channel hook its Faulted event, and FaultingChannel
            // captures those handlers.
            typeof(ManagementChannelImpl).GetMethod("AddCallbackChannel", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(channel, new[] { second.GetTransparentProxy() });
            // Raising the captured handlers must remove the second client, so removing the first
            // then leaves the broadcaster with no targets.
            second.Faulted(second.GetTransparentProxy(), EventArgs.Empty);
            typeof(ManagementChannelImpl).GetMethod("RemoveCallbackChannel", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(channel, new object[] { first.Target });
            Assert.True(((ManagementEventAsyncBroadcaster) Private(channel, "_eventsBroadcaster")).IsTargetCollectionEmpty());
            await TestChannel.Close(channel);
        }

        [Fact]
        public async Task ClientsMakingSeveralCallsAreConnectedOnceEach()
        {
            var application = await StartApp();
            var connected = 0;
            ((ServiceHost) Private(application, "_host")).Description.Endpoints.Single().Behaviors.Find<ChannelEventsBehavior>()
                .ChannelConnected += (sender, e) => Interlocked.Increment(ref connected);
            var (firstFactory, firstClient) = Connect(new ControlEvents());
            var (secondFactory, secondClient) = Connect(new ControlEvents());
            try
            {
                for (var i = 0; i < 3; i++)
                {
                    firstClient.CheckHeartbeat(true);
                    secondClient.CheckHeartbeat(true);
                }
                // Three calls from each of two clients give two connections: one per client
                // session, not one per call.
                Assert.Equal(2, connected);
            }
            finally
            {
                firstFactory.Abort();
                secondFactory.Abort();
                await application.Stop(TimeSpan.FromSeconds(10));
            }
        }

        [Fact]
        public async Task HeartbeatBeyondCommunicationLayerIsFalse()
        {
            var application = await StartApp();
            var (factory, client) = Connect(new ControlEvents());
            try
            {
                // Asking beyond the communication layer reports false in this setup, while the
                // communication-layer check succeeds in the other tests.
                Assert.False(client.CheckHeartbeat(false));
            }
            finally
            {
                factory.Abort();
                await application.Stop(TimeSpan.FromSeconds(10));
            }
        }
    }

    /// <summary>Stands for a client's callback channel: keeps the handlers hooked to its Faulted event.</summary>
    internal sealed class FaultingChannel : RealProxy, IRemotingTypeInfo
    {
        /// <summary>
        /// Public so the test can invoke the collected handlers directly.
        /// </summary>
        public EventHandler Faulted;

        /// <summary>
        /// Passing IManagementEvents makes the transparent proxy implement that interface.
        /// </summary>
        public FaultingChannel() : base(typeof(IManagementEvents)) { }

        public string TypeName { get; set; }

        /// <summary>
        /// Lets the proxy also be cast to ICommunicationObject, so the channel can hook Faulted on
        /// it as on a real callback channel.
        /// </summary>
        public bool CanCastTo(Type fromType, object o) => fromType == typeof(IManagementEvents) || fromType == typeof(ICommunicationObject);

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage) msg;
            // Collects the handlers the channel adds to Faulted so the test can raise them. Every
            // call, this one included, returns null without further effect.
            if (call.MethodName == "add_Faulted") Faulted += (EventHandler) call.InArgs[0];
            return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
        }
    }
}
