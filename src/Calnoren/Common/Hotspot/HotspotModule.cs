using Foundation.Common.Networking;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Common.Hotspot
{
    /// <summary>
    /// Registers what the hotspot features watch: the networks this machine is on, their changes, and whether
    /// traffic goes through a tunnel.
    /// </summary>
    public sealed class HotspotModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton<INetworkChangeManager, NetworkChangeManager>();
            registrar.RegisterSingleton<INetworkDiscoveryManager, NetworkDiscoveryManager>();
            registrar.RegisterSingleton<INetworkStateAwareness, NetworkStateAwareness>();
        }
    }
}
