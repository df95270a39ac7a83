// Stand-in for the maker's service discovery of virtual locations (Foundation.Vpn.ServiceDiscovery): an in-memory
// catalogue that holds only the locations a test or try adds through InMemoryServiceDiscoverer.AddLocation.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Foundation.Vpn.Common;

namespace Foundation.Vpn.ServiceDiscovery
{
    [DataContract]
    public sealed class VirtualLocationInfo
    {
        public VirtualLocationInfo(string code, string displayName, double load)
        {
            Code = code;
            DisplayName = displayName;
            Load = load;
        }

        [DataMember]
        public string Code { get; private set; }

        [DataMember]
        public string DisplayName { get; private set; }

        /// <summary>Load of the location's servers, 0 (idle) to 1 (full).</summary>
        [DataMember]
        public double Load { get; private set; }
    }

    public interface IServiceDiscoverer
    {
        Task<VirtualLocationInfo[]> QueryVirtualLocations();
    }

    public interface IServerLoadService
    {
        double GetServerLoad(string location);
    }

    /// <summary>Discovery over one process-wide catalogue, in the order the locations were added.</summary>
    public sealed class InMemoryServiceDiscoverer : IServiceDiscoverer
    {
        private static readonly object Sync = new object();
        private static readonly List<VirtualLocationInfo> Locations = new List<VirtualLocationInfo>();
        private static Exception _nextQueryFailure;

        /// <summary>Adds a location, or replaces the one with the same code (codes compare case-insensitively).</summary>
        public static void AddLocation(string code, string displayName, double load)
        {
            if (string.IsNullOrEmpty(code)) throw new ArgumentException("A location needs a code.", nameof(code));
            if (load < 0 || load > 1) throw new ArgumentOutOfRangeException(nameof(load));
            lock (Sync)
            {
                var index = Locations.FindIndex(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
                var location = new VirtualLocationInfo(code, displayName ?? code, load);
                if (index >= 0) Locations[index] = location; else Locations.Add(location);
            }
        }

        public static void Clear()
        {
            lock (Sync) Locations.Clear();
        }

        /// <summary>Makes the next query fail with the given exception, as an unreachable discovery server would.</summary>
        public static void FailNextQuery(Exception exception)
        {
            lock (Sync) _nextQueryFailure = exception ?? throw new ArgumentNullException(nameof(exception));
        }

        public Task<VirtualLocationInfo[]> QueryVirtualLocations()
        {
            lock (Sync)
            {
                var failure = _nextQueryFailure;
                _nextQueryFailure = null;
                return failure != null ? Task.FromException<VirtualLocationInfo[]>(failure) : Task.FromResult(Locations.ToArray());
            }
        }
    }

    /// <summary>Server load as discovery reports it for a location; the default location stands for the least loaded one.</summary>
    public sealed class ServerLoadService : IServerLoadService
    {
        private readonly IServiceDiscoverer _discoverer;

        public ServerLoadService(IServiceDiscoverer discoverer)
        {
            _discoverer = discoverer ?? throw new ArgumentNullException(nameof(discoverer));
        }

        public double GetServerLoad(string location)
        {
            var locations = _discoverer.QueryVirtualLocations().GetAwaiter().GetResult();
            var found = string.Equals(location, VpnLocation.Default.Code, StringComparison.OrdinalIgnoreCase)
                ? locations.OrderBy(l => l.Load).FirstOrDefault()
                : locations.FirstOrDefault(l => string.Equals(l.Code, location, StringComparison.OrdinalIgnoreCase));
            if (found == null) throw new KeyNotFoundException("No server load is known for location '" + location + "'.");
            return found.Load;
        }
    }
}
