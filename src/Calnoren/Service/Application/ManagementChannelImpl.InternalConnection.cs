/*
 * Runs the VPN connect, reconnect, disconnect, suspend and resume paths for the management
 * channel. It calls the connection service, broadcasts state to clients, and records in
 * _wasConnected whether a connection was up. InternalConnectTo and InternalDisconnect update that
 * flag and then may ask the upsell manager for a notification. ResumeHandler takes
 * _uiConnectedLock, waits for a UI client and reconnects with the stored protocol and virtual
 * location. A second class builds tool directory paths next to the entry assembly and per-key
 * folders under common application data.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Foundation.Common;
using Foundation.Common.Networking;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Threading;
using Foundation.Common.Tracking;
using Foundation.Extensions.DataModel;
using Foundation.Premium.DataSync;
using Foundation.Update;
using Foundation.Vpn;
using Foundation.Vpn.BandwidthLimit;
using Foundation.Vpn.Common;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.ServiceHost;

using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using Calnoren.Common.Wcf.Client;
using Calnoren.Common.Wcf.Server;
using Calnoren.Service.Debugging;
using Calnoren.Service.MetaLogging;

using NLog;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl : IManagementChannel
    {
        private async Task InternalConnectTo(string protocol, string location, string reason)
        {
            // Read before Connecting is broadcast, so the upsell check below reflects the state at
            // the moment the call began.
            var isDisconnected = _vpnConnectionService.ConnectionState == ConnectionState.Disconnected;

            _eventsBroadcaster.OnConnectionStateChanged(ConnectionState.Connecting);

            bool wasConnected = false;

            try
            {
                try
                {
                    wasConnected = await _vpnConnectionService.ConnectTo(protocol, location, reason);

                    // Set only when ConnectTo returns without throwing, so a failed attempt leaves
                    // the previously stored protocol for resume to reuse.
                    _protocol.Value = protocol;
                }
                catch (Exception ex)
                {
                    HandleNetworkError(ex);
                    // Network error handling runs first, then the caller still receives the
                    // original exception.
                    throw;
                }
            }
            finally
            {
                // Runs on success and failure alike; when ConnectTo threw, wasConnected is still
                // false, so the flag is cleared.
                _wasConnected.Value = wasConnected;
            }

            // When the Connect upsell is accepted, the disconnected upsell check is skipped.
            if (IsPaidOnly() && isDisconnected && _upsellRequestsManager.TryRequestUpsell(UpsellRequest.Connect))
            {
                return;
            }

            TryRequestDisconnectedUpsellNotification();
        }

        /// <summary>
        /// Unlike InternalConnectTo, errors are logged and handled but never rethrown, and
        /// _wasConnected is not touched.
        /// </summary>
        private async Task InternalReconnect()
        {
            _eventsBroadcaster.OnConnectionStateChanged(ConnectionState.Connecting);

            try
            {
                await _vpnConnectionService.Reconnect();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to internally reconnect");
                HandleNetworkError(ex);
            }
        }

        private async Task InternalDisconnect(ConnectionReason reason)
        {
            // The flag is cleared before the await so code reading it during the disconnect
            // already sees false. If Disconnect throws, the saved value is restored and the state
            // stays as it was.
            var before = _wasConnected.Value;
            _wasConnected.Value = false;

            try
            {
                await _vpnConnectionService.Disconnect(MapConnectionReason(reason));
            }
            catch
            {
                _wasConnected.Value = before;
                throw;
            }

            TryRequestDisconnectedUpsellNotification();
        }

        /// <summary>
        /// Being async void, any exception here could not reach the event raiser, so every failure
        /// is caught and logged instead.
        /// </summary>
        private async void OnNetworkEvent(object sender, NetworkEvent networkEvent, ConnectionFailedState failedState)
        {
            try
            {
                if (networkEvent == NetworkEvent.Disconnected)
                {
                    // For Disconnected, the broadcast waits until the session has ended, so
                    // clients hear of it only after teardown.
                    await _vpnConnectionService.WaitTillSessionEnds();
                }

                _eventsBroadcaster.OnNetworkEvent(new NetworkEventArgs { Event = networkEvent, FailedState = failedState } );
            }
            catch (Exception e)
            {
                Logger.Error(e, CultureInfo.InvariantCulture, "OnNetworkEvent.EventHandler failed. OnNetworkEvent.EventHandler(sender: {0}, networkEvent: {1}, failedState: {2})", sender, networkEvent, failedState);
            }
        }

        private async Task InternalSuspend()
        {
            try
            {
                // Errors are only logged, and the flag below is cleared whether or not the
                // disconnect succeeded.
                await _vpnConnectionService.Disconnect("Suspend");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to disconnect VPN during suspend");
            }

            _wasConnected.Value = false;
        }

        private async Task ResumeHandler(object sender, EventArgs args)
        {
            // Holding the lock serialises resume handling with other code using _uiConnectedLock.
            using (await _uiConnectedLock.LockAsync())
            {
                var isDisconnected = _vpnConnectionService.IsDisconnected();
                // Either source is enough. For example, _wasConnected false after suspend but
                // _wasConnectedBeforeSuspend true still leads to a reconnect.
                var wasConnected = _wasConnected.Value || _wasConnectedBeforeSuspend;

                if (isDisconnected && wasConnected)
                {
                    // If no UI client connects within UiClientConnectTimeout, resume does nothing.
                    if (await WaitForUiClientConnected(UiClientConnectTimeout))
                    {
                        try
                        {
                            await InternalConnectTo(_protocol.Value, _virtualLocation.Value, "Resume");
                        }
                        catch (Exception ex)
                        {
                            // A failed reconnect is only logged, so resume handling itself never
                            // throws from here.
                            Logger.Error(ex, "Failed to connect on resume");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Supplies tool and storage paths. Its static base paths are computed once in the static
    /// constructor and shared by all instances.
    /// </summary>
    sealed internal class ExtProcConfiguration : IExtProcConfiguration
    {
        static readonly NLog.ILogger Logger;
        static readonly string ApplicationBase;
        static readonly string ToolsBase;

        private readonly IProductInstance _product;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExtProcConfiguration(IProductInstance product)
        {
            _product = Guard.NotNull<IProductInstance>(product, "product");
        }

        private IProductInstance Product
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _product; }
        }

        /// <summary>
        /// Resolves to ToolsBase with Tools32 appended, for example an install folder plus
        /// \Tools32.
        /// </summary>
        public string Tools32Directory
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Path.Combine(ToolsBase, "Tools32"); }
        }

        public string Tools64Directory
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Path.Combine(ToolsBase, "Tools64"); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetOrCreateIsolatedStorageDirectory(string key)
        {
            // Key must be non-null because it becomes the last path segment.
            Guard.NotNull<IProductInstance>(Product, "Product");
            Guard.NotNull<string>(key, "key");

            Logger.Trace(CultureInfo.InvariantCulture, "ExtProcConfiguration.GetOrCreateUniquePath(product: {0}, key: {1}). Product.DisplayName: {2}", Product, key, Product.DisplayName);

            var commonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            Logger.Trace("Environment.GetFolderPath {0}", commonAppDataFolder);

            // The result is CommonApplicationData\DisplayName\key. This path is shared by all
            // users, and the folder is created when it is missing.
            var path = Path.Combine(commonAppDataFolder, Product.DisplayName, key);
            Directory.CreateDirectory(path);
            return path;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        static ExtProcConfiguration()
        {
            Logger = NLog.LogManager.GetCurrentClassLogger();
            // Directory containing the entry assembly's file; ToolsBase below is its full-path
            // form, which both tool directory properties build on.
            ApplicationBase = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            ToolsBase = Path.GetFullPath(ApplicationBase);
        }
    }
}
