/*
 * Contract for help centre access: sections, articles, voting, vote results and tickets. Section,
 * article and vote-result lookups take a locale. VoteAsync takes the client's Vote, while GetVote
 * takes a VoteRecord.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Foundation.Vpn.Support.HelpCenter;

namespace Calnoren.Common.Support.Zendesk
{
    public interface IHelpService
    {
        Task<Section[]> GetAllSections(string locale);

        Task<IEnumerable<Article>> GetArticlesBy(long sectionId, string locale);

        Task<Vote> VoteAsync(Vote vote);

        Task<int> GetVoteResult(long articleId, string locale);

        /// <summary>Reads back the article's vote state for the vote request.</summary>
        Task<Vote> GetVote(VoteRecord request);

        Task<TicketRequest> CreateRequest(TicketRequest ticketRequest);
    }
}
