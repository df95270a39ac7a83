/*
 * Drives ManagementChannelImpl through its account operations: sign-in and sign-out, subscription
 * and configuration queries, auto-login, purchases, trialware and upsell requests. Each test
 * registers names with SignInBackend, sets what BillingBackend.Instance answers for each user,
 * builds a channel and calls it. It then checks the channel's answers, the callbacks a subscribed
 * client recorded, the values in the Stored container and the events in AnalyticsBackend.Sent.
 * Values written to Stored before Restart decide how the new channel starts, and ClientConnects
 * plays a client's first request on the events behaviour that channel was given. Every test ends
 * by closing its channel with TestChannel.Close.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using Calnoren.Service.Application;
using Calnoren.Service.Backend.Purchase;
using Calnoren.Service.Configuration;
using Foundation.Analytics;
using Foundation.Common.Data;
using Foundation.Common.Rpc.Subscription;
using Foundation.Premium;
using Foundation.Vpn.Authorization;
using Foundation.Vpn.Networking;
using Xunit;

namespace Tests
{
    public sealed class AccountTests
    {
        /// <summary>
        /// Built anew on each access over the ManagementChannel key, so a read after Restart or
        /// after a background step sees what was written last. Tests use it both to seed the
        /// channel's stored values and to inspect them.
        /// </summary>
        private static IDataContainer Stored => new RegistryDataContainer(RegistryKeys.DirectorySubscriberFull).Open(RegistryKeys.ManagementChannel);

        /// <summary>
        /// The password is always "pw-" plus the name, the same one NewChannel registers, so
        /// Account(name) signs in any name passed to NewChannel. The name "nobody" in the first
        /// test is never registered and must be refused.
        /// </summary>
        private static SignInInfo Account(string name) => new SignInInfo { UserName = name, Password = "pw-" + name };

        /// <summary>
        /// Premium package enabled, and a null expiry means no end. The trial expiry is set only
        /// when trial is true, so Premium(now + 2 s, trial: true) is a running trial that ends with
        /// the subscription, while Premium(now - 1 day) is a plain subscription already past its
        /// end.
        /// </summary>
        private static SubscriptionStatus Premium(DateTimeOffset? expires = null, bool trial = false) => new SubscriptionStatus
        {
            Subscription = new Subscription { Plan = "monthly", Expires = expires },
            Packages = new[] { new Package { Id = PackageId.Premium, Status = PackageStatus.Enabled, Expires = expires } },
            TrialwareStatus = new TrialwareStatus { IsTrial = trial, Expires = trial ? expires : null }
        };

        /// <summary>
        /// Flags for reading the channel's private network-change field by reflection.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;


        /// <summary>
        /// Accounts are registered before the channel is created, and with no names the channel is
        /// only created.
        /// </summary>
        private static ManagementChannelImpl NewChannel(params string[] accounts)
        {
            foreach (var name in accounts) SignInBackend.Instance.AddAccount(name, Account(name).Password);
            return TestChannel.Create();
        }

        // A service restart on the stored values.
        private static async Task<ManagementChannelImpl> Restart(ManagementChannelImpl channel, ChannelEventsBehavior events = null)
        {
            // The old channel is closed first, so only the new instance is running while the test
            // goes on.
            await TestChannel.Close(channel);
            // Passing the test's own events object lets ClientConnects reach the new channel
            // later. Without it the channel gets a fresh behaviour that the test does not hold.
            return new ManagementChannelImpl(events ?? new ChannelEventsBehavior());
        }

        // A new client channel sends its first request.
        private static void ClientConnects(ChannelEventsBehavior events)
        {
            var request = Message.CreateMessage(MessageVersion.Default, "CheckHeartbeat");
            // A "CheckHeartbeat" message goes through AfterReceiveRequest with a recorded client
            // channel and no instance context, which the tests use as the sign that a client
            // connected.
            events.AfterReceiveRequest(ref request, new Recorder<IClientChannel>().Target, null);
        }

        [Fact]
        public async Task SignInSignOutAndQueryStoreAndBroadcastTheStatus()
        {
            var channel = NewChannel("ann", "ben");
            var client = TestChannel.Subscribe(channel);
            BillingBackend.Instance.SetStatus("ben", Premium());
            // ann has no billing status and ben has premium, so the two sign-ins answer
            // differently and only ben's premium is looked for at the subscribed client.
            Assert.False((await channel.SignIn(Account("ann"))).HasPremiumValidity);
            Assert.True((await channel.SignIn(Account("ben"))).HasPremiumValidity);
            Assert.True(await client.Got<SubscriptionStatus>("OnSubscriptionStatusChanged", s => s.UserName == "ben" && s.HasPremiumValidity));

            // An account that was never registered throws UnauthorizedAccessException.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => channel.SignIn(Account("nobody")));
            BillingBackend.Instance.SetStatus("ben", null);
            // After ben's backend status is cleared, false still answers premium while true does
            // not: false returns the status the channel holds, and true asks the backend again.
            Assert.True((await channel.QuerySubscription(false)).HasPremiumValidity);
            Assert.False((await channel.QuerySubscription(true)).HasPremiumValidity);

            Assert.True((await channel.SignOut()).IsAnonymous);
            await TestChannel.Close(channel);
        }

        [Fact]
        public async Task StoredUserNameStartsOneAutoLoginAtStartAndOnClientConnect()
        {
            var channel = NewChannel("cat");
            await channel.SignIn(Account("cat"));
            // Premium is set only after the sign-in, so premium after the restart can only come
            // from the auto-login run at start.
            BillingBackend.Instance.SetStatus("cat", Premium());
            Stored.TryWrite(AutoLogon.RegistryKey, "cat");
            var events = new ChannelEventsBehavior();
            channel = await Restart(channel, events);
            Assert.True(await TestChannel.Until(() => channel.QuerySubscription(false).Result.HasPremiumValidity));
            // The test expects an empty string, not the fallback "x", so after the auto-login the
            // stored name remains as an empty value.
            Assert.Equal(string.Empty, Stored.Read(AutoLogon.RegistryKey, "x"));

            BillingBackend.Instance.SetStatus("cat", null);
            // A blank name with the backend cleared: the status must stay premium after a client
            // connects, so whitespace starts no login. The 500 ms wait gives a wrongly started
            // login time to show.
            Stored.TryWrite(AutoLogon.RegistryKey, "  ");
            ClientConnects(events);
            await Task.Delay(500);
            Assert.True((await channel.QuerySubscription(false)).HasPremiumValidity);

            // With the name back, the next client connect starts a login that picks up the cleared
            // backend and drops premium.
            Stored.TryWrite(AutoLogon.RegistryKey, "cat");
            ClientConnects(events);
            Assert.True(await TestChannel.Until(() => !channel.QuerySubscription(false).Result.HasPremiumValidity));
            await TestChannel.Close(channel);
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(SubscriptionStatus.CurrentContractVersion, false)]
        public async Task StartQueriesSubscriptionOnlyForOutdatedContract(int version, bool refreshed)
        {
            var channel = NewChannel();
            // Only a stored status with an older ContractVersion makes the restarted channel query
            // the backend. With version 0, dan's backend premium appears after the wait. With the
            // current version, the stored status, which has no premium, is kept.
            Stored.TryWrite(RegistryKeys.SubscriptionStatus, new SubscriptionStatus { UserName = "dan", ContractVersion = version });
            BillingBackend.Instance.SetStatus("dan", Premium());
            channel = await Restart(channel);
            await Task.Delay(500);
            Assert.Equal(refreshed, (await channel.QuerySubscription(false)).HasPremiumValidity);
            await TestChannel.Close(channel);
        }

        [Fact]
        public async Task ConfigurationFetchedWhenOutdatedInvalidatedOrOnClientConnect()
        {
            var events = new ChannelEventsBehavior();
            var channel = await Restart(NewChannel(), events);
            BillingBackend.Instance.SetConfiguration(new SubscriptionConfiguration { Plans = new[] { "monthly" } });
            // The client connect fetches the configuration and stores it, and the loop waits for
            // the single plan under Keys.SubscriptionConfiguration.
            ClientConnects(events);
            Assert.True(await TestChannel.Until(() => Stored.Read(Keys.SubscriptionConfiguration, SubscriptionConfiguration.Undefined).Plans.Length == 1));
            BillingBackend.Instance.SetConfiguration(new SubscriptionConfiguration { Plans = new[] { "monthly", "yearly" } });
            // With two plans on the backend, false still answers the stored single plan while true
            // fetches both. QuerySubscriptionConfiguration(true) below likewise returns the latest
            // backend value.
            Assert.Single((await channel.GetSubscriptionConfiguration(false)).Plans);
            Assert.Equal(2, (await channel.GetSubscriptionConfiguration(true)).Plans.Length);
            BillingBackend.Instance.SetConfiguration(new SubscriptionConfiguration { Plans = new[] { "yearly" } });
            Assert.Equal("yearly", (await channel.QuerySubscriptionConfiguration(true)).Plans.Single());
            // Leaves BillingBackend.Instance without a configuration for later tests that use it.
            BillingBackend.Instance.SetConfiguration(null);
            await TestChannel.Close(channel);
        }

        [Fact]
        public async Task PurchasesNeedSignInAndPremiumFollowsBackend()
        {
            var channel = NewChannel("eve");
            // A payment before sign-in faults with GenericOperationFault, and after sign-in an
            // empty plan faults the same way.
            await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => channel.SubmitPayment("monthly", new PaymentDetails()));
            await channel.SignIn(Account("eve"));
            await Assert.ThrowsAsync<FaultException<GenericOperationFault>>(() => channel.SubmitPayment("", new PaymentDetails()));

            // eve has no billing status, so none of these purchases is paid and the held status
            // stays without premium.
            Assert.False((await channel.SubmitPayment("monthly", new PaymentDetails { Method = "card" })).IsPaid);
            Assert.False((await channel.SubmitUpsellDecision(new UpsellProduct { Plan = "yearly" }, true)).IsPaid);
            Assert.False((await channel.SubmitUpsellDecision(new UpsellProduct { Plan = "declined" }, false)).IsPaid);
            Assert.False((await channel.QuerySubscription(false)).HasPremiumValidity);
            // Only the accepted upsell decision sends purchase_submitted: the yearly plan is among
            // the events, and the declined one is not.
            var plans = AnalyticsBackend.Sent.Where(e => e.Name == "purchase_submitted").Select(e => e.Properties["plan"]).ToList();
            Assert.Contains("yearly", plans);
            Assert.DoesNotContain("declined", plans);

            // A downgrade is refused without premium. Once the refreshed status has premium it
            // succeeds, and the held status then loses premium without another backend query.
            Assert.False(await channel.TryDowngradeSubscription());
            BillingBackend.Instance.SetStatus("eve", Premium());
            Assert.True((await channel.QuerySubscription(true)).HasPremiumValidity);
            Assert.True(await channel.TryDowngradeSubscription());
            Assert.False((await channel.QuerySubscription(false)).HasPremiumValidity);

            await channel.CloseSubscriptionNotification();
            Assert.Contains(AnalyticsBackend.Sent, e => e.Name == "subscription_notification_closed");
            await TestChannel.Close(channel);
        }

        [Fact]
        public async Task EnablementChangesBroadcastStatusAndTrialware()
        {
            var channel = NewChannel("fay");
            var client = TestChannel.Subscribe(channel);
            await channel.SignIn(Account("fay"));
            // A trial that ends two seconds from now; the query with true makes the channel
            // broadcast it as running.
            BillingBackend.Instance.SetStatus("fay", Premium(DateTimeOffset.UtcNow.AddSeconds(2), trial: true));
            await channel.QuerySubscription(true);
            Assert.True(await client.Got<TrialwareStatus>("OnTrialwareStatusChanged", t => t.IsTrial && !t.IsExpired));
            // No status without premium has been broadcast, not even for the sign-in above, which
            // was made before fay had a billing status.
            Assert.DoesNotContain(client.Calls, c => c.Value is SubscriptionStatus s && !s.HasPremiumValidity);
            Assert.True((await channel.GetTrialwareStatus()).IsTrial);
            await channel.CloseSubscriptionNotification();
            // While the trial runs, the subscription_notification_closed event carries no
            // subscriptionHasPremium property.
            Assert.DoesNotContain("subscriptionHasPremium", AnalyticsBackend.Sent.Last(e => e.Name == "subscription_notification_closed").Properties.Keys);

            // No call is made since the previous check, so the channel itself must broadcast the
            // expired trial once the two seconds set above pass.
            Assert.True(await client.Got<TrialwareStatus>("OnTrialwareStatusChanged", t => t.IsExpired));
            BillingBackend.Instance.SetStatus("fay", null);
            await channel.QuerySubscription(true);
            Assert.True(await client.Got<SubscriptionStatus>("OnSubscriptionStatusChanged", s => s.UserName == "fay" && !s.HasPremiumValidity));
            await channel.CloseSubscriptionNotification();
            // Once premium is lost, the same event carries subscriptionHasPremium with the value
            // "0".
            Assert.Equal("0", AnalyticsBackend.Sent.Last(e => e.Name == "subscription_notification_closed").Properties["subscriptionHasPremium"]);
            await TestChannel.Close(channel);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task PaidOnlyUpsellsOnStatusChangeAndNetworkChangeNeedsPremium(bool paidOnly)
        {
            var channel = NewChannel("gus", "hal", "ida");
            Stored.TryWrite(Keys.IsPaidOnly, paidOnly);
            // A stored status at the current contract version, so the restart below does not query
            // the backend, as the contract-version test shows.
            Stored.TryWrite(RegistryKeys.SubscriptionStatus, new SubscriptionStatus { ContractVersion = SubscriptionStatus.CurrentContractVersion });
            // hal's premium ended a day ago and ida's has no end, while gus has no billing status
            // at all.
            BillingBackend.Instance.SetStatus("hal", Premium(DateTimeOffset.UtcNow.AddDays(-1)));
            BillingBackend.Instance.SetStatus("ida", Premium());
            channel = await Restart(channel);
            TestChannel.Subscribe(channel);
            // Reads the private field by name. GetField answers null if the field is renamed, and
            // the GetValue call then throws NullReferenceException.
            var networkChange = (INetworkChangePropertiesProvider) typeof(ManagementChannelImpl).GetField("_networkChangePropertiesProvider", Private).GetValue(channel);
            // Network-change handling starts enabled only when the channel is not paid-only.
            Assert.Equal(!paidOnly, networkChange.IsEnabled);

            await channel.SignIn(Account("gus"));
            // In paid-only mode a signed-in user without premium gets ExtendPremium. Confirming a
            // different request leaves it pending, and only confirming ExtendPremium clears it.
            Assert.Equal(paidOnly ? UpsellRequest.ExtendPremium : null, await channel.GetUpsellRequest());
            await channel.ConfirmUpsellRequest(UpsellRequest.GetPremiumProperty);
            Assert.Equal(paidOnly ? UpsellRequest.ExtendPremium : null, await channel.GetUpsellRequest());
            await channel.ConfirmUpsellRequest(UpsellRequest.ExtendPremium);
            Assert.Null(await channel.GetUpsellRequest());

            await channel.SignOut();
            // After sign-out, paid-only mode asks for GetPremiumProperty instead. Once that is
            // confirmed, signing in hal, whose premium has expired, raises no request in either
            // mode.
            Assert.Equal(paidOnly ? UpsellRequest.GetPremiumProperty : null, await channel.GetUpsellRequest());
            await channel.ConfirmUpsellRequest(UpsellRequest.GetPremiumProperty);
            await channel.SignIn(Account("hal"));
            Assert.Null(await channel.GetUpsellRequest());

            await channel.SignIn(Account("ida"));
            // Signing in ida, who has premium, enables network-change handling even in paid-only
            // mode and makes the premium category available.
            Assert.True(networkChange.IsEnabled);
            Assert.True((await ((IManagementChannel) channel).GetClientState()).IsPremiumCategoryAvailable);
            await TestChannel.Close(channel);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task ConnectUpsellFromDisconnectedOnlyAndDisconnectedUpsellOnceInThreeDays(bool paidOnly)
        {
            var channel = NewChannel();
            Stored.TryWrite(Keys.IsPaidOnly, paidOnly);
            channel = await Restart(channel);
            var client = TestChannel.Subscribe(channel);
            // The first user connect asks for Connect in paid-only mode and for
            // AutomaticDisconnected otherwise, and the subscribed client receives the same
            // request.
            await channel.Connect(null, ConnectionReason.User);
            Assert.Equal(paidOnly ? UpsellRequest.Connect : UpsellRequest.AutomaticDisconnected, await channel.GetUpsellRequest());
            Assert.True(await client.Got<UpsellRequest>("OnUpsellRequested", r => r.Equals(paidOnly ? UpsellRequest.Connect : UpsellRequest.AutomaticDisconnected)));
            await channel.ConfirmUpsellRequest(await channel.GetUpsellRequest());

            // Once Connect is confirmed, paid-only mode goes on to AutomaticDisconnected, while
            // the other mode has shown it already and asks for nothing. After
            // AutomaticDisconnected is confirmed, a third connect asks for nothing in either mode.
            await channel.Connect(null, ConnectionReason.User);
            Assert.Equal(paidOnly ? UpsellRequest.AutomaticDisconnected : null, await channel.GetUpsellRequest());
            await channel.ConfirmUpsellRequest(UpsellRequest.AutomaticDisconnected);
            await channel.Connect(null, ConnectionReason.User);
            Assert.Null(await channel.GetUpsellRequest());

            // Back-dating the last AutomaticDisconnected request by three days makes it due again
            // in both modes. The key is written as a literal and must match the name the channel
            // stores it under.
            Stored.TryWrite("LastDisconnectedUpsellRequest", DateTimeOffset.UtcNow.AddDays(-3));
            await channel.Connect(null, ConnectionReason.User);
            Assert.Equal(UpsellRequest.AutomaticDisconnected, await channel.GetUpsellRequest());
            await TestChannel.Close(channel);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task ConnectToAndDisconnectTakeTheUpsellSteps(bool paidOnly)
        {
            var channel = NewChannel();
            Stored.TryWrite(Keys.IsPaidOnly, paidOnly);
            channel = await Restart(channel);
            // ConnectTo with a named location takes the same first upsell step as Connect.
            await channel.ConnectTo(null, "de", ConnectionReason.User);
            Assert.Equal(paidOnly ? UpsellRequest.Connect : UpsellRequest.AutomaticDisconnected, await channel.GetUpsellRequest());
            await channel.ConfirmUpsellRequest(await channel.GetUpsellRequest());

            // Disconnect takes the second step: AutomaticDisconnected in paid-only mode and
            // nothing otherwise. With the last request back-dated three days, it is asked again in
            // both modes.
            await channel.Disconnect(ConnectionReason.User);
            Assert.Equal(paidOnly ? UpsellRequest.AutomaticDisconnected : null, await channel.GetUpsellRequest());
            await channel.ConfirmUpsellRequest(UpsellRequest.AutomaticDisconnected);
            Stored.TryWrite("LastDisconnectedUpsellRequest", DateTimeOffset.UtcNow.AddDays(-3));
            await channel.Disconnect(ConnectionReason.User);
            Assert.Equal(UpsellRequest.AutomaticDisconnected, await channel.GetUpsellRequest());
            await TestChannel.Close(channel);
        }
    }
}
