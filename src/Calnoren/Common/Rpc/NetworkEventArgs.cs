/*
 * Pairs a network event with its adapter or driver failure, or None.
 */
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    [DataContract]
    public class NetworkEventArgs
    {
        [DataMember]
        public NetworkEvent Event { get; set; }

        [DataMember]
        public ConnectionFailedState FailedState { get; set; }
    }
}
