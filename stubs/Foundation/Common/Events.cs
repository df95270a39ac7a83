// Stand-in for the maker's SDK event bus (Foundation.Common.Events): in-process publish/subscribe by event type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Foundation.Common.Events
{
    public interface ISubscription : IDisposable
    {
    }

    public interface IEventBus
    {
        ISubscription Subscribe<T>(Action<T> handler);

        ISubscription Subscribe<T>(Func<T, Task> handler);

        Task PublishAsync<T>(T e);
    }

    public sealed class EventBus : IEventBus
    {
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        public ISubscription Subscribe<T>(Action<T> handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            return Subscribe<T>(e => { handler(e); return Task.CompletedTask; });
        }

        public ISubscription Subscribe<T>(Func<T, Task> handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            var subscription = new Subscription(this, typeof(T), e => handler((T) e));
            lock (_subscriptions) _subscriptions.Add(subscription);
            return subscription;
        }

        /// <summary>Runs every handler subscribed to T (or a base of it); completes when all have.</summary>
        public Task PublishAsync<T>(T e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            Subscription[] targets;
            lock (_subscriptions) targets = _subscriptions.Where(s => s.Type.IsInstanceOfType(e)).ToArray();
            return Task.WhenAll(targets.Select(s => s.Handler(e)));
        }

        private sealed class Subscription : ISubscription
        {
            private readonly EventBus _bus;

            public Subscription(EventBus bus, Type type, Func<object, Task> handler)
            {
                _bus = bus;
                Type = type;
                Handler = handler;
            }

            public Type Type { get; }

            public Func<object, Task> Handler { get; }

            public void Dispose()
            {
                lock (_bus._subscriptions) _bus._subscriptions.Remove(this);
            }
        }
    }
}
