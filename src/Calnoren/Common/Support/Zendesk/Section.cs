using System.Runtime.Serialization;

namespace Calnoren.Common.Support.Zendesk
{
    /// <summary>A help centre section, as the client lists it.</summary>
    [DataContract]
    public class Section
    {
        [DataMember] public long Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Description { get; set; }
    }
}
