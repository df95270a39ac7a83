// Stand-in for the maker's VPN SDK common types (Foundation.Vpn.Common): protocols, locations, the session and
// connection the tunnel reports, its traffic counters and adapter failures.
using System;
using System.Collections.Generic;

namespace Foundation.Vpn.Common
{
    public sealed class Protocol
    {
        public Protocol(string name) { Name = name; }

        public string Name { get; }
    }

    public static class VpnProtocols
    {
        public const string IpSec = "IPsec";
        public const string OpenVpn = "OpenVPN";
        public const string WireGuard = "WireGuard";

        public static readonly IReadOnlyList<string> All = new[] { IpSec, OpenVpn, WireGuard };
    }

    public sealed class VpnLocation
    {
        /// <summary>The location that lets the service pick the server.</summary>
        public static readonly VpnLocation Default = new VpnLocation("optimal");

        public VpnLocation(string code) { Code = code; }

        public string Code { get; }
    }

    public sealed class VpnConnection
    {
        public VpnConnection(string protocol, string location)
        {
            Protocol = protocol;
            Location = location;
        }

        public string Protocol { get; }

        public string Location { get; }
    }

    public sealed class VpnSession
    {
        public VpnSession(VpnConnection connection)
        {
            Connection = connection;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public VpnConnection Connection { get; }
    }

    public struct VpnConnectionCounters
    {
        public VpnConnectionCounters(long receivedBytes, long transmittedBytes)
        {
            ReceivedBytes = receivedBytes;
            TransmittedBytes = transmittedBytes;
        }

        public long ReceivedBytes { get; }

        public long TransmittedBytes { get; }

        public void Deconstruct(out long receivedBytes, out long transmittedBytes)
        {
            receivedBytes = ReceivedBytes;
            transmittedBytes = TransmittedBytes;
        }
    }

    public interface IVpnSessionStatistic
    {
        VpnConnectionCounters Counters { get; }

        event EventHandler<Foundation.Common.ValueEventArgs<VpnConnectionCounters>> CountersChanged;
    }

    public enum NetworkAdapterStatus
    {
        Ok,
        AdapterNotFound,
        AdapterNotInstalled,
        AdapterNotSupported,
        VersionMismatch,
        Corrupted
    }

    public class VpnAdapterException : Exception
    {
        public VpnAdapterException(NetworkAdapterStatus adapterStatus)
            : base("The virtual network adapter is not usable: " + adapterStatus + ".")
        {
            AdapterStatus = adapterStatus;
        }

        public NetworkAdapterStatus AdapterStatus { get; }
    }
}
