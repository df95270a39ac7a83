/*
 * Tests the support operations of the management channel against a help-centre server built from a
 * JSON file next to the test assembly. Each test runs inside WithChannel, which installs a new
 * server as HelpCenterServer.Default, opens a channel through TestChannel and closes it
 * afterwards. Results from the channel are compared with what the server recorded in Votes,
 * Tickets and Reviews. The two theories split the operations in two groups. One group turns bad
 * input into a FaultException<GenericOperationFault> that carries the operation name and the
 * problem. The other group lets the help centre's own ArgumentException through. Both theories
 * also check that a failed call stored nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Common.Support.Review;
using Calnoren.Common.Support.Zendesk;
using Calnoren.Service.Application;
using Foundation.Vpn.Support.HelpCenter;
using Xunit;

namespace Tests
{
    /// <summary>Support jobs through the channel, against a help centre seeded from tests/help-content.json.</summary>
    public sealed class SupportTests
    {
        /// <summary>
        /// The new server is made the shared default before the channel is created, so no test sees
        /// votes, tickets or reviews left by an earlier one. The finally block closes the channel
        /// even when an assertion in body throws.
        /// </summary>
        private static async Task WithChannel(Func<ManagementChannelImpl, HelpCenterServer, Task> body)
        {
            var server = HelpCenterServer.Default = new HelpCenterServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "help-content.json"));
            var channel = TestChannel.Create();
            try { await body(channel, server); }
            finally { await TestChannel.Close(channel); }
        }

        /// <summary>
        /// Every field a ticket needs is filled in, so a test can change one of them (here the
        /// e-mail) to make a single fault. For example, passing " " gives a blank requester
        /// address.
        /// </summary>
        private static TicketRequest Ticket(string subject, string email = "user@example.com") =>
            new TicketRequest { Subject = subject, Description = "It does not connect.", Name = "User", Email = email, Locale = "en-us" };

        [Fact]
        public Task SectionsAreThoseOfTheLocaleInPositionOrder() => WithChannel(async (channel, _) =>
        {
            // The mixed-case locale "en-US" gives the same sections as "en-us", and "de" gives
            // only its own section. Sections are therefore picked by locale regardless of case and
            // come back in position order.
            Assert.Equal(new long[] { 10, 20 }, (await channel.GetSections("en-US")).Select(s => s.Id));
            Assert.Equal(new[] { "Getting started", "Billing" }, (await channel.GetAllSections("en-us")).Select(s => s.Name));
            Assert.Equal(new[] { "Erste Schritte" }, (await channel.GetAllSections("de")).Select(s => s.Name));
        });

        [Fact]
        public Task ArticlesAreThoseOfTheSection() => WithChannel(async (channel, _) =>
        {
            // Section 10 yields its two articles in order, and section 20 yields only article 201.
            Assert.Equal(new[] { "Install", "Connect" }, (await channel.GetArticles(10, "en-us")).Select(a => a.Title));
            Assert.Equal(new long[] { 201 }, (await channel.GetArticles(20, "en-us")).Select(a => a.Id));
        });

        [Fact]
        public Task CreateVoteRecordsTheVoteAndGetVoteReadsTheResultWithoutVoting() => WithChannel(async (channel, server) =>
        {
            // Voting -1 on article 102 returns a Result of 2. GetVote then returns the very Vote
            // instance it was given, with Result filled in. Its Value of 1 is never recorded: the
            // server still holds only the single -1 vote.
            var created = await channel.CreateVote(new Vote { ArticleId = 102, Locale = "en-us", Value = -1 });
            Assert.Equal(2, created.Result);
            var asked = new Vote { ArticleId = 102, Locale = "en-us", Value = 1 };
            Assert.Same(asked, await channel.GetVote(asked));
            Assert.Equal(2, asked.Result);
            Assert.Equal(new[] { -1 }, server.Votes.Select(v => v.Value));
        });

        [Fact]
        public Task TicketsAreRecordedAndAcknowledged() => WithChannel(async (channel, server) =>
        {
            // Both ticket operations store a ticket. The ids they return match the stored tickets
            // in call order, and they differ from each other.
            var first = await channel.SubmitRequest(Ticket("First"));
            var second = await channel.CreateTicketRequest(Ticket("Second"));
            Assert.Equal(new[] { ("First", first.Id), ("Second", second.Id) }, server.Tickets.Select(t => (t.Subject, t.Id)));
            Assert.NotEqual(first.Id, second.Id);
            Assert.Equal("user@example.com", second.Email);
        });

        [Fact]
        public Task ReviewsAnswerWithTheStoredReviewsId() => WithChannel(async (channel, server) =>
        {
            // SubmitReview and SubmitRating both store a review. The ids they return match the
            // stored reviews in call order.
            var review = await channel.SubmitReview(new Review { Rating = 5, Comment = "Fast" });
            var rating = await channel.SubmitRating(new Review { Rating = 2 });
            Assert.Equal(new[] { (5, review.Id), (2, rating.Id) }, server.Reviews.Select(r => (r.Rating, r.Id)));
        });

        [Fact]
        public Task CreateCommentAnswersWithItsFault() => WithChannel(async (channel, _) =>
        {
            // Even for an empty comment, CreateComment answers with a fault that names itself and
            // the fixed problem text.
            var fault = (await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => channel.CreateComment(new ArticleComment()))).Detail;
            Assert.Equal(("CreateComment", "Not implemented for this platform."), (fault.Operation, fault.Problem));
        });

        /// <summary>Operations behind SafeInvokeAsync turn a mistake into a fault naming the operation and the problem.</summary>
        [Theory]
        [InlineData("GetSections", "A locale is required.")]
        [InlineData("GetAllSections", "A locale is required.")]
        [InlineData("GetArticles", "Section 30 (en-us) not found.")]
        [InlineData("GetVote", "Article 999 (en-us) not found.")]
        [InlineData("SubmitRequest", "A ticket needs a requester e-mail.")]
        [InlineData("SubmitReview", "The rating is 1 to 5.")]
        public Task MistakeComesBackAsFaultOfTheOperation(string operation, string problem) => WithChannel(async (channel, server) =>
        {
            // Each case supplies one bad input. These are an empty locale, a null locale, the
            // unknown section 30, the unknown article 999, a blank e-mail and a rating of 0. The
            // default branch covers SubmitReview.
            Func<Task> call = operation switch
            {
                "GetSections" => () => channel.GetSections(""),
                "GetAllSections" => () => channel.GetAllSections(null),
                "GetArticles" => () => channel.GetArticles(30, "en-us"),
                "GetVote" => () => channel.GetVote(new Vote { ArticleId = 999, Locale = "en-us", Value = 1 }),
                "SubmitRequest" => () => channel.SubmitRequest(Ticket("No mail", " ")),
                _ => () => channel.SubmitReview(new Review { Rating = 0 }),
            };
            var fault = (await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(call)).Detail;
            Assert.Equal(operation, fault.Operation);
            // StartsWith lets the problem text carry more detail after the expected prefix.
            Assert.StartsWith(problem, fault.Problem);
            // A call that faults must not have stored a ticket or a review.
            Assert.Empty(server.Tickets);
            Assert.Empty(server.Reviews);
        });

        /// <summary>CreateVote, CreateTicketRequest and SubmitRating do not wrap: the help centre's own error comes back.</summary>
        [Theory]
        [InlineData("CreateVote")]
        [InlineData("CreateTicketRequest")]
        [InlineData("SubmitRating")]
        public Task UnwrappedOperationsRethrowTheHelpCentresError(string operation) => WithChannel(async (channel, server) =>
        {
            // The inputs are a vote value of 2, a ticket with no description or name, and a rating
            // of 6. None of them is caught by the channel.
            Func<Task> call = operation switch
            {
                "CreateVote" => () => channel.CreateVote(new Vote { ArticleId = 101, Locale = "en-us", Value = 2 }),
                "CreateTicketRequest" => () => channel.CreateTicketRequest(new TicketRequest { Subject = "Empty", Email = "user@example.com" }),
                _ => () => channel.SubmitRating(new Review { Rating = 6 }),
            };
            // ThrowsAnyAsync also accepts types derived from ArgumentException, such as
            // ArgumentOutOfRangeException.
            await Assert.ThrowsAnyAsync<ArgumentException>(call);
            Assert.Empty(server.Votes);
            Assert.Empty(server.Tickets);
            Assert.Empty(server.Reviews);
        });
    }
}
