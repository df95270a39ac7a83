/*
 * Tracks the trial state from the subscription status and raises TrialwareStatusChanged in two
 * cases: when the stored status changes, and when a running trial reaches its expiry time. A
 * one-shot timer is armed for the current trial's expiry and rearmed on each change. _sync guards
 * the current status and the timer, while the event is raised outside the lock.
 */
using System;
using System.Threading;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Rpc.Subscription;

namespace Calnoren.Service.Backend
{
    /// <summary>Follows the trialware part of the stored subscription status, and the moment the trial expires.</summary>
    public sealed class AppConfigService : IAppConfigService, IDisposable
    {
        private readonly object _sync = new object();
        private readonly Timer _expiryTimer;
        /// <summary>
        /// Never null: a missing status or trial part is replaced by a default TrialwareStatus.
        /// </summary>
        private TrialwareStatus _current;

        public AppConfigService(IValueProvider<SubscriptionStatus> subscriptionStatus)
        {
            _expiryTimer = new Timer(_ => OnExpiryTimer());
            _current = subscriptionStatus.Value?.TrialwareStatus ?? new TrialwareStatus();
            ScheduleExpiry(_current);
            subscriptionStatus.ValueChanged += (sender, args) => OnStatusChanged(args.Value?.TrialwareStatus ?? new TrialwareStatus());
        }

        public event EventHandler<ValueEventArgs<TrialwareStatus>> TrialwareStatusChanged;

        private void OnStatusChanged(TrialwareStatus status)
        {
            lock (_sync)
            {
                // An equal status is ignored, so it raises no event and causes no rescheduling.
                if (status.Equals(_current)) return;
                _current = status;
                ScheduleExpiry(status);
            }
            TrialwareStatusChanged?.Invoke(this, new ValueEventArgs<TrialwareStatus>(status));
        }

        private void ScheduleExpiry(TrialwareStatus status)
        {
            // Nothing to wait for when the status is not a trial, has no expiry date, or is
            // already expired, so the timer is stopped.
            if (!status.IsTrial || !status.Expires.HasValue || status.IsExpired)
            {
                _expiryTimer.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }
            // A timer waits at most about 49 days; a later expiry is rescheduled when it fires.
            var due = Math.Min((status.Expires.Value - DateTimeOffset.UtcNow).TotalMilliseconds + 1, uint.MaxValue - 1.0);
            _expiryTimer.Change((long) Math.Max(due, 0), Timeout.Infinite);
        }

        private void OnExpiryTimer()
        {
            TrialwareStatus status;
            lock (_sync)
            {
                status = _current;
                // A capped or early firing finds the trial still running and just rearms the
                // timer.
                if (!status.IsExpired)
                {
                    ScheduleExpiry(status);
                    return;
                }
            }
            // Raised outside the lock, with the current status object, whose IsExpired now reads
            // true.
            TrialwareStatusChanged?.Invoke(this, new ValueEventArgs<TrialwareStatus>(status));
        }

        public void Dispose() => _expiryTimer.Dispose();
    }
}
