using System.Runtime.Serialization;

namespace Calnoren.Common.Support.Zendesk
{
    /// <summary>A vote on an article: Value is +1 (up) or -1 (down); Result is the article's vote sum.</summary>
    [DataContract]
    public class Vote
    {
        [DataMember] public long ArticleId { get; set; }
        [DataMember] public string Locale { get; set; }
        [DataMember] public int Value { get; set; }
        [DataMember] public int Result { get; set; }
    }
}
