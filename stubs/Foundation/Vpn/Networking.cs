// Stand-in for the maker's networking helpers (Foundation.Common.Networking, Foundation.Vpn.Networking): the local
// interface addresses (read from the machine) and the search for a free virtual adapter subnet.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Foundation.Common.Networking
{
    public static class NetworkExtension
    {
        public static IEnumerable<UnicastIPAddressInformation> GetAllInterfaceIpAddresses(AddressFamily family)
            => NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Where(address => address.Address.AddressFamily == family)
                .ToArray();
    }
}

namespace Foundation.Vpn.Networking
{
    public static class IPAddressManager
    {
        private const int MaxSubnets = 256;

        /// <summary>
        /// Looks from the subnet of <paramref name="localAddress"/> upwards for the first subnet of the same size that
        /// holds no occupied address; on success the local and remote addresses keep their place in the new subnet.
        /// </summary>
        public static bool TryGetFirstAvailableLocalAddress(
            string localAddress,
            string networkMask,
            IEnumerable<IPAddress> occupiedAddresses,
            ref (string LocalAddress, string RemoteAddress, string NetworkMask) address)
        {
            var mask = ToUInt(networkMask);
            var local = ToUInt(localAddress);
            var remote = ToUInt(address.RemoteAddress);
            var size = (ulong) ~mask + 1;
            var occupiedSubnets = new HashSet<uint>(occupiedAddresses
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => ToUInt(a.ToString()) & mask));

            for (ulong subnet = local & mask, i = 0; i < MaxSubnets && subnet + size <= uint.MaxValue; i++, subnet += size)
            {
                if (occupiedSubnets.Contains((uint) subnet))
                {
                    continue;
                }

                address = (FromUInt((uint) subnet | (local & ~mask)), FromUInt((uint) subnet | (remote & ~mask)), networkMask);
                return true;
            }

            return false;
        }

        private static uint ToUInt(string address)
        {
            var bytes = IPAddress.Parse(address).GetAddressBytes();
            return (uint) bytes[0] << 24 | (uint) bytes[1] << 16 | (uint) bytes[2] << 8 | bytes[3];
        }

        private static string FromUInt(uint value)
            => new IPAddress(new[] { (byte) (value >> 24), (byte) (value >> 16), (byte) (value >> 8), (byte) value }).ToString();
    }
}
