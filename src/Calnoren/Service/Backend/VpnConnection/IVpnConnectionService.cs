using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Calnoren.Common.Rpc;

namespace Calnoren.Service.Backend.VpnConnection
{
    /// <summary>
    /// The service's VPN connection: builds the options through the configurator chain and drives the tunnel.
    /// </summary>
    public interface IVpnConnectionService
    {
        ConnectionState ConnectionState { get; }

        VpnConnectionStatus CurrentState { get; }

        /// <summary>The address seen outside before the tunnel came up.</summary>
        IValueProvider<string> OriginalExternalIp { get; }

        IEnumerable<string> Protocols { get; }

        event EventHandler<ValueEventArgs<ConnectionState>> ConnectionStateChanged;

        /// <summary>Connects to the selected virtual location.</summary>
        Task Connect(string protocol, string reason);

        /// <summary>Connects to the given location; true when the tunnel is up afterwards.</summary>
        Task<bool> ConnectTo(string protocol, string location, string reason);

        /// <summary>Connects again with the last protocol to the selected virtual location.</summary>
        Task Reconnect(string reason);

        Task Disconnect(string reason);

        /// <summary>Completes once no session is running.</summary>
        Task WaitTillSessionEnds();
    }

    public sealed class VpnConnectionStatus
    {
        public VpnConnectionStatus(ConnectionState vpnState, string vpnError, string serverInfo)
        {
            VpnState = vpnState;
            VpnError = vpnError;
            ServerInfo = serverInfo;
        }

        public ConnectionState VpnState { get; }

        /// <summary>Message of the last failed connect, empty after a successful one.</summary>
        public string VpnError { get; }

        /// <summary>Location of the running session, empty without one.</summary>
        public string ServerInfo { get; }
    }
}
