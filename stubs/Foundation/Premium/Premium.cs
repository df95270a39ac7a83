// Stand-in for the maker's premium SDK (Foundation.Premium): the user's premium status, and the billing and store
// backend, which cannot be had here: it answers unpaid unless a test's own call set a status for an account.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Common.Rpc.Subscription;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;

namespace Foundation.Premium
{
    public interface IUserStatus
    {
        bool IsPremium { get; }
    }

    /// <summary>Premium while the stored subscription status has a valid (enabled, unexpired) Premium package.</summary>
    public sealed class UserStatus : IUserStatus
    {
        private readonly IValueProvider<SubscriptionStatus> _status;

        public UserStatus(IValueProvider<SubscriptionStatus> status) { _status = status; }

        public bool IsPremium => _status.Value?.HasPremiumValidity ?? false;
    }

    public interface IBillingBackend
    {
        Task<SubscriptionStatus> QueryStatus(string account);

        Task<SubscriptionConfiguration> QueryConfiguration();

        Task<PurchaseReceipt> SubmitPayment(string account, string plan, PaymentDetails details);

        Task<bool> TryDowngrade(string account);
    }

    /// <summary>
    /// Billing stand-in. Every account is unpaid and every payment is refused, unless a test set a status or the
    /// configuration through <see cref="SetStatus"/> or <see cref="SetConfiguration"/>.
    /// </summary>
    public sealed class BillingBackend : IBillingBackend
    {
        public static BillingBackend Instance { get; } = new BillingBackend();

        private readonly ConcurrentDictionary<string, string> _statuses = new ConcurrentDictionary<string, string>();
        private readonly ICodec<SubscriptionStatus> _statusCodec = DataContractCodec.Create<SubscriptionStatus>();
        private readonly ICodec<SubscriptionConfiguration> _configurationCodec = DataContractCodec.Create<SubscriptionConfiguration>();
        private volatile string _configuration;

        /// <summary>A test's own call: the status the backend answers for the account (null: anonymous).</summary>
        public void SetStatus(string account, SubscriptionStatus status)
        {
            if (status == null) _statuses.TryRemove(account ?? string.Empty, out _);
            else _statuses[account ?? string.Empty] = _statusCodec.Encode(status);
        }

        /// <summary>A test's own call: the configuration (plans, settings) the backend answers.</summary>
        public void SetConfiguration(SubscriptionConfiguration configuration)
            => _configuration = configuration == null ? null : _configurationCodec.Encode(configuration);

        public Task<SubscriptionStatus> QueryStatus(string account)
        {
            var status = _statuses.TryGetValue(account ?? string.Empty, out var text)
                ? _statusCodec.Decode(text)
                : new SubscriptionStatus();
            status.UserName = account;
            return Task.FromResult(status);
        }

        public Task<SubscriptionConfiguration> QueryConfiguration()
        {
            var text = _configuration;
            var configuration = text == null ? new SubscriptionConfiguration() : _configurationCodec.Decode(text);
            configuration.Updated = DateTimeOffset.UtcNow;
            return Task.FromResult(configuration);
        }

        public Task<PurchaseReceipt> SubmitPayment(string account, string plan, PaymentDetails details)
            => Task.FromResult(new PurchaseReceipt { Plan = plan, IsPaid = false });

        public Task<bool> TryDowngrade(string account)
            => Task.FromResult(_statuses.TryRemove(account ?? string.Empty, out _));
    }

    public sealed class PremiumModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            registrar.RegisterInstance<IBillingBackend>(BillingBackend.Instance);
            registrar.RegisterSingleton<IUserStatus, UserStatus>();
        }
    }
}
