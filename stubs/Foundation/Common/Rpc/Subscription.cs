// Stand-in for the maker's SDK subscription data contracts (Foundation.Common.Rpc.Subscription): account,
// subscription status, packages, trialware, upsell and purchase data exchanged with the billing backend and the UI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Foundation.Common.Data;

namespace Foundation.Common.Rpc.Subscription
{
    public enum SignInState
    {
        SignedOut,
        SigningIn,
        SignedIn
    }

    public enum SubscriptionVersion
    {
        Free,
        Paid
    }

    public enum PackageId
    {
        Premium
    }

    public enum PackageStatus
    {
        Disabled,
        Enabled
    }

    [DataContract]
    public class SignInInfo
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }
    }

    [DataContract]
    public class Credentials
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }
    }

    [DataContract]
    public class UserInfo
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public SignInState SignInState { get; set; }
    }

    [CollectionDataContract]
    public class StringSettings : Dictionary<string, string>
    {
    }

    [CollectionDataContract]
    public class ValueSettings : Dictionary<string, long>
    {
    }

    [DataContract]
    public class Subscription
    {
        /// <summary>The version of the current subscription, kept up to date by the authentication service.</summary>
        public static SubscriptionVersion Version { get; set; }

        [DataMember]
        public string Plan { get; set; }

        [DataMember]
        public DateTimeOffset? Expires { get; set; }
    }

    [DataContract]
    public class Package
    {
        [DataMember]
        public PackageId Id { get; set; }

        [DataMember]
        public PackageStatus Status { get; set; }

        [DataMember]
        public DateTimeOffset? Expires { get; set; }

        public bool HasExpired => Expires.HasValue && Expires.Value <= DateTimeOffset.UtcNow;
    }

    [DataContract]
    public class TrialwareStatus
    {
        [DataMember]
        public bool IsTrial { get; set; }

        [DataMember]
        public DateTimeOffset? Expires { get; set; }

        public bool IsExpired => IsTrial && Expires.HasValue && Expires.Value <= DateTimeOffset.UtcNow;

        public override bool Equals(object obj)
            => obj is TrialwareStatus other && other.IsTrial == IsTrial && other.Expires == Expires;

        public override int GetHashCode() => IsTrial.GetHashCode() ^ Expires.GetHashCode();
    }

    [DataContract]
    public class SubscriptionStatus
    {
        /// <summary>The contract version written by the current code; older stored statuses are refreshed.</summary>
        public const int CurrentContractVersion = 1;

        public static SubscriptionStatus Undefined => new SubscriptionStatus();

        /// <summary>Equal when the serialized contracts are equal.</summary>
        public static IEqualityComparer<SubscriptionStatus> DataContractComparer { get; } = new Comparer(s => s == null ? null : DataContractCodec.Create<SubscriptionStatus>().Encode(s));

        /// <summary>Equal when the same packages are enabled and valid and the trial is in the same state.</summary>
        public static IEqualityComparer<SubscriptionStatus> EnablementsComparer { get; } = new Comparer(s => s == null ? null
            : string.Join(",", s.ValidPackages.Select(p => p.Id).OrderBy(id => id)) + "|" + s.HasPremiumValidity
              + "|" + s.TrialwareStatus?.IsTrial + "|" + s.TrialwareStatus?.IsExpired);

        [DataMember]
        public int ContractVersion { get; set; }

        /// <summary>The signed-in account, or null for an anonymous user.</summary>
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public Subscription Subscription { get; set; }

        [DataMember]
        public Package[] Packages { get; set; } = new Package[0];

        [DataMember]
        public TrialwareStatus TrialwareStatus { get; set; } = new TrialwareStatus();

        public bool IsAnonymous => string.IsNullOrEmpty(UserName);

        public bool ShouldUpdateDataContract => ContractVersion < CurrentContractVersion;

        /// <summary>True while an enabled Premium package has not expired.</summary>
        public bool HasPremiumValidity => ValidPackages.Any(p => p.Id == PackageId.Premium);

        public bool IsPaid => HasPremiumValidity && !(TrialwareStatus?.IsTrial ?? false);

        private IEnumerable<Package> ValidPackages
            => (Packages ?? new Package[0]).Where(p => p != null && p.Status == PackageStatus.Enabled && !p.HasExpired);

        public Package FindPackage(PackageId id) => Packages?.FirstOrDefault(p => p != null && p.Id == id);

        public override string ToString()
            => $"User={UserName ?? "<anonymous>"}, Premium={HasPremiumValidity}, Trial={TrialwareStatus?.IsTrial}, Packages={Packages?.Length ?? 0}";

        private sealed class Comparer : IEqualityComparer<SubscriptionStatus>
        {
            private readonly Func<SubscriptionStatus, string> _key;

            public Comparer(Func<SubscriptionStatus, string> key) { _key = key; }

            public bool Equals(SubscriptionStatus x, SubscriptionStatus y) => ReferenceEquals(x, y) || _key(x) == _key(y);

            public int GetHashCode(SubscriptionStatus obj) => _key(obj)?.GetHashCode() ?? 0;
        }
    }

    [DataContract]
    public class SubscriptionConfiguration
    {
        public static SubscriptionConfiguration Undefined => new SubscriptionConfiguration();

        [DataMember]
        public string[] Plans { get; set; } = new string[0];

        /// <summary>When the configuration was fetched; null when it never was.</summary>
        [DataMember]
        public DateTimeOffset? Updated { get; set; }

        public bool IsOutdated(TimeSpan maxAge) => !Updated.HasValue || DateTimeOffset.UtcNow - Updated.Value >= maxAge;
    }

    [DataContract]
    public class PaymentDetails
    {
        [DataMember]
        public string Method { get; set; }

        [DataMember]
        public string Token { get; set; }
    }

    [DataContract]
    public class UpsellProduct
    {
        [DataMember]
        public string Plan { get; set; }
    }

    [DataContract]
    public class PurchaseReceipt
    {
        [DataMember]
        public string Plan { get; set; }

        [DataMember]
        public bool IsPaid { get; set; }
    }

    [DataContract]
    public class UpsellRequest
    {
        public static UpsellRequest Connect { get; } = new UpsellRequest("Connect");
        public static UpsellRequest AutomaticDisconnected { get; } = new UpsellRequest("AutomaticDisconnected");
        public static UpsellRequest ExtendPremium { get; } = new UpsellRequest("ExtendPremium");
        public static UpsellRequest GetPremiumProperty { get; } = new UpsellRequest("GetPremiumProperty");

        public UpsellRequest(string name) { Name = name; }

        [DataMember]
        public string Name { get; set; }

        public override bool Equals(object obj) => obj is UpsellRequest other && other.Name == Name;

        public override int GetHashCode() => Name?.GetHashCode() ?? 0;

        public override string ToString() => Name;
    }
}
