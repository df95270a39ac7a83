/*
 * Measures elapsed time from a raw Stopwatch timestamp taken by StartNew.
 */
using System;
using System.Diagnostics;

namespace Calnoren.Service.Common
{
    /// <summary>An allocation-free stopwatch: the start timestamp only.</summary>
    public readonly struct ValueStopwatch
    {
        private readonly long _start;

        private ValueStopwatch(long start)
        {
            _start = start;
        }

        public static ValueStopwatch StartNew() => new ValueStopwatch(Stopwatch.GetTimestamp());

        /// <summary>
        /// Frequency is timestamp ticks per second, so the factor converts them to TimeSpan ticks;
        /// at 3,000,000 Hz, 3,000,000 elapsed timestamp ticks become 10,000,000 TimeSpan ticks, one
        /// second.
        /// </summary>
        public TimeSpan Elapsed =>
            TimeSpan.FromTicks((long) ((Stopwatch.GetTimestamp() - _start) * ((double) TimeSpan.TicksPerSecond / Stopwatch.Frequency)));
    }
}
