using System.Runtime.Serialization;

namespace Calnoren.Common.Support.Zendesk
{
    /// <summary>A comment on an article; this platform does not submit comments.</summary>
    [DataContract]
    public class ArticleComment
    {
    }
}
