// Stand-in for the help centre server (knowledge-base sections and articles, article votes, support tickets,
// app reviews): a small working replacement that keeps everything in memory, seeded from a JSON content file
// (path in appSettings "HelpCenter.ContentFile"; a test may pass its own file or set Default).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Foundation.Vpn.Support.HelpCenter
{
    [DataContract]
    public sealed class SectionRecord
    {
        [DataMember(Name = "id")] public long Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "description")] public string Description { get; set; }
        [DataMember(Name = "locale")] public string Locale { get; set; }
        [DataMember(Name = "position")] public int Position { get; set; }
    }

    [DataContract]
    public sealed class ArticleRecord
    {
        [DataMember(Name = "id")] public long Id { get; set; }
        [DataMember(Name = "section_id")] public long SectionId { get; set; }
        [DataMember(Name = "title")] public string Title { get; set; }
        [DataMember(Name = "body")] public string Body { get; set; }
        [DataMember(Name = "locale")] public string Locale { get; set; }
        [DataMember(Name = "html_url")] public string HtmlUrl { get; set; }
        [DataMember(Name = "position")] public int Position { get; set; }
        [DataMember(Name = "vote_sum")] public int VoteSum { get; set; }
        [DataMember(Name = "vote_count")] public int VoteCount { get; set; }
    }

    /// <summary>A vote on an article translation: Value is +1 (up) or -1 (down).</summary>
    public sealed class VoteRecord
    {
        public long ArticleId { get; set; }
        public string Locale { get; set; }
        public int Value { get; set; }
    }

    public sealed class TicketRecord
    {
        public long Id { get; set; }
        public string Subject { get; set; }
        public string Description { get; set; }
        public string RequesterName { get; set; }
        public string RequesterEmail { get; set; }
        public string Locale { get; set; }
    }

    public sealed class ReviewRecord
    {
        public long Id { get; set; }
        public int Rating { get; set; }
        public string Comment { get; set; }
    }

    public sealed class HelpCenterServer
    {
        public const string ContentFileSetting = "HelpCenter.ContentFile";

        [DataContract]
        private sealed class Content
        {
            [DataMember(Name = "sections")] public List<SectionRecord> Sections { get; set; }
            [DataMember(Name = "articles")] public List<ArticleRecord> Articles { get; set; }
        }

        private static readonly object DefaultSync = new object();
        private static HelpCenterServer _default;

        private readonly object _sync = new object();
        private readonly Lazy<Content> _content;
        private readonly List<VoteRecord> _votes = new List<VoteRecord>();
        private readonly List<TicketRecord> _tickets = new List<TicketRecord>();
        private readonly List<ReviewRecord> _reviews = new List<ReviewRecord>();
        private long _lastId;

        /// <summary>Loads the content file on first use; a null or empty path gives an empty help centre.</summary>
        public HelpCenterServer(string contentFile)
        {
            _content = new Lazy<Content>(() => Load(contentFile));
        }

        /// <summary>The help centre named by the appSettings setting; a test may set its own.</summary>
        public static HelpCenterServer Default
        {
            get
            {
                lock (DefaultSync)
                    return _default ?? (_default = new HelpCenterServer(ConfigurationManager.AppSettings[ContentFileSetting]));
            }
            set
            {
                lock (DefaultSync) _default = value;
            }
        }

        public IReadOnlyList<VoteRecord> Votes { get { lock (_sync) return _votes.ToArray(); } }

        public IReadOnlyList<TicketRecord> Tickets { get { lock (_sync) return _tickets.ToArray(); } }

        public IReadOnlyList<ReviewRecord> Reviews { get { lock (_sync) return _reviews.ToArray(); } }

        public IList<SectionRecord> GetSections(string locale)
        {
            return _content.Value.Sections.Where(s => SameLocale(s.Locale, locale)).OrderBy(s => s.Position).ToList();
        }

        /// <summary>Articles of a section in a locale; an unknown section is an error, as the server answers 404.</summary>
        public IList<ArticleRecord> GetArticles(long sectionId, string locale)
        {
            if (!_content.Value.Sections.Any(s => s.Id == sectionId && SameLocale(s.Locale, locale)))
                throw new KeyNotFoundException($"Section {sectionId} ({locale}) not found.");
            lock (_sync)
                return _content.Value.Articles.Where(a => a.SectionId == sectionId && SameLocale(a.Locale, locale)).OrderBy(a => a.Position).ToList();
        }

        public ArticleRecord GetArticle(long articleId, string locale)
        {
            lock (_sync)
                return _content.Value.Articles.FirstOrDefault(a => a.Id == articleId && SameLocale(a.Locale, locale))
                    ?? throw new KeyNotFoundException($"Article {articleId} ({locale}) not found.");
        }

        /// <summary>Records the vote and returns the article with its new vote sum and count.</summary>
        public ArticleRecord Vote(VoteRecord vote)
        {
            if (vote == null) throw new ArgumentNullException(nameof(vote));
            if (vote.Value != 1 && vote.Value != -1) throw new ArgumentException("A vote is up (+1) or down (-1).", nameof(vote));
            lock (_sync)
            {
                var article = GetArticle(vote.ArticleId, vote.Locale);
                article.VoteSum += vote.Value;
                article.VoteCount++;
                _votes.Add(new VoteRecord { ArticleId = vote.ArticleId, Locale = article.Locale, Value = vote.Value });
                return article;
            }
        }

        /// <summary>Opens a ticket; the server rejects one without a description or requester e-mail.</summary>
        public TicketRecord CreateTicket(TicketRecord ticket)
        {
            if (ticket == null) throw new ArgumentNullException(nameof(ticket));
            if (string.IsNullOrWhiteSpace(ticket.Description)) throw new ArgumentException("A ticket needs a description.", nameof(ticket));
            if (string.IsNullOrWhiteSpace(ticket.RequesterEmail)) throw new ArgumentException("A ticket needs a requester e-mail.", nameof(ticket));
            lock (_sync)
            {
                ticket.Id = ++_lastId;
                _tickets.Add(ticket);
                return ticket;
            }
        }

        /// <summary>Stores a review; the rating is 1 to 5.</summary>
        public ReviewRecord CreateReview(ReviewRecord review)
        {
            if (review == null) throw new ArgumentNullException(nameof(review));
            if (review.Rating < 1 || review.Rating > 5) throw new ArgumentOutOfRangeException(nameof(review), "The rating is 1 to 5.");
            lock (_sync)
            {
                review.Id = ++_lastId;
                _reviews.Add(review);
                return review;
            }
        }

        private static bool SameLocale(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static Content Load(string contentFile)
        {
            Content content = null;
            if (!string.IsNullOrEmpty(contentFile))
            {
                using (var stream = File.OpenRead(contentFile))
                    content = (Content) new DataContractJsonSerializer(typeof(Content)).ReadObject(stream);
            }
            content = content ?? new Content();
            content.Sections = content.Sections ?? new List<SectionRecord>();
            content.Articles = content.Articles ?? new List<ArticleRecord>();
            return content;
        }
    }
}
