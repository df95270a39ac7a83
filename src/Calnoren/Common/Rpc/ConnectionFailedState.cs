/*
 * Why a VPN connection attempt failed, mostly adapter or driver problems; None means there was no
 * failure.
 */
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    [DataContract]
    public enum ConnectionFailedState
    {
        [EnumMember] None,
        [EnumMember] Unknown,
        [EnumMember] AdapterNotFound,
        [EnumMember] AdapterNotInstalled,
        [EnumMember] AdapterNotSupported,
        [EnumMember] DriverVersionMismatch,
        [EnumMember] DriverCorrupted,
        [EnumMember] CannotCreateVirtualAdapter
    }
}
