using System.Runtime.Serialization;

namespace Calnoren.Common.Support.Zendesk
{
    /// <summary>A support ticket; Id is set once the help centre has taken it.</summary>
    [DataContract]
    public class TicketRequest
    {
        [DataMember] public long Id { get; set; }
        [DataMember] public string Subject { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Email { get; set; }
        [DataMember] public string Locale { get; set; }
    }
}
