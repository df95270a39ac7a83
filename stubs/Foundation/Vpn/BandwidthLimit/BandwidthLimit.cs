// Stand-in for the maker's bandwidth limiter (Foundation.Vpn.BandwidthLimit) and its driver: it counts only the traffic
// it is told through BandwidthService.ReportTraffic, keeps the per-device totals in the "TrafficStatistics" value, and
// reports when a device reaches the configured limit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Rpc;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;

namespace Foundation.Vpn.BandwidthLimit
{
    [DataContract]
    public enum BandwidthStatus
    {
        [EnumMember] Normal,
        [EnumMember] LimitReached
    }

    /// <summary>A device reached the traffic limit.</summary>
    [DataContract]
    public class BandwidthEvent
    {
        [DataMember]
        public string DeviceKey { get; set; }

        [DataMember]
        public long Traffic { get; set; }

        [DataMember]
        public long Limit { get; set; }
    }

    [DataContract]
    public class DeviceTraffic
    {
        [DataMember]
        public string DeviceKey { get; set; }

        [DataMember]
        public long Traffic { get; set; }

        [DataMember]
        public TimeSpan ElapsedTime { get; set; }
    }

    [DataContract]
    public class TrafficStatisticsData
    {
        [DataMember]
        public DeviceTraffic[] Devices { get; set; } = new DeviceTraffic[0];

        public static TrafficStatisticsData Empty => new TrafficStatisticsData();
    }

    public interface IBandwidthInfoConfigurationProvider
    {
        /// <summary>Bytes a device may use; 0 means no limit.</summary>
        long TrafficLimit { get; set; }
    }

    public sealed class BandwidthInfoConfigurationProvider : IBandwidthInfoConfigurationProvider
    {
        public long TrafficLimit { get; set; }
    }

    public interface IBandwidthService
    {
        event EventHandler<ValueEventArgs<BandwidthEvent>> BandwidthEvent;

        event EventHandler<ValueEventArgs<BandwidthStatus>> BandwidthStatusChanged;

        event EventHandler<ValueEventArgs<UserTrafficStatistics[]>> TrafficStatisticsChanged;

        /// <summary>Bytes per second of the latest report.</summary>
        event EventHandler<ValueEventArgs<double>> SpeedChanged;

        IReadOnlyList<DeviceTraffic> GetAllUsersTraffic();
    }

    public sealed class BandwidthService : IBandwidthService
    {
        private readonly object _sync = new object();
        private readonly IBandwidthInfoConfigurationProvider _configuration;
        private readonly IValuable<TrafficStatisticsData> _statistics;
        private BandwidthStatus _status;

        public BandwidthService(IBandwidthInfoConfigurationProvider configuration,
            [Key("TrafficStatistics")] IValuable<TrafficStatisticsData> statistics)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
            Current = this;
        }

        /// <summary>The service created last, for tests and tries (as VpnTunnel.Current).</summary>
        public static BandwidthService Current { get; private set; }

        public event EventHandler<ValueEventArgs<BandwidthEvent>> BandwidthEvent;

        public event EventHandler<ValueEventArgs<BandwidthStatus>> BandwidthStatusChanged;

        public event EventHandler<ValueEventArgs<UserTrafficStatistics[]>> TrafficStatisticsChanged;

        public event EventHandler<ValueEventArgs<double>> SpeedChanged;

        public BandwidthStatus Status
        {
            get { lock (_sync) return _status; }
        }

        public IReadOnlyList<DeviceTraffic> GetAllUsersTraffic() => _statistics.Value?.Devices ?? new DeviceTraffic[0];

        /// <summary>The driver's report: a device moved this many bytes over this time.</summary>
        public void ReportTraffic(string deviceKey, long bytes, TimeSpan elapsed)
        {
            if (string.IsNullOrEmpty(deviceKey)) throw new ArgumentException("A device key is needed.", nameof(deviceKey));
            if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
            if (elapsed < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(elapsed));

            DeviceTraffic device;
            DeviceTraffic[] devices;
            BandwidthEvent limitEvent = null;
            var limit = _configuration.TrafficLimit;
            lock (_sync)
            {
                devices = (_statistics.Value?.Devices ?? new DeviceTraffic[0])
                    .Select(d => new DeviceTraffic { DeviceKey = d.DeviceKey, Traffic = d.Traffic, ElapsedTime = d.ElapsedTime })
                    .ToArray();
                device = devices.FirstOrDefault(d => d.DeviceKey == deviceKey);
                if (device == null)
                {
                    device = new DeviceTraffic { DeviceKey = deviceKey };
                    devices = devices.Concat(new[] { device }).ToArray();
                }
                var before = device.Traffic;
                device.Traffic += bytes;
                device.ElapsedTime += elapsed;
                _statistics.Value = new TrafficStatisticsData { Devices = devices };

                if (limit > 0 && before < limit && device.Traffic >= limit)
                {
                    limitEvent = new BandwidthEvent { DeviceKey = deviceKey, Traffic = device.Traffic, Limit = limit };
                }
            }

            if (elapsed > TimeSpan.Zero)
            {
                SpeedChanged?.Invoke(this, new ValueEventArgs<double>(bytes / elapsed.TotalSeconds));
            }
            TrafficStatisticsChanged?.Invoke(this, new ValueEventArgs<UserTrafficStatistics[]>(devices
                .Select(d => new UserTrafficStatistics { DeviceKey = d.DeviceKey, Traffic = d.Traffic, TimeConsumed = d.ElapsedTime })
                .ToArray()));
            if (limitEvent != null)
            {
                BandwidthEvent?.Invoke(this, new ValueEventArgs<BandwidthEvent>(limitEvent));
                SetStatus(BandwidthStatus.LimitReached);
            }
        }

        private void SetStatus(BandwidthStatus status)
        {
            lock (_sync)
            {
                if (_status == status) return;
                _status = status;
            }
            BandwidthStatusChanged?.Invoke(this, new ValueEventArgs<BandwidthStatus>(status));
        }
    }

    public sealed class BandwidthLimitModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton<IBandwidthInfoConfigurationProvider, BandwidthInfoConfigurationProvider>();
            registrar.RegisterSingleton<IBandwidthService, BandwidthService>();
        }
    }
}
