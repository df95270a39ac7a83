// The management channel's service contract: every public method of ManagementChannelImpl (all its
// partial files) but Dispose/DisposeAsync, plus the members .11.cs implements explicitly.

namespace Calnoren.Common.Rpc
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using Calnoren.Common.Support.Review;
    using Calnoren.Common.Support.Zendesk;
    using Foundation.Common.Rpc;
    using Foundation.Common.Rpc.Subscription;

    /// <summary>
    /// Every client of this contract must supply an IManagementEvents callback object, which the
    /// service uses to push events. Sessions are used only when the binding supports them, and
    /// ChannelEventsBehavior falls back to the channel object when SessionId is null.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IManagementEvents), SessionMode = SessionMode.Allowed)]
    public interface IManagementChannel
    {
        /// <summary>
        /// Operations marked FaultContract(GenericOperationFault) can return that detail to the
        /// client as FaultException&lt;GenericOperationFault&gt;. Unmarked operations, such as
        /// GetState, cannot send that typed detail, so a client must not count on catching it
        /// there.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task CompleteFirstRun();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<bool> StartQuickProtect(string quickLocation);

        /// <summary>
        /// Three operations return traffic statistics arrays: this one, GetUserTrafficStatistics
        /// and GetUserTraffics. Only GetUserTraffics declares the typed fault.
        /// </summary>
        [OperationContract]
        Task<UserTrafficStatistics[]> GetUserBandwidthUsage();

        /// <summary>
        /// QuerySubscriptionConfiguration takes the same invalidate flag and returns the same type,
        /// but it declares no typed fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<SubscriptionConfiguration> GetSubscriptionConfiguration(bool invalidate);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<PurchaseReceipt> SubmitPayment(string plan, PaymentDetails details);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<PurchaseReceipt> SubmitUpsellDecision(UpsellProduct product, bool accept);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<bool> TryDowngradeSubscription();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task CloseSubscriptionNotification();

        /// <summary>
        /// GetBundleState returns the same BundleState type and, unlike this operation, declares
        /// the typed fault. BundleState crosses the wire as a data contract, not as its ToString
        /// text.
        /// </summary>
        [OperationContract]
        Task<BundleState> GetState();

        /// <summary>
        /// SetClientState sends a ClientState back. GetClientExperiments and GetExperiments both
        /// return ClientExperiments, and only GetExperiments has the typed fault.
        /// </summary>
        [OperationContract]
        Task<ClientState> GetClientState();

        [OperationContract]
        Task<ClientExperiments> GetClientExperiments();

        [OperationContract]
        Task<double> GetServerLoad();

        /// <summary>
        /// The general, network and advanced settings operations are synchronous on the contract,
        /// unlike most operations here, which return Task.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        GeneralSettingsData GetGeneralSettings();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        void SetGeneralSettings(GeneralSettingsData settings);

        /// <summary>
        /// NetworkSettingsData.AutoOn never reads as null, so a settings object received without
        /// AutoOn still yields all-false auto-on flags.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        NetworkSettingsData GetNetworkSettings();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        void SetNetworkSettings(NetworkSettingsData settings);

        /// <summary>
        /// Each ConfigurablePropertyMetadata carries its Value as object, so the concrete value
        /// types must be ones the data-contract serializer can resolve on both ends.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        ConfigurablePropertyMetadata[] GetAdvancedConfiguration();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        void UpdateAdvancedConfiguration(ConfigurablePropertyMetadata[] properties);

        [OperationContract]
        bool CanBypassProcesses();

        /// <summary>
        /// QueryUserSettings and QueryServiceState both look values up by Guid keys and return
        /// KeyedValueMetadata. UpdateUserSettings writes user settings back in the same shape.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        KeyedValueMetadata[] QueryUserSettings(Guid[] keys);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        void UpdateUserSettings(KeyedValueMetadata[] settings);

        /// <summary>
        /// GetSections and GetAllSections take the same locale argument and both return Section[].
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<Section[]> GetSections(string locale);

        /// <summary>
        /// CreateVote and GetVote both take and return Vote; only GetVote declares the typed fault.
        /// </summary>
        [OperationContract]
        Task<Calnoren.Common.Support.Zendesk.Vote> CreateVote(Calnoren.Common.Support.Zendesk.Vote vote);

        /// <summary>
        /// SubmitRating and SubmitReview share the Review and SubmitReviewResponse types; only
        /// SubmitReview declares the typed fault.
        /// </summary>
        [OperationContract]
        Task<Calnoren.Common.Support.Review.SubmitReviewResponse> SubmitRating(Calnoren.Common.Support.Review.Review review);

        /// <summary>
        /// CreateTicketRequest and SubmitRequest both take and return a TicketRequest; only
        /// SubmitRequest declares the typed fault.
        /// </summary>
        [OperationContract]
        Task<Calnoren.Common.Support.Zendesk.TicketRequest> CreateTicketRequest(Calnoren.Common.Support.Zendesk.TicketRequest ticketRequest);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<Calnoren.Common.Support.Zendesk.ArticleComment> CreateComment(Calnoren.Common.Support.Zendesk.ArticleComment articleComment);

        /// <summary>
        /// GetAvailableVirtualLocations and GetVirtualLocations both return string[].
        /// PreselectVirtualLocation and SetVirtualLocation each take a location string, and only
        /// SetVirtualLocation has the typed fault.
        /// </summary>
        [OperationContract]
        Task<string[]> GetAvailableVirtualLocations();

        [OperationContract]
        Task<string> GetVirtualLocation();

        [OperationContract]
        Task PreselectVirtualLocation(string location);

        /// <summary>
        /// Paired with UnsubscribeFromEvents. Event calls reach the client through the callback
        /// object this contract requires.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        void SubscribeToEvents();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        void UnsubscribeFromEvents();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<bool> CheckHeartbeat(bool communicationLayerOnly);

        /// <summary>
        /// GetUpdateStatus wraps its answer in ApplicationUpdateStatus, while Update returns a
        /// plain bool.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<ApplicationUpdateStatus> GetUpdateStatus();

        [OperationContract]
        Task<UserTrafficStatistics[]> GetUserTrafficStatistics();

        [OperationContract]
        Task<bool> UpdateQuickLocations(string quickLocation);

        [OperationContract]
        Task<string> GetActiveAdapterSSID();

        [OperationContract]
        Task<FirstRunState> GetFirstRunState();

        [OperationContract]
        Task<string[]> GetQuickLocations();

        [OperationContract]
        Task<bool> Update();

        [OperationContract]
        Task PauseAdvertisements();

        [OperationContract]
        Task ResumeAdvertisements();

        [OperationContract]
        Task<TrialwareStatus> GetTrialwareStatus();

        [OperationContract]
        Task<bool> UpdateSurveyMonkeyStatus();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<bool> GetGdprPolicyAccepted();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task AcceptGdprPolicy(bool accept);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<UpsellRequest> GetUpsellRequest();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task ConfirmUpsellRequest(UpsellRequest request);

        [OperationContract]
        Task<SubscriptionConfiguration> QuerySubscriptionConfiguration(bool invalidate);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        KeyedValueMetadata[] QueryServiceState(Guid[] keys);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task UpdateCurrentLocalization(string code);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<BandwidthData> GetBandwidthData();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<string> GetIPv4Address();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<bool> GetIsInternetConnected();

        /// <summary>
        /// GetVersion, GetChannel and GetDeviceHash are synchronous string getters with no typed
        /// fault.
        /// </summary>
        [OperationContract]
        string GetVersion();

        [OperationContract]
        string GetChannel();

        [OperationContract]
        string GetDeviceHash();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<BundleState> GetBundleState();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<bool> SetBundleState(BundleState state);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<bool> SetClientState(ClientState state);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<ClientExperiments> GetExperiments();

        /// <summary>
        /// UpdateLatency returns no value. The latency is read separately through
        /// GetCurrentLatency, which returns a TimeSpan synchronously.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task UpdateLatency();

        [OperationContract]
        TimeSpan GetCurrentLatency();

        /// <summary>
        /// SignIn, SignOut and QuerySubscription each return SubscriptionStatus and declare no
        /// typed fault.
        /// </summary>
        [OperationContract]
        Task<SubscriptionStatus> SignIn(SignInInfo info);

        [OperationContract]
        Task<SubscriptionStatus> SignOut();

        [OperationContract]
        Task<SubscriptionStatus> QuerySubscription(bool invalidate);

        [OperationContract]
        IEnumerable<string> GetSupportedVpnProtocols();

        [OperationContract]
        Task<string> SuggestVpnProtocol();

        /// <summary>
        /// Connect and ConnectTo declare the typed fault, and ConnectTo also names a location.
        /// Disconnect declares none. Each carries a ConnectionReason.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task Connect(string protocol, ConnectionReason reason);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task ConnectTo(string protocol, string location, ConnectionReason reason);

        [OperationContract]
        Task Disconnect(ConnectionReason reason);

        /// <summary>
        /// Synchronous, unlike Connect and Disconnect; it returns one of the four ConnectionState
        /// values.
        /// </summary>
        [OperationContract]
        ConnectionState GetConnectionState();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<SubmitReviewResponse> SubmitReview(Review review);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<Article[]> GetArticles(long sectionId, string locale);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<Foundation.Common.Rpc.UserTrafficStatistics[]> GetUserTraffics();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<Section[]> GetAllSections(string locale);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<Vote> GetVote(Vote vote);

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task<TicketRequest> SubmitRequest(TicketRequest ticketRequest);

        [OperationContract]
        Task<string[]> GetVirtualLocations();

        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        Task SetVirtualLocation(string location);
    }
}
