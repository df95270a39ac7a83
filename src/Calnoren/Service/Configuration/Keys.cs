namespace Calnoren.Service.Configuration
{
    /// <summary>Names of the stored values and of the value providers registered under them.</summary>
    public static class Keys
    {
        public const string WasConnected = "WasConnected";
        public const string QuickLocations = "QuickLocations";
        public const string WasSurveyMonkeyCompleted = "WasSurveyMonkeyCompleted";
        public const string SubscriptionConfiguration = "SubscriptionConfiguration";
        public const string SubscriptionStatus = "SubscriptionStatus";
        public const string TrafficStatistics = "TrafficStatistics";
        public const string GdprPolicyAccepted = "GdprPolicyAccepted";
        public const string VirtualLocation = "VirtualLocation";
        public const string Protocol = "Protocol";
        public const string IsPaidOnly = "Subscription.isPaidOnly";
        public const string BundleState = "BundleState";
        public const string ClientState = "ClientState";
        public const string LanguageCodeIso2 = "LanguageCodeIso2";
        public const string IsTrafficDiverted = "IsTrafficDiverted";
        public const string GeneralSettings = "GeneralSettingsData";
        public const string NetworkSettings = "NetworkSettingsData";
        public const string TimeZone = "TimeZone";
    }

    /// <summary>Registry locations (under HKEY_LOCAL_MACHINE) and the value names kept there.</summary>
    public static class RegistryKeys
    {
        /// <summary>The appSettings entry that moves the root key, so that test runs do not share state.</summary>
        public const string RootSetting = "RegistryRoot";

        public const string ManagementChannel = "ManagementChannel";
        public const string LanguageCodeIso2 = "LanguageCodeIso2";
        public const string GeneralSettings = "GeneralSettings";
        public const string NetworkSettings = "NetworkSettings";
        public const string SubscriptionStatus = "SubscriptionStatus";

        public static string DirectorySubscriberFull
            => System.Configuration.ConfigurationManager.AppSettings[RootSetting] ?? @"SOFTWARE\Calnoren\Service";
    }
}
