/*
 * Data contracts for the general settings and their domain and process bypass entries. Value2
 * builds a new instance with the same flags and fresh lists that are never null and hold no null
 * entries, so readers can iterate them without checks. For example, a stored list [a, null, b]
 * becomes [a, b], and a null list becomes an empty one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>General settings as stored and as sent to the client.</summary>
    [DataContract]
    public class GeneralSettingsData
    {
        [DataMember]
        public bool PreventIPLeak { get; set; }

        [DataMember]
        public bool BypassDomains { get; set; }

        /// <summary>
        /// May be null here; only Value2 guarantees a list.
        /// </summary>
        [DataMember]
        public List<BypassDomain> BypassDomainsList { get; set; }

        [DataMember]
        public List<BypassProcess> BypassProcessesList { get; set; }

        /// <summary>
        /// True for instances created in code unless set otherwise.
        /// </summary>
        [DataMember]
        public bool RunOnWindowsLaunch { get; set; } = true;

        /// <summary>The settings in their current shape: a copy with the lists present.</summary>
        public GeneralSettingsData Value2 => new GeneralSettingsData
        {
            PreventIPLeak = PreventIPLeak,
            BypassDomains = BypassDomains,
            BypassDomainsList = BypassDomainsList?.Where(x => x != null).ToList() ?? new List<BypassDomain>(),
            BypassProcessesList = BypassProcessesList?.Where(x => x != null).ToList() ?? new List<BypassProcess>(),
            RunOnWindowsLaunch = RunOnWindowsLaunch
        };
    }

    /// <summary>
    /// One bypassed domain and whether its entry is switched on.
    /// </summary>
    [DataContract]
    public class BypassDomain
    {
        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public bool IsActive { get; set; }
    }

    [DataContract]
    public class BypassProcess
    {
        [DataMember]
        public string Process { get; set; }

        [DataMember]
        public bool IsActive { get; set; }
    }
}
