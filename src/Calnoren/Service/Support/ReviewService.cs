/*
 * Sends a client's review to the help-centre server: the rating and comment are copied into a
 * review record, and only the stored record's id goes back.
 */
using System;
using System.Threading.Tasks;
using Calnoren.Common.Support.Review;
using Foundation.Vpn.Support.HelpCenter;

namespace Calnoren.Service.Support
{
    /// <summary>Sends the client's app reviews to the help centre.</summary>
    public class ReviewService : IReviewService
    {
        private readonly HelpCenterServer _server;

        public ReviewService(HelpCenterServer server)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
        }

        public Task<SubmitReviewResponse> SubmitReview(Review review)
        {
            if (review == null) throw new ArgumentNullException(nameof(review));
            // The server call runs on the thread pool, so its exceptions fault the returned task,
            // while a null review throws at once above.
            return Task.Run(() =>
            {
                var stored = _server.CreateReview(new ReviewRecord { Rating = review.Rating, Comment = review.Comment });
                return new SubmitReviewResponse { Id = stored.Id };
            });
        }
    }
}
