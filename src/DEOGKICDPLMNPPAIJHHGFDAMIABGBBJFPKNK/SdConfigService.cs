/*
 * Adapts service-discovery results into the data this service exposes. GPR settings from the
 * discoverer become GprSettingsData, with BackupUrls taken from the bypass endpoints and
 * PrimaryUrls from the direct endpoints. Tracking settings are passed through unchanged, after the
 * call moves to the thread pool. The constructor subscribes to GprSettingsUpdatedEvent, and each
 * update is republished as GprSettingsDataUpdatedEvent until Dispose ends that subscription.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DEOGKICDPLMNPPAIJHHGFDAMIABGBBJFPKNK;
using DEOGKICDPLMNPPAIJHHGFDAMIABGBBJFPKNK.AFBLBCHKBJGHABJEFBACDGLJKKHPHACBBPAM.IKKOLHJCPLENDFMCKCIGOFANGMCBNKLOBGI;
using Foundation.Common;
using Foundation.Common.Events;
using Foundation.Common.Threading;
using Foundation.Vpn.ServiceDiscovery;
using Foundation.Vpn.ServiceDiscovery.Events;
using Calnoren.Common.Rpc;
using Calnoren.Service.Backend.Events;
using Calnoren.Service.Common;

namespace DEOGKICDPLMNPPAIJHHGFDAMIABGBBJFPKNK
{
    internal sealed class SdConfigService : ISdConfigService, IDisposable
    {
        private readonly ISubscription gprSettingsSubscription;
        private readonly IGprSettingsDiscoverer gprSettingsDiscoverer;
        private readonly ITrackingSettingsDiscoverer trackingSettingsDiscoverer;
        private readonly IEventBus eventBus;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SdConfigService(
            IGprSettingsDiscoverer gprSettingsDiscoverer,
            ITrackingSettingsDiscoverer trackingSettingsDiscoverer,
            IEventBus eventBus)
        {
            KAMMKGDFPEKDGJOAIPMAODLCCDHFLNIJGEOJ.INCOHFKBFJJCCCJDAHALGLACNPNFBIDJCIDJ.EIPKPIACGKODADBAJADKAGAFENDGMFFOHGLD();
            // Each dependency is checked for null as it is stored. eventBus must be assigned
            // before the subscription below, because that subscription reads it through the
            // EventBus property.
            this.gprSettingsDiscoverer = NullArgument.EnsureNotNull(gprSettingsDiscoverer, nameof(gprSettingsDiscoverer));
            this.trackingSettingsDiscoverer = NullArgument.EnsureNotNull(trackingSettingsDiscoverer, nameof(trackingSettingsDiscoverer));
            this.eventBus = NullArgument.EnsureNotNull(eventBus, nameof(eventBus));

            // The returned subscription is kept so that Dispose can detach OnGprSettingsUpdated.
            // Until then, every settings update is republished.
            gprSettingsSubscription = EventBus.Subscribe<GprSettingsUpdatedEvent>(OnGprSettingsUpdated);
        }

        private IGprSettingsDiscoverer GprSettingsDiscoverer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return gprSettingsDiscoverer; }
        }

        private ITrackingSettingsDiscoverer TrackingSettingsDiscoverer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return trackingSettingsDiscoverer; }
        }

        private IEventBus EventBus
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return eventBus; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static GprSettingsData ToGprSettingsData(GprSettings settings)
        {
            // ToArray builds new arrays from both endpoint lists. A null settings or Endpoints
            // throws a NullReferenceException here rather than returning empty data.
            return new GprSettingsData
            {
                BackupUrls = settings.Endpoints.Bypass.ToArray(),
                PrimaryUrls = settings.Endpoints.Direct.ToArray(),
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GprSettingsData GetDefaultGprSettings()
        {
            return ToGprSettingsData(
                GprSettingsDiscoverer.GetDefaultGprSettings()
            );
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<GprSettingsData> QueryGprSettings()
        {
            GprSettings settings = await GprSettingsDiscoverer.QueryGprSettings();
            return ToGprSettingsData(settings);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<TrackingSettings> QueryTrackingSettings()
        {
            // Continues on a thread pool thread before the discoverer is queried, so the query
            // does not run on the caller's synchronization context.
            await ContextEx.SwitchToThreadPool(false);
            return await TrackingSettingsDiscoverer
                .QueryTrackingSettings();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task OnGprSettingsUpdated(GprSettingsUpdatedEvent evt)
        {
            // Uses the same mapping as GetDefaultGprSettings and QueryGprSettings, so subscribers
            // receive the same URL split as callers of those methods.
            await EventBus.PublishAsync(new GprSettingsDataUpdatedEvent(ToGprSettingsData(evt.Settings)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // After this call, GprSettingsUpdatedEvent messages are no longer converted or
            // republished by this instance.
            gprSettingsSubscription.Dispose();
        }
    }
}
