/*
 * Answer to a submitted review, holding only a numeric Id.
 */
using System.Runtime.Serialization;

namespace Calnoren.Common.Support.Review
{
    [DataContract]
    public class SubmitReviewResponse
    {
        [DataMember] public long Id { get; set; }
    }
}
