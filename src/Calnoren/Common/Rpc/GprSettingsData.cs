/*
 * Carries two lists of URLs, primary and backup, as a data contract.
 */
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    [DataContract]
    public class GprSettingsData
    {
        [DataMember]
        public string[] PrimaryUrls { get; set; }

        [DataMember]
        public string[] BackupUrls { get; set; }
    }
}
