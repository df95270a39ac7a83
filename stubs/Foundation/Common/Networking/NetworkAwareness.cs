// Stand-in for the maker's network awareness (Foundation.Common.Networking): reads this machine's network interfaces
// through System.Net.NetworkInformation and follows its address and availability changes; traffic counts as diverted
// while the tunnel stand-in (Foundation.Vpn.VpnTunnel) is connected.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Vpn;

namespace Foundation.Common.Networking
{
    public interface INetworkChangeManager
    {
        event EventHandler NetworkChanged;
    }

    public interface INetworkDiscoveryManager
    {
        /// <summary>The kinds of the active network interfaces, e.g. "Ethernet".</summary>
        string[] CurrentNetworkTypes { get; }

        /// <summary>The first IPv4 address of an active interface; empty when there is none.</summary>
        string IPv4Address { get; }

        bool IsConnectedToInternet { get; }

        Task<bool> WaitForInternetConnection(TimeSpan timeout);
    }

    public interface INetworkStateAwareness
    {
        event EventHandler<ValueEventArgs<bool>> IsTrafficDivertedChanged;
    }

    internal static class Interfaces
    {
        /// <summary>Up (or of unknown state, as tunnels often are) and not loopback.</summary>
        public static NetworkInterface[] Active()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                && (n.OperationalStatus == OperationalStatus.Up || n.OperationalStatus == OperationalStatus.Unknown)
                                && IPv4(n).Any(a => !IPAddress.IsLoopback(a)))
                    .ToArray();
            }
            catch (NetworkInformationException)
            {
                return new NetworkInterface[0];
            }
        }

        public static IEnumerable<IPAddress> IPv4(NetworkInterface networkInterface)
            => networkInterface.GetIPProperties().UnicastAddresses
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork);

        public static bool HasGateway(NetworkInterface networkInterface)
            => networkInterface.GetIPProperties().GatewayAddresses
                .Any(g => g.Address != null && !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any));
    }

    public sealed class NetworkChangeManager : INetworkChangeManager, IDisposable
    {
        public NetworkChangeManager()
        {
            NetworkChange.NetworkAddressChanged += HandleAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += HandleAvailabilityChanged;
        }

        public event EventHandler NetworkChanged;

        private void HandleAddressChanged(object sender, EventArgs args) => NetworkChanged?.Invoke(this, EventArgs.Empty);

        private void HandleAvailabilityChanged(object sender, NetworkAvailabilityEventArgs args) => NetworkChanged?.Invoke(this, EventArgs.Empty);

        public void Dispose()
        {
            NetworkChange.NetworkAddressChanged -= HandleAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= HandleAvailabilityChanged;
        }
    }

    public sealed class NetworkDiscoveryManager : INetworkDiscoveryManager
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

        public string[] CurrentNetworkTypes
            => Interfaces.Active().Select(n => n.NetworkInterfaceType.ToString()).Distinct().ToArray();

        public string IPv4Address
        {
            get
            {
                var active = Interfaces.Active();
                var address = active.Where(Interfaces.HasGateway).Concat(active)
                    .SelectMany(Interfaces.IPv4)
                    .FirstOrDefault(a => !IPAddress.IsLoopback(a));
                return address?.ToString() ?? string.Empty;
            }
        }

        /// <summary>An active interface has a default gateway.</summary>
        public bool IsConnectedToInternet => Interfaces.Active().Any(Interfaces.HasGateway);

        public async Task<bool> WaitForInternetConnection(TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!IsConnectedToInternet)
            {
                if (stopwatch.Elapsed >= timeout) return false;
                await Task.Delay(PollInterval).ConfigureAwait(false);
            }
            return true;
        }
    }

    /// <summary>Traffic counts as diverted while the tunnel stand-in is connected; checked again on each of its state changes.</summary>
    public sealed class NetworkStateAwareness : INetworkStateAwareness, IDisposable
    {
        private readonly object _sync = new object();
        private readonly VpnTunnel _tunnel;
        private bool _isTrafficDiverted;

        public NetworkStateAwareness(VpnTunnel tunnel)
        {
            _tunnel = tunnel ?? throw new ArgumentNullException(nameof(tunnel));
            _isTrafficDiverted = _tunnel.State == VpnTunnelState.Connected;
            _tunnel.StateChanged += HandleTunnelStateChanged;
        }

        public event EventHandler<ValueEventArgs<bool>> IsTrafficDivertedChanged;

        private void HandleTunnelStateChanged(object sender, ValueEventArgs<VpnTunnelState> args)
        {
            var diverted = args.Value == VpnTunnelState.Connected;
            lock (_sync)
            {
                if (diverted == _isTrafficDiverted) return;
                _isTrafficDiverted = diverted;
            }
            IsTrafficDivertedChanged?.Invoke(this, new ValueEventArgs<bool>(diverted));
        }

        public void Dispose() => _tunnel.StateChanged -= HandleTunnelStateChanged;
    }
}
