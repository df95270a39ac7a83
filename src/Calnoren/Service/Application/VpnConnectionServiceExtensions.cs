using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Service.Backend.VpnConnection;
using JetBrains.Annotations;


namespace Calnoren.Service.Application
{
    /// <summary>
    ///     Provides extension methods for <see cref="IVpnConnectionService" />.
    /// </summary>
    [PublicAPI]
    public static class VpnConnectionServiceExtensions
    {
        #region Public Static Methods

        /// <summary>
        ///     Checks VPN connection state. Connection state dos not engaged in VPN connection indicated as <see langword="true"/>, otherwise this method indicates <see langword="false"/>.
        /// </summary>
        /// <param name="vpnConnectionService">
        ///     Target VPN connection service.
        /// </param>
        /// <returns>
        ///     <see langword="true" /> if the VPN connection state dos not engaged in VPN connection, otherwise <see langword="false" />.
        /// </returns>
        public static bool IsDisconnected(this IVpnConnectionService vpnConnectionService)
        {
            // Only Connecting and Connected count as engaged; any other state, including ones
            // added later, reports disconnected.
            switch (vpnConnectionService.ConnectionState)
            {
                case ConnectionState.Connecting:
                case ConnectionState.Connected:
                    return false;
                default:
                    return true;
            }

        }

        /// <summary>
        ///     Reconnect current VPN connection.
        /// </summary>
        /// <param name="vpnConnectionService">
        ///     Target VPN connection service.
        /// </param>
        /// <returns>
        ///     <see cref="Task"/> to asynchronous operation.
        /// </returns>
        public static Task Reconnect(this IVpnConnectionService vpnConnectionService)
        {
            // The reconnect is always requested with the reason "Application".
            return vpnConnectionService.Reconnect("Application");
        }

        #endregion
    }
}
