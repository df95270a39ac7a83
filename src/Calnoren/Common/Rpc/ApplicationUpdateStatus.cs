/*
 * Reports to the client whether an application update is available.
 */
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    [DataContract]
    public class ApplicationUpdateStatus
    {
        [DataMember]
        public bool IsAvailable { get; set; }
    }
}
