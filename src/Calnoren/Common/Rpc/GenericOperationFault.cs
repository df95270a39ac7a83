using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>Detail of the fault a failed channel operation sends: the operation and the root message.</summary>
    [DataContract]
    public class GenericOperationFault
    {
        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public string Problem { get; set; }
    }
}
