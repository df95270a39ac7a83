// Stand-in for the maker's VPN SDK network-layer properties (Foundation.Vpn.Security block filter,
// Foundation.Vpn.Networking network-change properties): plain holders that the SDK's components read.
namespace Foundation.Vpn.Security
{
    public interface IBlockFilterPropertiesProvider
    {
        bool IsEnabled { get; set; }

        bool WasConnected { get; set; }
    }

    public sealed class BlockFilterPropertiesProvider : IBlockFilterPropertiesProvider
    {
        public bool IsEnabled { get; set; }

        public bool WasConnected { get; set; }
    }
}

namespace Foundation.Vpn.Networking
{
    public interface INetworkChangePropertiesProvider
    {
        bool IsEnabled { get; set; }

        bool TurnOnForSafeHotspots { get; set; }

        bool TurnOnForUnsafeHotspots { get; set; }

        bool TurnOnForOtherNetworks { get; set; }
    }

    public sealed class NetworkChangePropertiesProvider : INetworkChangePropertiesProvider
    {
        public bool IsEnabled { get; set; }

        public bool TurnOnForSafeHotspots { get; set; }

        public bool TurnOnForUnsafeHotspots { get; set; }

        public bool TurnOnForOtherNetworks { get; set; }
    }
}
