// Stand-in for the maker's service-discovery settings (Foundation.Vpn.ServiceDiscovery: GPR and tracking settings):
// a small in-memory replacement; it holds what it was last given (Update) and announces GPR changes on the event bus.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Foundation.Common.Events;
using Foundation.Vpn.ServiceDiscovery.Events;

namespace Foundation.Vpn.ServiceDiscovery
{
    public sealed class GprEndpoints
    {
        public IReadOnlyList<string> Direct { get; set; } = new string[0];

        public IReadOnlyList<string> Bypass { get; set; } = new string[0];
    }

    public sealed class GprSettings
    {
        public GprEndpoints Endpoints { get; set; } = new GprEndpoints();
    }

    public sealed class TrackingSettings
    {
        public bool IsEnabled { get; set; }

        public IReadOnlyList<string> Endpoints { get; set; } = new string[0];
    }

    public interface IGprSettingsDiscoverer
    {
        GprSettings GetDefaultGprSettings();

        Task<GprSettings> QueryGprSettings();
    }

    public interface ITrackingSettingsDiscoverer
    {
        Task<TrackingSettings> QueryTrackingSettings();
    }

    public sealed class InMemorySdSettingsDiscoverer : IGprSettingsDiscoverer, ITrackingSettingsDiscoverer
    {
        private readonly IEventBus _eventBus;
        private readonly GprSettings _default;
        private volatile GprSettings _gprSettings;
        private volatile TrackingSettings _trackingSettings = new TrackingSettings();

        public InMemorySdSettingsDiscoverer(IEventBus eventBus, GprSettings defaultSettings = null)
        {
            _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
            _default = defaultSettings ?? new GprSettings();
            _gprSettings = _default;
        }

        public GprSettings GetDefaultGprSettings() => _default;

        public Task<GprSettings> QueryGprSettings() => Task.FromResult(_gprSettings);

        public Task<TrackingSettings> QueryTrackingSettings() => Task.FromResult(_trackingSettings);

        /// <summary>Keeps the settings and announces them with GprSettingsUpdatedEvent.</summary>
        public Task Update(GprSettings settings)
        {
            _gprSettings = settings ?? throw new ArgumentNullException(nameof(settings));
            return _eventBus.PublishAsync(new GprSettingsUpdatedEvent(settings));
        }

        public void Update(TrackingSettings settings)
        {
            _trackingSettings = settings ?? throw new ArgumentNullException(nameof(settings));
        }
    }
}

namespace Foundation.Vpn.ServiceDiscovery.Events
{
    public sealed class GprSettingsUpdatedEvent
    {
        public GprSettingsUpdatedEvent(GprSettings settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public GprSettings Settings { get; }
    }
}
