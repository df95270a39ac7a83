/*
 * Registers the existing shared sign-in backend instance and AppConfigService as the singleton
 * behind IAppConfigService.
 */
using Foundation.Vpn.Authorization;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Service.Backend
{
    public sealed class BackendModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            registrar.RegisterInstance<ISignInBackend>(SignInBackend.Instance);
            registrar.RegisterSingleton<IAppConfigService, AppConfigService>();
        }
    }
}
