// Stand-in for the maker's VPN SDK connection options (Foundation.Vpn): the options builder and the configurator
// chain that fills it, platform options, the virtual interface configuration, and the in-memory interface
// configuration discovery (Foundation.Vpn.ServiceDiscovery), which announces its updates on the event bus.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Events;
using Foundation.Vpn.ServiceDiscovery;
using Foundation.Vpn.ServiceDiscovery.Events;

namespace Foundation.Vpn
{
    public interface IVpnConnectionConfigurator
    {
        ValueTask ConfigureOptions(VpnOptionsBuilder builder, CancellationToken token);
    }

    /// <summary>What the tunnel is told to connect with.</summary>
    public sealed class VpnOptions
    {
        public string Protocol { get; internal set; }
        public string Location { get; internal set; }
        public bool PreventIPLeaks { get; internal set; }
        public bool BypassDomains { get; internal set; }
        public IReadOnlyList<string> BypassDomainsList { get; internal set; } = new string[0];
        public IReadOnlyList<string> BypassAppsList { get; internal set; } = new string[0];
        public bool UseNetFilterSdk { get; internal set; }
        public VpnInterfaceConfiguration InterfaceConfiguration { get; internal set; }

        internal VpnOptions Copy() => (VpnOptions) MemberwiseClone();
    }

    public sealed class VpnOptionsBuilder
    {
        private readonly VpnOptions _options = new VpnOptions();

        public VpnOptionsBuilder(string protocol, string location)
        {
            _options.Protocol = protocol;
            _options.Location = location;
        }

        public VpnOptionsBuilder PreventIPLeaks(bool value) { _options.PreventIPLeaks = value; return this; }

        public VpnOptionsBuilder BypassDomains(bool value) { _options.BypassDomains = value; return this; }

        public VpnOptionsBuilder BypassDomainsList(string[] domains) { _options.BypassDomainsList = domains ?? new string[0]; return this; }

        public VpnOptionsBuilder BypassAppsList(string[] apps) { _options.BypassAppsList = apps ?? new string[0]; return this; }

        public VpnOptionsBuilder UseNetFilterSdk(bool value) { _options.UseNetFilterSdk = value; return this; }

        public VpnOptionsBuilder InterfaceConfiguration(VpnInterfaceConfiguration configuration) { _options.InterfaceConfiguration = configuration; return this; }

        public VpnOptions Build() => _options.Copy();
    }

    public interface IVpnPlatformOptionsProvider
    {
        bool UseNetFilterSdk { get; set; }
    }

    public sealed class VpnPlatformOptionsProvider : IVpnPlatformOptionsProvider
    {
        public bool UseNetFilterSdk { get; set; }
    }

    public interface IVpnInterfaceConfigurationProvider
    {
        ValueTask<VpnInterfaceConfiguration> GetVpnInterfaceConfiguration(CancellationToken token);
    }

    /// <summary>Addresses of the virtual adapter (point-to-point /30) and the discovered interface settings.</summary>
    [DataContract]
    public sealed class VpnInterfaceConfiguration
    {
        public static readonly VpnInterfaceConfiguration Default = CreateBuilder()
            .WithLocalAddress("10.255.0.2")
            .WithRemoteAddress("10.255.0.1")
            .WithNetworkMask("255.255.255.252")
            .Build();

        [DataMember] private bool _collision;
        [DataMember] private InterfaceConfig _interfaceConfig;
        [DataMember] private string _localAddress;
        [DataMember] private string _remoteAddress;
        [DataMember] private string _networkMask;

        public bool Collision => _collision;
        public InterfaceConfig InterfaceConfig => _interfaceConfig;
        public string LocalAddress => _localAddress;
        public string RemoteAddress => _remoteAddress;
        public string NetworkMask => _networkMask;

        public static Builder CreateBuilder() => new Builder(new VpnInterfaceConfiguration());

        public static Builder CreateBuilder(VpnInterfaceConfiguration source)
            => new Builder((VpnInterfaceConfiguration) (source ?? throw new ArgumentNullException(nameof(source))).MemberwiseClone());

        public sealed class Builder
        {
            private readonly VpnInterfaceConfiguration _value;

            internal Builder(VpnInterfaceConfiguration value) { _value = value; }

            public Builder WithCollision(bool value) { _value._collision = value; return this; }

            public Builder WithInterfaceConfig(InterfaceConfig value) { _value._interfaceConfig = value; return this; }

            public Builder WithLocalAddress(string value) { _value._localAddress = value; return this; }

            public Builder WithRemoteAddress(string value) { _value._remoteAddress = value; return this; }

            public Builder WithNetworkMask(string value) { _value._networkMask = value; return this; }

            public VpnInterfaceConfiguration Build() => (VpnInterfaceConfiguration) _value.MemberwiseClone();
        }
    }
}

namespace Foundation.Vpn.ServiceDiscovery
{
    /// <summary>Interface settings that service discovery hands out for the virtual adapter.</summary>
    [DataContract]
    public sealed class InterfaceConfig
    {
        [DataMember] public int Mtu { get; set; } = 1400;
    }

    public interface IInterfaceConfigDiscoverer
    {
        Task<InterfaceConfig> QueryInterfaceConfig(CancellationToken token);
    }

    /// <summary>In-memory discovery: answers with the configuration it was last given, and announces each change on the event bus.</summary>
    public sealed class InterfaceConfigDiscoverer : IInterfaceConfigDiscoverer
    {
        private readonly IEventBus _eventBus;
        private volatile InterfaceConfig _config = new InterfaceConfig();

        public InterfaceConfigDiscoverer(IEventBus eventBus)
        {
            _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        }

        /// <summary>Keeps the configuration and announces it with InterfaceConfigUpdatedEvent.</summary>
        public Task Update(InterfaceConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            return _eventBus.PublishAsync(new InterfaceConfigUpdatedEvent(config));
        }

        public Task<InterfaceConfig> QueryInterfaceConfig(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return Task.FromResult(_config);
        }
    }
}

namespace Foundation.Vpn.ServiceDiscovery.Events
{
    public sealed class InterfaceConfigUpdatedEvent
    {
        public InterfaceConfigUpdatedEvent(InterfaceConfig config) { Config = config; }

        public InterfaceConfig Config { get; }
    }
}
