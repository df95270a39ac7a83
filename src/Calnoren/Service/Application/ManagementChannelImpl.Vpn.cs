using Foundation.Vpn.Sdk;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Vpn;
using Foundation.Vpn.Sdk.IoC;
using Calnoren.Common.Rpc;
using Calnoren.Service.Backend.VpnConnection;
using Calnoren.Service.Management;
using Calnoren.Service.Vpn;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl
    {
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        private void RegisterSessionServices(IServiceRegistrar registrar)
        {
            // The interface configuration provider listens to the network events this broadcaster sends.
            registrar.RegisterInstance<IManagementEventDispatcher>(_eventsBroadcaster);

            // Options are built along the chain: general settings first, then the platform options.
            registrar.RegisterSingleton<IVpnConnectionConfigurator, PlatformConnectionConfigurator>();
            registrar.RegisterSingletonDecorator<IVpnConnectionConfigurator, GeneralSettingsConnectionConfigurator>();
            registrar.RegisterSingleton<IVpnConnectionService, VpnConnectionService>();
        }

        /// <summary>
        /// Without a location the selected virtual location is used.
        /// </summary>
        private Task ConnectToImpl(string location, string protocol, ConnectionReason reason, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var source = MapConnectionReason(reason);
            return location == null ? InternalConnect(protocol, source) : InternalConnectTo(protocol, location, source);
        }

        /// <summary>
        /// The wake-up reconnect: the resume auto-connect, with the stored protocol and location.
        /// </summary>
        private Task ConnectTo() => StartServiceCore();
    }
}
