/*
 * Data contracts for the client window. ClientState holds the first-run, expanded and
 * settings-category flags, and ClientExperiments holds one experiment flag. The one-argument
 * constructor sets only IsFirstRun and leaves every other flag false.
 */
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>What the client shows: first run and which settings categories are available.</summary>
    [DataContract]
    public class ClientState
    {
        public ClientState()
        {
        }

        public ClientState(bool isFirstRun)
        {
            IsFirstRun = isFirstRun;
        }

        [DataMember]
        public bool IsFirstRun { get; set; }

        [DataMember]
        public bool IsExpanded { get; set; }

        [DataMember]
        public bool IsPremiumCategoryAvailable { get; set; }

        [DataMember]
        public bool IsAdvancedCategoryAvailable { get; set; }
    }

    [DataContract]
    public class ClientExperiments
    {
        [DataMember]
        public bool Win5593NewOnBoarding { get; set; }
    }
}
