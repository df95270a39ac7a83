/*
 * What triggered a request, passed with Connect, ConnectTo and Disconnect.
 */
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    [DataContract]
    public enum ConnectionReason
    {
        [EnumMember] User,
        [EnumMember] OftenForgot,
        [EnumMember] HotKey,
        [EnumMember] SystemTrayIcon,
        [EnumMember] MetroTile,
        [EnumMember] Other
    }
}
