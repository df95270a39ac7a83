// Stand-in for the maker's VPN client load monitor (Foundation.Vpn.Client): reads the load of the current virtual
// location from the server load service.
using System;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk.IoC;
using Foundation.Vpn.ServiceDiscovery;

namespace Foundation.Vpn.Client
{
    public sealed class LoadMonitor
    {
        private readonly IServerLoadService _serverLoadService;
        private readonly IValueProvider<string> _virtualLocation;

        public LoadMonitor(IServerLoadService serverLoadService, [Key("VirtualLocation")] IValueProvider<string> virtualLocation)
        {
            _serverLoadService = serverLoadService ?? throw new ArgumentNullException(nameof(serverLoadService));
            _virtualLocation = virtualLocation ?? throw new ArgumentNullException(nameof(virtualLocation));
        }

        public double GetServerLoad() => _serverLoadService.GetServerLoad(_virtualLocation.Value);
    }
}
