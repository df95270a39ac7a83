using Calnoren.Common.Support.Zendesk;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;
using Foundation.Vpn.Support.HelpCenter;

namespace Calnoren.Service.Support
{
    /// <summary>Registers the help centre (the one named by the configuration) and its request client.</summary>
    public class SupportModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton(_ => HelpCenterServer.Default);
            registrar.RegisterSingleton<ZendeskSupportRequest>();
        }
    }
}
