using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Common.Rpc.Subscription;
using Calnoren.Service.Backend.Purchase;

namespace Calnoren.Service.Backend.Authentication
{
    /// <summary>Signs the user in and out and keeps the stored subscription status in step with the billing backend.</summary>
    public interface IAuthenticationService
    {
        /// <summary>The account and its sign-in state.</summary>
        IValueProvider<UserInfo> UserInfo { get; }

        Task<SubscriptionStatus> SignIn(SigninData data);

        /// <summary>Signs in again with the credentials of the last successful sign-in, if any.</summary>
        Task<SubscriptionStatus> SignInWithSavedCredentials();

        Task<SubscriptionStatus> SignOut();

        /// <summary>Returns the stored status; asks the billing backend when invalidated or when the stored contract is outdated.</summary>
        Task<SubscriptionStatus> QuerySubscription(bool invalidate);
    }
}
