/*
 * Client-side copy of a help centre article, filled field by field by
 * ZendeskSupportRequest.GetArticles. SectionId ties it to its Section.
 */
using System.Runtime.Serialization;

namespace Calnoren.Common.Support.Zendesk
{
    /// <summary>A help centre article of a section.</summary>
    [DataContract]
    public class Article
    {
        [DataMember] public long Id { get; set; }
        [DataMember] public long SectionId { get; set; }
        [DataMember] public string Title { get; set; }
        [DataMember] public string Body { get; set; }
        [DataMember] public string HtmlUrl { get; set; }
    }
}
