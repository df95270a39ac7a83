/*
 * Signs the user in and out against the sign-in backend, keeping the stored subscription status,
 * the saved credentials and the observable user info in step. A single-slot semaphore lets only
 * one sign-in, sign-out or forced refresh run at a time. Each refresh queries the billing backend,
 * stamps the account and contract version, and writes the shared status. Every status change then
 * sets the static Subscription.Version to paid or free.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Common.Rpc.Subscription;
using Foundation.Premium;
using Foundation.Vpn.Authorization;
using Foundation.Vpn.Sdk.IoC;
using Calnoren.Service.Backend.Purchase;

namespace Calnoren.Service.Backend.Authentication
{
    public sealed class AuthenticationService : IAuthenticationService
    {
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly ISignInBackend _signInBackend;
        private readonly IBillingBackend _billingBackend;
        private readonly IValuable<SubscriptionStatus> _status;
        /// <summary>
        /// Kept as a secure value in the "Authentication" container, starting as null when nothing
        /// has been saved.
        /// </summary>
        private readonly Valuable<Credentials> _credentials;
        private readonly Valuable<UserInfo> _userInfo;
        /// <summary>
        /// A count of one means at most one sign-in, sign-out or forced refresh holds it at a time.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public AuthenticationService(ISignInBackend signInBackend, IBillingBackend billingBackend,
            IValuable<SubscriptionStatus> status, [Container("Authentication")] IDataContainer container)
        {
            _signInBackend = signInBackend;
            _billingBackend = billingBackend;
            _status = status;
            _credentials = container.CreateSecureValuable<Credentials>("Credentials", null);

            // The stored status names the account that was signed in when the service last ran.
            var userName = status.Value?.UserName;
            // Example: a stored status with a non-empty user name starts as SignedIn. A null
            // status, or an empty name, starts as SignedOut.
            _userInfo = new Valuable<UserInfo>(new UserInfo
            {
                UserName = userName,
                SignInState = string.IsNullOrEmpty(userName) ? SignInState.SignedOut : SignInState.SignedIn
            });

            // Subscribed before the initial call, so no later change is missed, while the call
            // applies the current value at once.
            status.ValueChanged += (sender, args) => UpdateSubscriptionVersion(args.Value);
            UpdateSubscriptionVersion(status.Value);
        }

        public IValueProvider<UserInfo> UserInfo => _userInfo;

        public async Task<SubscriptionStatus> SignIn(SigninData data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            await _lock.WaitAsync().ConfigureAwait(false);
            // Captured after taking the lock, so the value restored on failure is the one this
            // call replaced.
            var previous = _userInfo.Value;
            try
            {
                // Observers see SigningIn while the backend calls run.
                _userInfo.Value = new UserInfo { UserName = data.UserName, SignInState = SignInState.SigningIn };
                await _signInBackend.SignIn(data.UserName, data.Password).ConfigureAwait(false);
                var status = await RefreshStatus(data.UserName).ConfigureAwait(false);
                // Credentials are saved only after both the sign-in and the status refresh
                // succeed. A failure in either leaves the saved ones as they were.
                _credentials.Value = new Credentials { UserName = data.UserName, Password = data.Password };
                _userInfo.Value = new UserInfo { UserName = data.UserName, SignInState = SignInState.SignedIn };
                Logger.Info("Signed in as {0}.", data.UserName);
                return status;
            }
            catch (Exception)
            {
                // Restores the previous user info, then rethrows the original exception.
                _userInfo.Value = previous;
                throw;
            }
            finally
            {
                _lock.Release();
            }
        }

        public Task<SubscriptionStatus> SignInWithSavedCredentials()
        {
            var credentials = _credentials.Value;
            // With no saved user name, the backend is not contacted and the current stored status,
            // possibly null, is returned.
            if (credentials == null || string.IsNullOrEmpty(credentials.UserName))
            {
                Logger.Trace("No saved credentials to sign in with.");
                return Task.FromResult(_status.Value);
            }
            // The saved password goes through the same SignIn path, so it takes the lock and
            // updates the user info like a manual sign-in.
            return SignIn(new SigninData(credentials.UserName, credentials.Password));
        }

        public async Task<SubscriptionStatus> SignOut()
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Credentials are cleared first. If the refresh then throws, they stay cleared
                // while the user info keeps its previous value.
                _credentials.Value = null;
                // A null account asks the billing backend for the status with no user attached.
                var status = await RefreshStatus(null).ConfigureAwait(false);
                _userInfo.Value = new UserInfo { SignInState = SignInState.SignedOut };
                return status;
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<SubscriptionStatus> QuerySubscription(bool invalidate)
        {
            var current = _status.Value;
            // Fast path without the lock: the stored status is returned unless a refresh is forced
            // or the status asks for one.
            if (!invalidate && !current.ShouldUpdateDataContract)
            {
                return current;
            }

            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Re-reads the status after taking the lock, so an account set by a sign-in or
                // sign-out that finished meanwhile is used.
                return await RefreshStatus(_status.Value.UserName).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task<SubscriptionStatus> RefreshStatus(string account)
        {
            var status = await _billingBackend.QueryStatus(account).ConfigureAwait(false);
            // Whatever account the backend's status carried is overwritten with the one this call
            // was made for.
            status.UserName = account;
            status.ContractVersion = SubscriptionStatus.CurrentContractVersion;
            // Writing the shared status makes the new value visible to every reader of it,
            // including the subscription and trial services.
            _status.Value = status;
            return status;
        }

        private static void UpdateSubscriptionVersion(SubscriptionStatus status)
        {
            // A null status counts as free.
            Subscription.Version = status != null && status.IsPaid ? SubscriptionVersion.Paid : SubscriptionVersion.Free;
        }
    }
}
