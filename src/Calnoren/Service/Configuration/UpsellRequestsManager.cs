/*
 * Keeps at most one pending upsell request under a lock and raises UpsellRequested whenever a
 * request is set.
 */
using System;
using Foundation.Common;
using Foundation.Common.Rpc.Subscription;
using Foundation.Premium;

namespace Calnoren.Service.Configuration
{
    public sealed class UpsellRequestsManager : IUpsellRequestsManager
    {
        private readonly object _sync = new object();
        private readonly IUserStatus _userStatus;
        private UpsellRequest _pending;

        public UpsellRequestsManager(IUserStatus userStatus)
        {
            _userStatus = userStatus;
        }

        public event EventHandler<ValueEventArgs<UpsellRequest>> UpsellRequested;

        public UpsellRequest TryGetRequest()
        {
            lock (_sync) return _pending;
        }

        public void ConfirmRequest(UpsellRequest request)
        {
            lock (_sync)
            {
                // Clears only when the confirmed request equals the pending one, so confirming an
                // already replaced request leaves the newer one pending.
                if (Equals(_pending, request)) _pending = null;
            }
        }

        public void RequestUpsell(UpsellRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            lock (_sync) _pending = request;
            // The event is raised outside the lock, so handlers can call back into this manager
            // without blocking on it.
            UpsellRequested?.Invoke(this, new ValueEventArgs<UpsellRequest>(request));
        }

        public bool TryRequestUpsell(UpsellRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Premium status is checked before the lock is taken; a premium user gets false and no
            // event is raised.
            if (_userStatus.IsPremium) return false;
            lock (_sync)
            {
                if (_pending != null) return false;
                _pending = request;
            }
            UpsellRequested?.Invoke(this, new ValueEventArgs<UpsellRequest>(request));
            return true;
        }
    }
}
