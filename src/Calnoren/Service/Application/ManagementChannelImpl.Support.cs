/*
 * Registers the help, ticket and review singletons. It also maps a client's article vote to the
 * help centre's vote record.
 */
using Foundation.Vpn.Sdk;
using Calnoren.Common.Support.Review;
using Calnoren.Common.Support.Zendesk;
using Calnoren.Service.Support;
using Foundation.Vpn.Sdk.IoC;
using Foundation.Vpn.Support.HelpCenter;

namespace Calnoren.Service.Application
{
  public partial class ManagementChannelImpl
  {
    private static void RegisterSupportServices(IServiceRegistrar registrar)
    {
      registrar.RegisterSingleton<IHelpService, HelpService>();
      registrar.RegisterSingleton<ITicketService, TicketService>();
      registrar.RegisterSingleton<IReviewService, ReviewService>();
    }

    /// <summary>Maps a client's vote to the help centre's vote request.</summary>
    private static VoteRecord MapTo(Vote vote)
    {
      // Copies the article, locale and value field by field. A null vote throws a
      // NullReferenceException here.
      return new VoteRecord { ArticleId = vote.ArticleId, Locale = vote.Locale, Value = vote.Value };
    }
  }
}
