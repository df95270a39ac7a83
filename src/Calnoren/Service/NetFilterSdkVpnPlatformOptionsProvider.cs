/*
 * Wraps another platform options provider so that its NetFilter SDK switch is loaded from the root
 * data container at construction. Each later change is passed through to the wrapped provider.
 */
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
        private readonly IVpnPlatformOptionsProvider _nextProvider;
        private bool _useNetFilterSdk;

        public NetFilterSdkVpnPlatformOptionsProvider(
            IVpnPlatformOptionsProvider provider,
            [Container("/")] IDataContainer dataContainer)
        {
            _nextProvider = Guard.NotNull<IVpnPlatformOptionsProvider>(provider, "Fx");
            Guard.NotNull<IDataContainer>(dataContainer, "Fx");
            // A missing key and a stored false both give false. Assigning through the property
            // also pushes the stored value to the wrapped provider.
            UseNetFilterSdk = dataContainer.TryRead(StorageNames.ManagementServiceUseNetFilterSdkKey, out bool storedValue) && storedValue;
        }

        public bool UseNetFilterSdk
        {
            get
            {
                // Reads the local copy, not the wrapped provider's value.
                return _useNetFilterSdk;
            }
            set
            {
                _useNetFilterSdk = value;
                // Sets the local field first, then forwards the same value, so both providers
                // agree after every assignment.
                _nextProvider.UseNetFilterSdk = value;
            }
        }
    }
}
