using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>One advanced configuration property: the scope (type name) it belongs to, its name and value.</summary>
    [DataContract]
    public class ConfigurablePropertyMetadata
    {
        [DataMember]
        public string Scope { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public object Value { get; set; }
    }
}
