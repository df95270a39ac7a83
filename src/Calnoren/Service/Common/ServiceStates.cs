using System;
using System.Collections.Concurrent;

namespace Calnoren.Service.Common
{
    /// <summary>Well-known service state keys the client queries.</summary>
    public static class ServiceStateKey
    {
        public static readonly Guid IsPrimaryInterfaceValid = new Guid("a01d0c0a-dece-44b2-bf7f-7c250cf5ccca");
        public static readonly Guid IsFirewallEnabled = new Guid("e1b5fbae-19b5-4f7b-9db0-7876bbe201f3");
        public static readonly Guid IsBlockFilterEnabled = new Guid("f5c3c4c5-fae6-4f95-84e9-6579048909af");
    }

    public interface IServiceStateAggregatorInternal
    {
        void RegisterState(ServiceState state);

        /// <summary>The current value of the state under the key, or null when none is registered.</summary>
        object GetState(Guid key);
    }

    /// <summary>Keeps the registered states; a later registration under a key replaces the earlier one.</summary>
    public sealed class ServiceStateAggregator : IServiceStateAggregatorInternal
    {
        private readonly ConcurrentDictionary<Guid, ServiceState> _states = new ConcurrentDictionary<Guid, ServiceState>();

        public void RegisterState(ServiceState state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            _states[state.Key] = state;
        }

        public object GetState(Guid key) => _states.TryGetValue(key, out var state) ? state.Value : null;
    }

    public interface IGracefulChecker
    {
        /// <summary>Whether the previous session ended cleanly.</summary>
        bool IsGraceful { get; }

        bool IsRunning { get; set; }
    }

    /// <summary>The graceful checker the channel sets running at start and clears at close.</summary>
    public interface IGracefulCloseChecker : IGracefulChecker
    {
    }
}
