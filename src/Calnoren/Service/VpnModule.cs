using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Vpn;
using Foundation.Vpn.Common;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;
using Foundation.Vpn.ServiceDiscovery;

namespace Calnoren.Service
{
    /// <summary>
    /// Registers the tunnel with its session events and statistics, the platform options and the virtual
    /// interface configuration.
    /// </summary>
    internal sealed class VpnModule : IServiceModule
    {
        /// <remarks>
        /// The container is the registry's root container; the services below reach it through [Container].
        /// </remarks>
        public VpnModule(IDataContainer dataContainer)
        {
            Guard.ArgumentNotNull(dataContainer, nameof(dataContainer));
        }

        public void Register(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton<VpnTunnel>();
            registrar.RegisterSingleton<IVpnSessionEvents>(registry => registry.GetInstance<VpnTunnel>());
            registrar.RegisterSingleton<IVpnSessionStatistic>(registry => registry.GetInstance<VpnTunnel>());

            // The stored NetFilter SDK choice is applied over the SDK's own platform options.
            registrar.RegisterSingleton<IVpnPlatformOptionsProvider, VpnPlatformOptionsProvider>();
            registrar.RegisterSingletonDecorator<IVpnPlatformOptionsProvider, NetFilterSdkVpnPlatformOptionsProvider>();

            registrar.RegisterSingleton<IInterfaceConfigDiscoverer, InterfaceConfigDiscoverer>();
            registrar.RegisterSingleton<IVpnInterfaceConfigurationProvider, DefaultVpnInterfaceConfigurationProvider>();
        }
    }
}
