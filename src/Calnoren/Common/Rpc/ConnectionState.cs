/*
 * The four VPN connection states, including both transitions between connected and disconnected.
 */
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    [DataContract]
    public enum ConnectionState
    {
        [EnumMember] Disconnected,
        [EnumMember] Connecting,
        [EnumMember] Connected,
        [EnumMember] Disconnecting
    }
}
