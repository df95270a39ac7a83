/*
 * Passes sign-in, sign-out and status queries straight to the authentication service, and sends
 * plan configuration, payments and downgrades to the billing backend. A payment and a successful
 * downgrade both end with a forced subscription query, so the stored status follows the backend
 * rather than the receipt. The subscription configuration is cached in a shared valuable and
 * fetched again when invalidated, missing or outdated against a one-day age. Every purchase call
 * first passes RequireAccount, which needs a signed-in user with a user name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Common.Rpc.Subscription;
using Foundation.Premium;
using Calnoren.Service.Backend.Authentication;

namespace Calnoren.Service.Backend.Purchase
{
    /// <summary>
    /// The channel's entry to accounts and purchases: sign-in through the authentication service, plans and payments
    /// through the billing backend. What is paid is always what the billing backend answers afterwards.
    /// </summary>
    public sealed class PurchaseFacade
    {
        private static readonly TimeSpan ConfigurationMaxAge = TimeSpan.FromDays(1);
        private readonly IAuthenticationService _authenticationService;
        private readonly IBillingBackend _billingBackend;
        private readonly IValuable<SubscriptionConfiguration> _configuration;
        private readonly Action<string, IDictionary<string, object>> _track;

        public PurchaseFacade(IAuthenticationService authenticationService, IBillingBackend billingBackend,
            IValuable<SubscriptionConfiguration> configuration, Action<string, IDictionary<string, object>> track)
        {
            _authenticationService = authenticationService;
            _billingBackend = billingBackend;
            _configuration = configuration;
            // A null tracking callback is replaced with a no-op, so the _track calls below need no
            // null checks.
            _track = track ?? ((name, properties) => { });
        }

        public Task<SubscriptionStatus> SignIn(SigninData data) => _authenticationService.SignIn(data);

        public Task<SubscriptionStatus> SignOut() => _authenticationService.SignOut();

        public Task<SubscriptionStatus> QuerySubscription(bool invalidate) => _authenticationService.QuerySubscription(invalidate);

        public async Task<SubscriptionConfiguration> QuerySubscriptionConfiguration(bool invalidate)
        {
            var current = _configuration.Value;
            // Any one of invalidate, a missing value or IsOutdated against one day sends the query
            // to the billing backend.
            if (!invalidate && current != null && !current.IsOutdated(ConfigurationMaxAge))
            {
                return current;
            }

            var configuration = await _billingBackend.QueryConfiguration().ConfigureAwait(false);
            // The fetched configuration replaces the stored one, so other readers of the same
            // valuable see it as well.
            _configuration.Value = configuration;
            return configuration;
        }

        public Task UpdateSubscriptionConfigurationIfOutdated() => QuerySubscriptionConfiguration(false);

        public async Task<PurchaseReceipt> SubmitPayment(string plan, PaymentDetails details)
        {
            if (string.IsNullOrEmpty(plan)) throw new ArgumentNullException(nameof(plan));
            var account = RequireAccount();
            var receipt = await _billingBackend.SubmitPayment(account, plan, details).ConfigureAwait(false);
            // The paid flag is tracked as 1 or 0; if SubmitPayment throws, nothing is tracked and
            // the status is not queried.
            _track("purchase_submitted", new Dictionary<string, object> { ["plan"] = plan, ["paid"] = receipt.IsPaid ? 1 : 0 });

            // The status is asked again whatever the receipt says, so premium follows the backend, not the receipt.
            await _authenticationService.QuerySubscription(true).ConfigureAwait(false);
            return receipt;
        }

        public async Task<PurchaseReceipt> SubmitUpsellDecision(UpsellProduct product, bool accept)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            if (!accept)
            {
                _track("upsell_declined", new Dictionary<string, object> { ["plan"] = product.Plan });
                // Declining makes no backend call; the receipt is built locally with IsPaid false.
                return new PurchaseReceipt { Plan = product.Plan, IsPaid = false };
            }

            // Accepting goes through SubmitPayment with null payment details, so the plan and
            // account checks, tracking and status refresh all apply.
            return await SubmitPayment(product.Plan, null).ConfigureAwait(false);
        }

        public async Task<bool> TryDowngrade()
        {
            var account = RequireAccount();
            var downgraded = await _billingBackend.TryDowngrade(account).ConfigureAwait(false);
            if (downgraded)
            {
                // The status is refreshed only when the backend reports that the downgrade
                // happened.
                await _authenticationService.QuerySubscription(true).ConfigureAwait(false);
            }
            return downgraded;
        }

        public Task Abandon()
        {
            _track("subscription_notification_closed", new Dictionary<string, object>());
            return Task.CompletedTask;
        }

        private string RequireAccount()
        {
            var userInfo = _authenticationService.UserInfo.Value;
            // A missing user info, any state other than SignedIn, or an empty user name stops the
            // purchase before the backend is called.
            if (userInfo == null || userInfo.SignInState != SignInState.SignedIn || string.IsNullOrEmpty(userInfo.UserName))
            {
                throw new InvalidOperationException("Sign in before purchasing.");
            }
            return userInfo.UserName;
        }
    }
}
