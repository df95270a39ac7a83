using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Service.Application
{
    /// <summary>The channel's feature objects, resolved from its service registry.</summary>
    internal sealed class Features
    {
        private readonly IServiceRegistry _serviceRegistry;

        public Features(IServiceRegistry serviceRegistry)
        {
            _serviceRegistry = serviceRegistry;
        }

        public T Get<T>() => _serviceRegistry.GetInstance<T>();
    }
}
