/*
 * Kinds of network failure the service reports through NetworkEventArgs.
 */
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    [DataContract]
    public enum NetworkEvent
    {
        [EnumMember] Disconnected,
        [EnumMember] Broken,
        [EnumMember] FailedToConnect
    }
}
