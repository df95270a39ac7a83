using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Vpn;

namespace Calnoren.Service.Vpn
{
    /// <summary>
    /// Last link of the configurator chain: applies the platform options (NetFilter SDK driver on or off).
    /// </summary>
    sealed class PlatformConnectionConfigurator : IVpnConnectionConfigurator
    {
        readonly IVpnPlatformOptionsProvider _platformOptions;

        public PlatformConnectionConfigurator(IVpnPlatformOptionsProvider platformOptions)
        {
            _platformOptions = platformOptions.EnsureNotNull(nameof(platformOptions));
        }

        public ValueTask ConfigureOptions(VpnOptionsBuilder builder, CancellationToken token)
        {
            builder.EnsureNotNull(nameof(builder));
            token.ThrowIfCancellationRequested();
            builder.UseNetFilterSdk(_platformOptions.UseNetFilterSdk);
            return default(ValueTask);
        }
    }
}
