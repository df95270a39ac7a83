using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;
using Foundation.Vpn.Security;
using ServiceApp;

namespace Calnoren.Service.DataPath
{
    /// <summary>The data path: network-layer configuration and the block filter, decorated with the stored switches.</summary>
    public sealed class DataPathModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton<NetworkLayerConfiguration>();
            registrar.RegisterSingleton<IBlockFilterPropertiesProvider, BlockFilterPropertiesProvider>();
            registrar.RegisterSingletonDecorator<IBlockFilterPropertiesProvider, ConfiguredBlockFilterPropertiesProvider>();
        }
    }
}
