/*
 * Passes the block filter's enabled flag and the "was connected" flag through to another
 * IBlockFilterPropertiesProvider and keeps both in step with their sources. The constructor seeds
 * the inner provider from the configuration and the WasConnected value provider, then subscribes
 * to changes on each. Dispose removes both subscriptions.
 */
using System;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Security;
using Calnoren.Service.DataPath;
using Foundation.Vpn.Sdk.IoC;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Vpn;

namespace ServiceApp
{
    sealed class ConfiguredBlockFilterPropertiesProvider : IBlockFilterPropertiesProvider, IDisposable
    {
        readonly IDisposable _blockFilterSubscription;
        readonly IDisposable _wasConnectedSubscription;
        readonly IBlockFilterPropertiesProvider _nextProvider;

        public ConfiguredBlockFilterPropertiesProvider(IBlockFilterPropertiesProvider nextProvider, NetworkLayerConfiguration configuration, [Key("WasConnected")] IValueProvider<Bool> wasConnectedProvider)
        {
            // The arguments are checked before anything is written, so a null argument leaves the
            // inner provider untouched.
            _nextProvider = nextProvider ?? throw new ArgumentNullException(nameof(nextProvider));

            if (wasConnectedProvider == null)
                throw new ArgumentNullException(nameof(wasConnectedProvider));
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            // The inner provider gets the current values first, and later change events overwrite
            // them.
            NextProvider.IsEnabled = configuration.BlockFilter;
            NextProvider.WasConnected = (bool)wasConnectedProvider.Value;

            void OnBlockFilterChanged(object sender, Foundation.Common.ValueEventArgs<bool> e) => NextProvider.IsEnabled = e.Value;
            configuration.BlockFilterChanged += OnBlockFilterChanged;

            // Wrapping the unsubscribe in a disposable lets Dispose detach the local handler,
            // which could not be referenced again otherwise.
            _blockFilterSubscription = Foundation.Common.Disposable.Create(() => configuration.BlockFilterChanged -= OnBlockFilterChanged);

            void OnWasConnectedChanged(object sender, Foundation.Common.ValueEventArgs<Foundation.Common.Bool> e) => NextProvider.WasConnected = (bool)e.Value;

            // The out subscription can stay null if observing fails, which is why Dispose uses a
            // null-conditional call on it.
            wasConnectedProvider.TryObserveValueChanged<Bool>(OnWasConnectedChanged, out _wasConnectedSubscription);
        }

        IBlockFilterPropertiesProvider NextProvider => _nextProvider;

        public bool IsEnabled
        {
            get => NextProvider.IsEnabled;
            set => NextProvider.IsEnabled = value;
        }

        public bool WasConnected
        {
            get => NextProvider.WasConnected;
            set => NextProvider.WasConnected = value;
        }

        public void Dispose()
        {
            _blockFilterSubscription.Dispose();
            _wasConnectedSubscription?.Dispose();
        }
    }
}
