/*
 * Registers UpsellRequestsManager as one shared IUpsellRequestsManager, so all callers see the
 * same pending request.
 */
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Service.Configuration
{
    public sealed class UpsellModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton<IUpsellRequestsManager, UpsellRequestsManager>();
        }
    }
}
