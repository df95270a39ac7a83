/*
 * Registers the channel's subscription, authentication and purchase services, and signs in with
 * saved credentials at start-up. Any sign-in failure is logged and swallowed, so the returned task
 * completes normally even when sign-in throws.
 */
using System;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Common.Rpc.Subscription;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;
using Calnoren.Service.Backend.Authentication;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl
    {
        /// <summary>
        /// Read through to the authentication service on each access, so it reflects that service's
        /// current user info.
        /// </summary>
        private IValueProvider<UserInfo> _signInInfo => _authenticationService.UserInfo;

        /// <summary>The stored subscription status, for the backend services that follow or update it.</summary>
        private void RegisterBackendServices(IServiceRegistrar registrar)
        {
            // One instance is registered under both interfaces. What a writer stores through
            // IValuable is therefore what readers observe through IValueProvider.
            registrar.RegisterInstance<IValuable<SubscriptionStatus>>(_subscriptionProvider);
            registrar.RegisterInstance<IValueProvider<SubscriptionStatus>>(_subscriptionProvider);
        }

        private void RegisterAuthenticationServices(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton<IAuthenticationService, AuthenticationService>();
        }

        /// <summary>The stored subscription configuration, which the purchase facade refreshes.</summary>
        private void RegisterPurchaseServices(IServiceRegistrar registrar)
        {
            registrar.RegisterInstance<IValuable<SubscriptionConfiguration>>(_subscriptionConfiguration);
        }

        private void TryPerformAutoLogin() => TryPerformAutoLogin(_registryDataContainer);

        private async Task AutoLogin()
        {
            try
            {
                // Without saved credentials, this returns the stored status without contacting the
                // backend.
                var status = await _authenticationService.SignInWithSavedCredentials();
                Logger.Trace("Auto-login finished: {0}.", status);
            }
            catch (Exception ex)
            {
                // The failure is only logged, and the task still completes normally.
                Logger.Warn(ex, "Auto-login failed.");
            }
        }
    }
}
