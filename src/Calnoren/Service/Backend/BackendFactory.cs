/*
 * Holds the service registry and builds a new PurchaseFacade on each CreatePurchaseFacade call,
 * resolving the authentication service, billing backend and stored subscription configuration and
 * passing the private Track method as the facade's tracking callback. The tracker is resolved only
 * in InitializeTracker, so events raised before that call are not forwarded. After Dispose,
 * creating a facade throws, and facades built earlier keep their Track delegate, which then drops
 * every event.
 */
using System;
using System.Collections.Generic;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Tracking;
using Foundation.Premium;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;
using Calnoren.Service.Backend.Authentication;
using Calnoren.Service.Backend.Purchase;
using Calnoren.Service.Backend.Tracking;

namespace Calnoren.Service.Backend
{
    /// <summary>Builds the backend facades from the registry and feeds their events to the event tracker.</summary>
    public sealed class BackendFactory : IDisposable
    {
        private readonly IServiceRegistry _serviceRegistry;
        private IEventTracker _tracker;
        private bool _disposed;

        public BackendFactory(IServiceRegistry serviceRegistry)
        {
            _serviceRegistry = serviceRegistry ?? throw new ArgumentNullException(nameof(serviceRegistry));
        }

        public void InitializeTracker()
        {
            _tracker = _serviceRegistry.GetInstance<IEventTracker>();
        }

        public PurchaseFacade CreatePurchaseFacade()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(BackendFactory));
            return new PurchaseFacade(
                _serviceRegistry.GetInstance<IAuthenticationService>(),
                _serviceRegistry.GetInstance<IBillingBackend>(),
                _serviceRegistry.GetInstance<IValuable<SubscriptionConfiguration>>(),
                Track);
        }

        private void Track(string name, IDictionary<string, object> properties)
        {
            // Events after shutdown are dropped.
            if (!_disposed)
            {
                // The null-conditional call covers both the time before InitializeTracker resolves
                // a tracker and the time after Dispose clears it.
                _tracker?.Track(name, properties);
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _tracker = null;
        }
    }
}
