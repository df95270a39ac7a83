/*
 * Keeps a VPN interface configuration in a data container and returns an up-to-date copy on
 * request. The configuration holds local and remote addresses, mask, interface config and a
 * collision flag. Event-bus interface-config updates replace the stored interface config, and
 * network events reporting that the virtual adapter could not be created set the collision flag.
 * GetVpnInterfaceConfiguration queries fresh interface config and, if the flag is set, picks a
 * local address no IPv4 interface uses. It then stores the result with the flag cleared. Every
 * read-modify-write of the stored value takes one upgradeable read lock and upgrades to a write
 * lock only for the store.
 */
#pragma warning disable RCS1163 // Unused parameter
#pragma warning disable CA1801 // Unused parameter

using System;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Events;
using Foundation.Common.Networking;
using Foundation.Common.Serialization;
using Foundation.Vpn;
using Foundation.Vpn.Common;
using Foundation.Vpn.Sdk.IoC;
using Foundation.Vpn.ServiceDiscovery;
using Foundation.Vpn.ServiceDiscovery.Events;
using Calnoren.Service.Management;
using NLog;

namespace Calnoren.Service
{
    internal sealed class DefaultVpnInterfaceConfigurationProvider : IVpnInterfaceConfigurationProvider, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Only one thread can hold the upgradeable read lock at a time, so two updaters cannot
        /// interleave their read and write of the stored value and lose an update.
        /// </summary>
        private readonly ReaderWriterLockSlim _lockSlim;
        /// <summary>
        /// Persisted through the data container under StorageNames.CurrentConfiguration, created
        /// with VpnInterfaceConfiguration.Default as its default.
        /// </summary>
        private readonly IValuable<VpnInterfaceConfiguration> _vpnInterfaceConfigurationValuable;
        private readonly IDisposable _subscription;
        private readonly IDisposable _networkEventSubscription;
        private IInterfaceConfigDiscoverer InterfaceConfigDiscoverer { get; }

        /// <exception cref="OperationCanceledException">
        /// The provided token has been requested cancellation.
        /// </exception>
        public async ValueTask<VpnInterfaceConfiguration> GetVpnInterfaceConfiguration(CancellationToken token)
        {
            // Awaited before the lock is taken and nothing is awaited while it is held, because
            // ReaderWriterLockSlim must be exited on the thread that entered it. A cancelled token
            // throws here, before any stored state changes.
            var config = await InterfaceConfigDiscoverer.QueryInterfaceConfig(token);
            _lockSlim.EnterUpgradeableReadLock();
            try
            {
                var configuration = _vpnInterfaceConfigurationValuable.Value;
                // Starts as the stored addresses and is used unchanged unless a collision was
                // recorded.
                var addr = (configuration.LocalAddress, configuration.RemoteAddress, configuration.NetworkMask);

                if (configuration.Collision)
                {
                    // Allow assignment of an IP address where a collision has previously occurred.
                    var occupiedAddresses = NetworkExtension.GetAllInterfaceIpAddresses(AddressFamily.InterNetwork)
                        .Select(address => address.Address)
                        .Distinct()
                        .ToImmutableHashSet();
                    // On success the call may overwrite addr through the ref parameter with the
                    // chosen address, remote address and mask.
                    if (!Foundation.Vpn.Networking.IPAddressManager.TryGetFirstAvailableLocalAddress(
                        configuration.LocalAddress,
                        configuration.NetworkMask,
                        occupiedAddresses,
                        ref addr))
                    {
                        Logger.Warn("Unable to find available local address");
                        // The stored value is left untouched with Collision still true, so the
                        // next call searches again.
                        return null;
                    }
                }

                // The returned value always has Collision false and the freshly queried interface
                // config.
                var result = VpnInterfaceConfiguration.CreateBuilder()
                    .WithCollision(false)
                    .WithInterfaceConfig(config)
                    .WithLocalAddress(addr.LocalAddress)
                    .WithRemoteAddress(addr.RemoteAddress)
                    .WithNetworkMask(addr.NetworkMask)
                    .Build();

                // Upgrading inside the upgradeable read lock keeps the value read at the start
                // unchanged until this write.
                _lockSlim.EnterWriteLock();
                try
                {
                    _vpnInterfaceConfigurationValuable.Value = result;
                }
                finally
                {
                    _lockSlim.ExitWriteLock();
                }

                return result;
            }
            finally
            {
                _lockSlim.ExitUpgradeableReadLock();
            }
        }

