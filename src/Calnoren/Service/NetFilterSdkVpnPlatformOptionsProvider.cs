using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Vpn;
using Foundation.Vpn.Common;
using Foundation.Vpn.Sdk.IoC;
using NLog;

namespace Calnoren.Service
{
    internal sealed class NetFilterSdkVpnPlatformOptionsProvider : IVpnPlatformOptionsProvider
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IVpnPlatformOptionsProvider NextProvider;
        private bool m_useNetFilterSdk;

        public NetFilterSdkVpnPlatformOptionsProvider(
            IVpnPlatformOptionsProvider provider,
            [Container("/")] IDataContainer dataContainer)
        {
            NextProvider = Guard.NotNull<IVpnPlatformOptionsProvider>(provider, "Fx");
            Guard.NotNull<IDataContainer>(dataContainer, "Fx");
            // A missing key and a stored false both turn the driver off.
            UseNetFilterSdk = dataContainer.TryRead(StorageNames.ManagementServiceUseNetFilterSdkKey, out bool val) && val;
        }

        public bool UseNetFilterSdk
        {
            get
            {
                return m_useNetFilterSdk;
            }
            // Setting this property also passes the value to the next provider, so the constructor
            // applies the saved setting to it as well.
            set
            {
                m_useNetFilterSdk = value;
                NextProvider.UseNetFilterSdk = value;
            }
        }
    }
}
