/*
 * Runs each HelpCenterServer call on the thread pool with Task.Run and maps the server's records
 * into the client's data contracts. Section, article and vote requests pass their locale through
 * RequireLocale inside the task, so a blank locale faults the returned task with ArgumentException
 * before the server is called. Null vote or ticket arguments throw synchronously, before any task
 * starts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Foundation.Vpn.Support.HelpCenter;

namespace Calnoren.Common.Support.Zendesk
{
    /// <summary>
    /// Requests to the help centre: sections, articles, votes and tickets, mapped to the client's types.
    /// </summary>
    public class ZendeskSupportRequest
    {
        private readonly HelpCenterServer _server;

        public ZendeskSupportRequest(HelpCenterServer server)
        {
            // A null server fails here, at construction, rather than on the first request.
            _server = server ?? throw new ArgumentNullException(nameof(server));
        }

        public Task<Section[]> GetSections(string locale)
        {
            // The ToArray inside Task.Run makes the whole enumeration happen on the pool thread,
            // not later when the caller reads the result.
            return Task.Run(() => _server.GetSections(RequireLocale(locale))
                .Select(s => new Section { Id = s.Id, Name = s.Name, Description = s.Description }).ToArray());
        }

        public Task<Article[]> GetArticles(long sectionId, string locale)
        {
            return Task.Run(() => _server.GetArticles(sectionId, RequireLocale(locale))
                .Select(a => new Article { Id = a.Id, SectionId = a.SectionId, Title = a.Title, Body = a.Body, HtmlUrl = a.HtmlUrl })
                .ToArray());
        }

        /// <summary>The article's vote sum in the locale.</summary>
        public Task<int> GetVoteSum(long articleId, string locale)
        {
            // Fetches the whole article only to read its VoteSum.
            return Task.Run(() => _server.GetArticle(articleId, RequireLocale(locale)).VoteSum);
        }

        /// <summary>Sends the vote; the answer carries the article's new vote sum.</summary>
        public Task<Vote> SubmitVote(VoteRecord vote)
        {
            // Checked before Task.Run, so a null vote throws to the caller directly instead of
            // faulting the returned task.
            if (vote == null) throw new ArgumentNullException(nameof(vote));
            return Task.Run(() =>
            {
                // A fresh VoteRecord is sent so that it carries the checked locale. A blank locale
                // throws here, inside the task, and surfaces when the task is awaited.
                var article = _server.Vote(new VoteRecord { ArticleId = vote.ArticleId, Locale = RequireLocale(vote.Locale), Value = vote.Value });
                // Value is the one that was sent; ArticleId, Locale and Result come from the
                // article the server returns.
                return new Vote { ArticleId = article.Id, Locale = article.Locale, Value = vote.Value, Result = article.VoteSum };
            });
        }

        public Task<TicketRequest> CreateTicket(TicketRequest ticketRequest)
        {
            // Same early check as in SubmitVote, but the ticket's locale is passed on without
            // RequireLocale.
            if (ticketRequest == null) throw new ArgumentNullException(nameof(ticketRequest));
            return Task.Run(() =>
            {
                // Name maps to RequesterName and Email to RequesterEmail; the request's Id is not
                // sent.
                var ticket = _server.CreateTicket(new TicketRecord
                {
                    Subject = ticketRequest.Subject,
                    Description = ticketRequest.Description,
                    RequesterName = ticketRequest.Name,
                    RequesterEmail = ticketRequest.Email,
                    Locale = ticketRequest.Locale,
                });
                // Every field, including Id, is read back from the server's ticket, not copied
                // from the request.
                return new TicketRequest
                {
                    Id = ticket.Id,
                    Subject = ticket.Subject,
                    Description = ticket.Description,
                    Name = ticket.RequesterName,
                    Email = ticket.RequesterEmail,
                    Locale = ticket.Locale,
                };
            });
        }

        private static string RequireLocale(string locale)
        {
            // Rejects null, empty and whitespace-only locales such as "  ".
            if (string.IsNullOrWhiteSpace(locale)) throw new ArgumentException("A locale is required.", nameof(locale));
            return locale;
        }
    }
}
