// Stand-in for the maker's VPN SDK tunnel and its driver (a device that can't be had here): it moves through the
// connection states, raises the session events a test makes it raise, and keeps what it was told.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Vpn.Common;

namespace Foundation.Vpn
{
    public interface IVpnSessionEvents
    {
        event EventHandler<ValueEventArgs<(VpnSession, VpnConnection)>> ConnectionBroken;

        event EventHandler<ValueEventArgs<(VpnSession, VpnConnection)>> FailedToConnect;

        event EventHandler<ValueEventArgs<(VpnSession, VpnConnection)>> UnexpectedDeceased;
    }

    public interface IExtProcConfiguration
    {
        string Tools32Directory { get; }

        string Tools64Directory { get; }

        string GetOrCreateIsolatedStorageDirectory(string key);
    }

    public enum VpnTunnelState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    public sealed class VpnTunnel : IVpnSessionEvents, IVpnSessionStatistic
    {
        private readonly object _sync = new object();
        private readonly List<VpnOptions> _started = new List<VpnOptions>();
        private readonly List<string> _stopReasons = new List<string>();
        private Exception _nextStartFailure;
        private Exception _nextStopFailure;
        private VpnConnectionCounters _counters;

        public VpnTunnel()
        {
            Current = this;
        }

        /// <summary>The tunnel created last, for tests and tries.</summary>
        public static VpnTunnel Current { get; private set; }

        public IReadOnlyList<string> SupportedProtocols => VpnProtocols.All;

        public VpnTunnelState State { get; private set; }

        public VpnSession Session { get; private set; }

        /// <summary>Status of the virtual adapter; anything but Ok makes a start fail.</summary>
        public NetworkAdapterStatus AdapterStatus { get; set; } = NetworkAdapterStatus.Ok;

        /// <summary>The address the outside world sees while no tunnel is up; tests set it.</summary>
        public string PublicAddress { get; set; } = string.Empty;

        public IReadOnlyList<VpnOptions> StartedWith { get { lock (_sync) return _started.ToArray(); } }

        public IReadOnlyList<string> StopReasons { get { lock (_sync) return _stopReasons.ToArray(); } }

        public VpnConnectionCounters Counters { get { lock (_sync) return _counters; } }

        public event EventHandler<ValueEventArgs<VpnTunnelState>> StateChanged;
        public event EventHandler<ValueEventArgs<(VpnSession, VpnConnection)>> ConnectionBroken;
        public event EventHandler<ValueEventArgs<(VpnSession, VpnConnection)>> FailedToConnect;
        public event EventHandler<ValueEventArgs<(VpnSession, VpnConnection)>> UnexpectedDeceased;
        public event EventHandler<ValueEventArgs<VpnConnectionCounters>> CountersChanged;

        public async Task<VpnSession> StartAsync(VpnOptions options, CancellationToken token)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            Exception failure;
            lock (_sync)
            {
                _started.Add(options);
                failure = _nextStartFailure;
                _nextStartFailure = null;
            }

            MoveTo(VpnTunnelState.Connecting);
            await Task.Yield();
            VpnSession session;
            try
            {
                token.ThrowIfCancellationRequested();
                if (!SupportedProtocols.Contains(options.Protocol)) throw new NotSupportedException("Protocol '" + options.Protocol + "' is not supported.");
                if (AdapterStatus != NetworkAdapterStatus.Ok) throw new VpnAdapterException(AdapterStatus);
                if (failure != null) throw failure;
                lock (_sync)
                {
                    // A stop that came in meanwhile wins.
                    if (State != VpnTunnelState.Connecting) throw new OperationCanceledException("The tunnel was stopped while connecting.");
                    session = Session = new VpnSession(new VpnConnection(options.Protocol, options.Location));
                    _counters = default(VpnConnectionCounters);
                }
            }
            catch
            {
                MoveTo(VpnTunnelState.Disconnected);
                throw;
            }

            MoveTo(VpnTunnelState.Connected);
            return session;
        }

        public async Task StopAsync(string reason)
        {
            Exception failure;
            lock (_sync)
            {
                _stopReasons.Add(reason);
                failure = _nextStopFailure;
                _nextStopFailure = null;
                if (failure == null && State == VpnTunnelState.Disconnected) return;
            }
            if (failure != null) throw failure;

            MoveTo(VpnTunnelState.Disconnecting);
            await Task.Yield();
            lock (_sync) Session = null;
            MoveTo(VpnTunnelState.Disconnected);
        }

        /// <summary>Makes the next start fail with the given exception.</summary>
        public void FailNextStart(Exception exception)
        {
            lock (_sync) _nextStartFailure = exception ?? throw new ArgumentNullException(nameof(exception));
        }

        /// <summary>Makes the next stop fail with the given exception.</summary>
        public void FailNextStop(Exception exception)
        {
            lock (_sync) _nextStopFailure = exception ?? throw new ArgumentNullException(nameof(exception));
        }

        public void AddTraffic(long receivedBytes, long transmittedBytes)
        {
            VpnConnectionCounters counters;
            lock (_sync) counters = _counters = new VpnConnectionCounters(_counters.ReceivedBytes + receivedBytes, _counters.TransmittedBytes + transmittedBytes);
            CountersChanged?.Invoke(this, new ValueEventArgs<VpnConnectionCounters>(counters));
        }

        /// <summary>The tunnel goes down and ConnectionBroken is raised.</summary>
        public void RaiseConnectionBroken() => EndSession(ConnectionBroken);

        /// <summary>The tunnel goes down and UnexpectedDeceased is raised.</summary>
        public void RaiseUnexpectedDeceased() => EndSession(UnexpectedDeceased);

        public void RaiseFailedToConnect() => EndSession(FailedToConnect);

        private void EndSession(EventHandler<ValueEventArgs<(VpnSession, VpnConnection)>> handler)
        {
            VpnSession session;
            lock (_sync)
            {
                session = Session;
                Session = null;
            }

            MoveTo(VpnTunnelState.Disconnected);
            handler?.Invoke(this, new ValueEventArgs<(VpnSession, VpnConnection)>((session, session?.Connection)));
        }

        private void MoveTo(VpnTunnelState state)
        {
            lock (_sync)
            {
                if (State == state) return;
                State = state;
            }

            StateChanged?.Invoke(this, new ValueEventArgs<VpnTunnelState>(state));
        }
    }
}
