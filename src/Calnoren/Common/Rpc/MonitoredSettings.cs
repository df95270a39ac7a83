using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>Sent with configuration updated/restored events; the client re-reads the settings it monitors.</summary>
    [DataContract]
    public class MonitoredSettings
    {
    }
}
