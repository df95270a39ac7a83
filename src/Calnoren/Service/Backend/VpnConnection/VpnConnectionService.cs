/*
 * Drives a VpnTunnel: each connect stops a running tunnel, builds options through the configurator
 * and the interface provider, then starts the tunnel, while tunnel state events are mapped to
 * ConnectionState and published again. ConnectTo and Disconnect both run under one async lock, so
 * only one of them acts on the tunnel at a time. A shared cancellation source lets a newer request
 * abort an older one that is still waiting or building options. _sync guards the state, the last
 * error and the session-ended source; WaitTillSessionEnds completes when the mapped state reaches
 * Disconnected.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Threading;
using Foundation.Vpn;
using Foundation.Vpn.Common;
using Foundation.Vpn.Sdk.IoC;
using Calnoren.Common.Rpc;
using NLog;

namespace Calnoren.Service.Backend.VpnConnection
{
    internal sealed class VpnConnectionService : IVpnConnectionService, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly object _sync = new object();
        private readonly AsyncLock _operationLock = new AsyncLock();
        private readonly VpnTunnel _tunnel;
        private readonly IVpnConnectionConfigurator _configurator;
        private readonly IVpnInterfaceConfigurationProvider _interfaceConfigurationProvider;
        private readonly IValueProvider<string> _virtualLocation;
        /// <summary>
        /// Set only when a connect begins from a disconnected tunnel, so reconnects keep the
        /// address recorded before the first tunnel.
        /// </summary>
        private readonly Valuable<string> _originalExternalIp = Valuable.Create(string.Empty);
        /// <summary>
        /// Starts completed because no session runs yet, so an early WaitTillSessionEnds returns at
        /// once.
        /// </summary>
        private TaskCompletionSource<bool> _sessionEnded = CreateCompletedSource();
        private CancellationTokenSource _connectCancellation = new CancellationTokenSource();
        private ConnectionState _state = ConnectionState.Disconnected;
        private string _lastProtocol;
        private string _lastError = string.Empty;

        public VpnConnectionService(
            VpnTunnel tunnel,
            IVpnConnectionConfigurator configurator,
            IVpnInterfaceConfigurationProvider interfaceConfigurationProvider,
            [Key("VirtualLocation")] IValueProvider<string> virtualLocation)
        {
            _tunnel = Guard.NotNull(tunnel, nameof(tunnel));
            _configurator = Guard.NotNull(configurator, nameof(configurator));
            _interfaceConfigurationProvider = Guard.NotNull(interfaceConfigurationProvider, nameof(interfaceConfigurationProvider));
            _virtualLocation = Guard.NotNull(virtualLocation, nameof(virtualLocation));
            _tunnel.StateChanged += HandleTunnelStateChanged;
        }

        public event EventHandler<ValueEventArgs<ConnectionState>> ConnectionStateChanged;

        public ConnectionState ConnectionState
        {
            get { lock (_sync) return _state; }
        }

        public VpnConnectionStatus CurrentState
        {
            get
            {
                lock (_sync)
                {
                    return new VpnConnectionStatus(_state, _lastError, _tunnel.Session?.Connection.Location ?? string.Empty);
                }
            }
        }

        public IValueProvider<string> OriginalExternalIp => _originalExternalIp;

        public IEnumerable<string> Protocols => _tunnel.SupportedProtocols;

        public Task Connect(string protocol, string reason) => ConnectTo(protocol, _virtualLocation.Value, reason);

        /// <summary>
        /// Before any connect has stored a protocol, _lastProtocol is null and ConnectTo falls back
        /// to IpSec.
        /// </summary>
        public Task Reconnect(string reason) => ConnectTo(_lastProtocol, _virtualLocation.Value, reason);

        public async Task<bool> ConnectTo(string protocol, string location, string reason)
        {
            // A newer request supersedes a connect that is still building its options.
            var cancellation = new CancellationTokenSource();
            // Exchange installs the new source and cancels the previous one in one step, so of two
            // racing calls only the later-installed source stays uncancelled.
            Interlocked.Exchange(ref _connectCancellation, cancellation).Cancel();
            var token = cancellation.Token;

            using (await _operationLock.LockAsync())
            {
                // A request superseded while it waited for the lock gives up here, before touching
                // the tunnel.
                token.ThrowIfCancellationRequested();
                protocol = string.IsNullOrEmpty(protocol) ? VpnProtocols.IpSec : protocol;
                location = string.IsNullOrEmpty(location) ? VpnLocation.Default.Code : location;
                Logger.Info("Connecting (protocol: {0}, location: {1}, reason: {2}).", protocol, location, reason);

                // A running or transitioning tunnel is stopped first. Only an already disconnected
                // tunnel supplies the original external IP.
                if (_tunnel.State != VpnTunnelState.Disconnected)
                {
                    await _tunnel.StopAsync(reason);
                }
                else
                {
                    _originalExternalIp.Value = _tunnel.PublicAddress;
                }

                try
                {
                    var builder = new VpnOptionsBuilder(protocol, location);
                    // The same token reaches the configurator and the interface provider, so a
                    // newer ConnectTo or a Disconnect can abort option building.
                    await _configurator.ConfigureOptions(builder, token);
                    var interfaceConfiguration = await _interfaceConfigurationProvider.GetVpnInterfaceConfiguration(token);
                    if (interfaceConfiguration == null)
                    {
                        throw new InvalidOperationException("No free local address for the VPN interface.");
                    }

                    // The protocol is remembered for Reconnect only once the options and interface
                    // configuration are ready.
                    _lastProtocol = protocol;
                    await _tunnel.StartAsync(builder.InterfaceConfiguration(interfaceConfiguration).Build(), token);
                    lock (_sync) _lastError = string.Empty;
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Failed to connect.");
                    // The innermost exception's message becomes VpnError in CurrentState, and the
                    // exception is still rethrown to the caller.
                    lock (_sync) _lastError = ex.GetBaseException().Message;
                    throw;
                }

                // The tunnel state is read after StartAsync returns, so the result is true only if
                // the tunnel reports Connected at that moment.
                return _tunnel.State == VpnTunnelState.Connected;
            }
        }

        public async Task Disconnect(string reason)
        {
            // Cancelling before taking the lock lets a connect in progress abort, rather than
            // making the disconnect wait behind it.
            _connectCancellation.Cancel();
            using (await _operationLock.LockAsync())
            {
                Logger.Info("Disconnecting (reason: {0}).", reason);
                await _tunnel.StopAsync(reason);
            }
        }

        public Task WaitTillSessionEnds()
        {
            lock (_sync) return _sessionEnded.Task;
        }

        public void Dispose()
        {
            _tunnel.StateChanged -= HandleTunnelStateChanged;
            _connectCancellation.Cancel();
        }

        private void HandleTunnelStateChanged(object sender, ValueEventArgs<VpnTunnelState> args)
        {
            var state = Map(args.Value);
            lock (_sync)
            {
                // Only changes are published; Map folds Disconnected and any unlisted tunnel state
                // into Disconnected, so moving between those raises nothing.
                if (state == _state)
                {
                    return;
                }

                _state = state;
                if (state == ConnectionState.Disconnected)
                {
                    _sessionEnded.TrySetResult(true);
                }
                else if (_sessionEnded.Task.IsCompleted)
                {
                    // Leaving Disconnected while the source is completed installs a fresh one, so
                    // waiters from now on wait for this session's end.
                    _sessionEnded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }

            // The event is raised after the lock is released, so handlers run without holding
            // _sync.
            ConnectionStateChanged?.Invoke(this, new ValueEventArgs<ConnectionState>(state));
        }

        private static ConnectionState Map(VpnTunnelState state)
        {
            switch (state)
            {
                case VpnTunnelState.Connecting: return ConnectionState.Connecting;
                case VpnTunnelState.Connected: return ConnectionState.Connected;
                case VpnTunnelState.Disconnecting: return ConnectionState.Disconnecting;
                default: return ConnectionState.Disconnected;
            }
        }

        private static TaskCompletionSource<bool> CreateCompletedSource()
        {
            // RunContinuationsAsynchronously keeps waiters' continuations off the thread that
            // completes the source, which holds _sync at that point.
            var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            source.SetResult(true);
            return source;
        }
    }
}
