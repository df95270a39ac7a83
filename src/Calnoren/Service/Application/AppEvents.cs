/*
 * Declares two event contracts as interfaces. Each is cloneable and serializable, and attributes
 * attach a string name to each event and to some of its properties. The interfaces hold no
 * behaviour themselves.
 */
namespace Calnoren.Service.Application
{
    using System.Runtime.Serialization;
    using Foundation.Common;
    using Foundation.Common.Data.Declarative;
    using Foundation.Common.Tracking;
    using Foundation.Common.Tracking.Declarative;

    [EventMetadata("app_start")]
    public interface IAppStartEvent : IMetaEvent<IAppStartEvent>, ICloneable<IAppStartEvent>, ISerializable
    {
        string Reason { get; set; }

        int First { get; set; }

        int Graceful { get; set; }

        long InstallationTime { get; set; }

        int Uptime { get; set; }

        /// <summary>
        /// Only these two start-event properties carry an explicit name attribute; the others
        /// declare none.
        /// </summary>
        [PropertyMetadata("_win_iever")]
        string InternetExplorerVersion { get; set; }

        [PropertyMetadata("_win_netfx")]
        string FrameworkVersion { get; set; }
    }
    [EventMetadata("nTile")]
    public interface INTileEvent : IMetaEvent<INTileEvent>, ICloneable<INTileEvent>, ISerializable
    {
        /// <summary>
        /// This event's only property carries an explicit name attribute.
        /// </summary>
        [PropertyMetadata("notes")]
        string Notes { get; set; }
    }
}
