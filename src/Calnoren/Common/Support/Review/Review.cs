using System.Runtime.Serialization;

namespace Calnoren.Common.Support.Review
{
    /// <summary>A client's rating of the app (1 to 5) with an optional comment.</summary>
    [DataContract]
    public class Review
    {
        [DataMember] public int Rating { get; set; }
        [DataMember] public string Comment { get; set; }
    }
}
