/*
 * Registers the networking singletons of the channel's registry. These include an in-memory
 * service discoverer that a virtual-location selector wraps, plus the load, latency and IP address
 * services.
 */
using Foundation.Vpn.Sdk;
using Calnoren.Service.Backend.Network;
using Calnoren.Service.Management;
using Foundation.Vpn.Client;
using Foundation.Vpn.Sdk.IoC;
using Foundation.Vpn.ServiceDiscovery;

namespace Calnoren.Service.Application
{
  public partial class ManagementChannelImpl
  {
    /// <summary>
    /// Read on each access, so it follows changes to the selected virtual location.
    /// </summary>
    private string VirtualLocation => _virtualLocation.Value;

    private void RegisterNetworkingServices(IServiceRegistrar registrar)
    {
      registrar.RegisterSingleton<IServiceDiscoverer, InMemoryServiceDiscoverer>();
      // Registered after its inner type: resolving IServiceDiscoverer yields
      // VirtualLocationSelector wrapping the in-memory discoverer.
      registrar.RegisterSingletonDecorator<IServiceDiscoverer, VirtualLocationSelector>();
      registrar.RegisterSingleton<IServerLoadService, ServerLoadService>();
      registrar.RegisterSingleton<LoadMonitor>();
      registrar.RegisterSingleton<ILatencyService, LatencyService>();
      registrar.RegisterSingleton<IIPAddressService, IPAddressService>();
    }
  }
}
