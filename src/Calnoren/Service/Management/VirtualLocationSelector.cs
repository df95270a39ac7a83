using Foundation.Common.Rpc;
using System;
using System.Linq;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk.IoC;
using Foundation.Vpn.ServiceDiscovery;

namespace Calnoren.Service.Management
{
    /// <summary>
    /// Wraps service discovery: each query publishes the codes of the discovered locations as metadata of the
    /// virtual location value, under <see cref="VirtualLocationListMetadataKey"/>, for the clients that ask for the
    /// available locations.
    /// </summary>
    public sealed class VirtualLocationSelector : IServiceDiscoverer
    {
        public static readonly Guid VirtualLocationListMetadataKey = new Guid("6f1d3c52-8a47-4e0b-9b6e-2c5a7d0e4f18");

        private readonly IServiceDiscoverer _discoverer;
        private readonly Valuable<string> _virtualLocation;

        public VirtualLocationSelector(IServiceDiscoverer discoverer, [Key("VirtualLocation")] Valuable<string> virtualLocation)
        {
            _discoverer = discoverer ?? throw new ArgumentNullException(nameof(discoverer));
            _virtualLocation = virtualLocation ?? throw new ArgumentNullException(nameof(virtualLocation));
        }

        public async Task<VirtualLocationInfo[]> QueryVirtualLocations()
        {
            var locations = await _discoverer.QueryVirtualLocations().ConfigureAwait(false);
            _virtualLocation.SetMetadata(VirtualLocationListMetadataKey, new KeyedValueMetadata
            {
                Key = VirtualLocationListMetadataKey,
                Value = locations.Select(location => location.Code).ToArray()
            });
            return locations;
        }
    }
}
