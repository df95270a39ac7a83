/*
 * Tells the client whether this run is normal, the first, or the first after an update, which
 * actions remain, and whether first run is done.
 */
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    [DataContract]
    public enum FirstRunFlag
    {
        [EnumMember] AppRunStateNormal,
        [EnumMember] AppRunStateFirst,
        [EnumMember] AppRunStateUpdate
    }

    [DataContract]
    public class FirstRunState
    {
        [DataMember]
        public FirstRunFlag FirstRunFlag { get; set; }

        [DataMember]
        public string[] RequiredActions { get; set; }

        [DataMember]
        public bool IsCompleted { get; set; }
    }
}
