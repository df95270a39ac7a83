/*
 * Contract for sending a Review and getting back a SubmitReviewResponse.
 */
using System.Threading.Tasks;

namespace Calnoren.Common.Support.Review
{
    public interface IReviewService
    {
        Task<SubmitReviewResponse> SubmitReview(Review review);
    }
}
