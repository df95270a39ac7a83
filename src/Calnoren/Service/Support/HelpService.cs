/*
 * Passes the client's help-centre calls to the injected support request client: sections,
 * articles, votes, vote sums and tickets. Only the vote methods reshape data: VoteAsync copies a
 * Vote into a VoteRecord, and GetVote turns a VoteRecord into a Vote carrying the current sum. A
 * null vote or record throws before any request is made.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Calnoren.Common.Support.Zendesk;
using Foundation.Vpn.Support.HelpCenter;

namespace Calnoren.Service.Support
{
    /// <summary>The help centre as the client sees it: sections, articles, votes and requests.</summary>
    public class HelpService : IHelpService
    {
        private readonly ZendeskSupportRequest _request;

        public HelpService(ZendeskSupportRequest request)
        {
            _request = request ?? throw new ArgumentNullException(nameof(request));
        }

        public Task<Section[]> GetAllSections(string locale) => _request.GetSections(locale);

        public async Task<IEnumerable<Article>> GetArticlesBy(long sectionId, string locale) => await _request.GetArticles(sectionId, locale);

        public Task<Vote> VoteAsync(Vote vote)
        {
            if (vote == null) throw new ArgumentNullException(nameof(vote));
            // Only article, locale and value are submitted; the incoming vote's Result is not
            // copied.
            return _request.SubmitVote(new VoteRecord { ArticleId = vote.ArticleId, Locale = vote.Locale, Value = vote.Value });
        }

        public Task<int> GetVoteResult(long articleId, string locale) => _request.GetVoteSum(articleId, locale);

        public async Task<Vote> GetVote(VoteRecord request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            var sum = await _request.GetVoteSum(request.ArticleId, request.Locale);
            // Value is echoed from the record rather than read back; Result is the vote sum for
            // that article and locale.
            return new Vote { ArticleId = request.ArticleId, Locale = request.Locale, Value = request.Value, Result = sum };
        }

        public Task<TicketRequest> CreateRequest(TicketRequest ticketRequest) => _request.CreateTicket(ticketRequest);
    }
}
