// Stand-in for the maker's analytics SDK and its backend (Foundation.Analytics): tracked events are not sent anywhere;
// the backend keeps each one in a list that a test can read (AnalyticsBackend.Sent).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Foundation.Analytics.ConnectionAnalytics;
using Foundation.Analytics.Identification;
using Foundation.Common.Data;
using Foundation.Common.Tracking;
using Foundation.Vpn.Sdk;

namespace Foundation.Analytics
{
    /// <summary>One event as it reached the analytics backend.</summary>
    public sealed class Event
    {
        public Event(string name, IDictionary<string, object> properties)
        {
            Name = name;
            Properties = new Dictionary<string, object>(properties ?? new Dictionary<string, object>());
            Time = DateTime.UtcNow;
        }

        public string Name { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }

        public DateTime Time { get; }
    }

    /// <summary>The analytics backend stand-in: keeps what is sent.</summary>
    public static class AnalyticsBackend
    {
        private static readonly List<Event> _sent = new List<Event>();

        public static IReadOnlyList<Event> Sent
        {
            get { lock (_sent) return _sent.ToArray(); }
        }

        public static void Send(Event e)
        {
            lock (_sent) _sent.Add(e ?? throw new ArgumentNullException(nameof(e)));
        }

        public static void Clear()
        {
            lock (_sent) _sent.Clear();
        }
    }

    public sealed class EventTracker : IEventTracker
    {
        private readonly GlobalPropertiesEventBuilder _globalProperties;
        private readonly ConnectionAnalyticsParametersBase _parameters;
        private readonly bool _enabled;

        public EventTracker(GlobalPropertiesEventBuilder globalProperties, AnalyticsModule.Options options, ConnectionAnalyticsParametersBase parameters = null)
        {
            _globalProperties = globalProperties ?? throw new ArgumentNullException(nameof(globalProperties));
            _enabled = options?.Enabled ?? true;
            _parameters = parameters;
        }

        public void Track(string eventName, IDictionary<string, object> properties)
        {
            if (string.IsNullOrEmpty(eventName)) throw new ArgumentException("Event name is empty", nameof(eventName));
            if (!_enabled) return;
            var all = _globalProperties.Build(properties);
            if (_parameters != null)
            {
                all["tid"] = _parameters.TrackingId;
                all["cid"] = _parameters.Identification?.Value;
            }
            AnalyticsBackend.Send(new Event(eventName, all));
        }

        public void Property(string name, string value)
            => _globalProperties.AddGlobalProperties(new Dictionary<string, object> { { name, value } });
    }

    public sealed class AnalyticsModule : IServiceModule
    {
        private readonly bool _enabled;

        public AnalyticsModule(bool enabled)
        {
            _enabled = enabled;
        }

        public sealed class Options
        {
            public bool Enabled { get; set; }
        }

        public void Register(IServiceRegistrar registrar)
        {
            registrar.RegisterInstance(new Options { Enabled = _enabled });
            registrar.RegisterSingleton<IEventTracker, EventTracker>();
            registrar.RegisterSingleton<IMetaEventTracker, MetaEventTracker>();
            registrar.RegisterSingleton<IAnalyticsIdentificationFactory, AnalyticsIdentificationFactory>();
        }
    }
}

namespace Foundation.Analytics.Identification
{
    public interface IAnalyticsIdentification
    {
        string Value { get; }
    }

    public interface IAnalyticsIdentificationFactory
    {
        /// <summary>An identification made from both values: a hash of the GUID and the device hash.</summary>
        IAnalyticsIdentification Mixed(IValueProvider<Guid> guid, IValueProvider<string> hash);
    }

    public sealed class AnalyticsIdentificationFactory : IAnalyticsIdentificationFactory
    {
        public IAnalyticsIdentification Mixed(IValueProvider<Guid> guid, IValueProvider<string> hash)
            => new MixedIdentification(guid ?? throw new ArgumentNullException(nameof(guid)), hash ?? throw new ArgumentNullException(nameof(hash)));

        private sealed class MixedIdentification : IAnalyticsIdentification
        {
            private readonly IValueProvider<Guid> _guid;
            private readonly IValueProvider<string> _hash;

            public MixedIdentification(IValueProvider<Guid> guid, IValueProvider<string> hash)
            {
                _guid = guid;
                _hash = hash;
            }

            public string Value
            {
                get
                {
                    using (var sha = SHA256.Create())
                    {
                        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(_guid.Value.ToString("N") + "|" + _hash.Value));
                        return new Guid(bytes.Take(16).ToArray()).ToString();
                    }
                }
            }
        }
    }
}

namespace Foundation.Analytics.ConnectionAnalytics
{
    /// <summary>What connection analytics sends with each event: who (Identification) and where to (TrackingId).</summary>
    public abstract class ConnectionAnalyticsParametersBase
    {
        public abstract IAnalyticsIdentification Identification { get; }

        public abstract string TrackingId { get; }
    }
}