        public DefaultVpnInterfaceConfigurationProvider(
            [Container("Fx")] IDataContainer dataContainer,
            IEventBus eventBus,
            IManagementEventDispatcher eventDispatcher,
            IInterfaceConfigDiscoverer interfaceConfigDiscoverer)
        {
            _lockSlim = new ReaderWriterLockSlim();
            // These arguments are only checked; the discoverer is the only one kept.
            Guard.NotNull<IDataContainer>(dataContainer, "Fx");
            Guard.NotNull<IEventBus>(eventBus, "Fx");
            Guard.NotNull<IManagementEventDispatcher>(eventDispatcher, "Fx");
            InterfaceConfigDiscoverer = Guard.NotNull<IInterfaceConfigDiscoverer>(interfaceConfigDiscoverer, "Fx");

            BitCodec.RegisterCodec(DataContractCodec.Create<VpnInterfaceConfiguration>());
            _vpnInterfaceConfigurationValuable = dataContainer.CreateDataContractValuable(
                StorageNames.CurrentConfiguration,
                VpnInterfaceConfiguration.Default);

            _subscription = eventBus.Subscribe<InterfaceConfigUpdatedEvent>(args => OnInterfaceConfigChanged(args));

            // A named local function gives one delegate instance, so the -= at unsubscription
            // removes the same handler that += added.
            void onNetworkEvent(object sender, ValueEventArgs<Calnoren.Common.Rpc.NetworkEventArgs> args) => HandleNetworkEvent(sender, args);
            eventDispatcher.NetworkEvent += onNetworkEvent;
            _networkEventSubscription = Disposable.Create(() => eventDispatcher.NetworkEvent -= onNetworkEvent);
        }

        private void HandleNetworkEvent(object sender, ValueEventArgs<Calnoren.Common.Rpc.NetworkEventArgs> args)
        {
            // Only the CannotCreateVirtualAdapter failure marks a collision; other failed states
            // leave the configuration as it is.
            if (_vpnInterfaceConfigurationValuable != null && args.Value.FailedState == Calnoren.Common.Rpc.ConnectionFailedState.CannotCreateVirtualAdapter)
            {
                _lockSlim.EnterUpgradeableReadLock();
                try
                {
                    // Copies the stored configuration and changes only the flag, so the next
                    // GetVpnInterfaceConfiguration call picks a new local address.
                    var updatedConfiguration = VpnInterfaceConfiguration.CreateBuilder(_vpnInterfaceConfigurationValuable.Value)
                        .WithCollision(true)
                        .Build();

                    _lockSlim.EnterWriteLock();
                    try
                    {
                        _vpnInterfaceConfigurationValuable.Value = updatedConfiguration;
                    }
                    finally
                    {
                        _lockSlim.ExitWriteLock();
                    }
                }
                finally
                {
                    _lockSlim.ExitUpgradeableReadLock();
                }
            }
        }

        private void OnInterfaceConfigChanged(InterfaceConfigUpdatedEvent e)
        {
            if (_vpnInterfaceConfigurationValuable == null)
            {
                return;
            }
            _lockSlim.EnterUpgradeableReadLock();
            try
            {
                // Replaces only the interface config and keeps the addresses and the collision
                // flag.
                var updatedConfiguration = VpnInterfaceConfiguration.CreateBuilder(_vpnInterfaceConfigurationValuable.Value)
                    .WithInterfaceConfig(e.Config)
                    .Build();

                _lockSlim.EnterWriteLock();
                try
                {
                    _vpnInterfaceConfigurationValuable.Value = updatedConfiguration;
                }
                finally
                {
                    _lockSlim.ExitWriteLock();
                }
            }
            finally
            {
                _lockSlim.ExitUpgradeableReadLock();
            }
        }

        public void Dispose()
        {
            // Both subscriptions are disposed before the lock, so no new event reaches a handler
            // after the lock is gone.
            _subscription.Dispose();
            _networkEventSubscription.Dispose();
            _lockSlim.Dispose();
        }
    }
}
