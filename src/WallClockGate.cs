using System;
using System.Diagnostics;
using System.Threading;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// A wall-clock latch: once <see cref="Set"/> it reads active for a fixed number of real
    /// seconds, whatever the platform's (possibly Playback) clock says. Used to throttle alerts
    /// and toasts and to hold short grace periods. Safe to use from any thread.
    /// </summary>
    public sealed class WallClockGate
    {
        private readonly long _durationTicks;
        // Stopwatch timestamp of the last Set; 0 means not set.
        private long _setAt;

        /// <param name="seconds">How long the gate stays active after each Set.</param>
        public WallClockGate(double seconds)
        {
            _durationTicks = (long)(Math.Max(0.0, seconds) * Stopwatch.Frequency);
        }

        /// <summary>Arms the gate from now; a repeat Set restarts the period.</summary>
        public void Set()
        {
            long now = Stopwatch.GetTimestamp();
            // 0 is reserved for "not set".
            Interlocked.Exchange(ref _setAt, now == 0 ? 1 : now);
        }

        /// <summary>Disarms the gate at once.</summary>
        public void Clear()
        {
            Interlocked.Exchange(ref _setAt, 0);
        }

        /// <summary>True while fewer than the gate's seconds have passed since the last Set.</summary>
        public bool IsActive()
        {
            long at = Interlocked.Read(ref _setAt);
            if (at == 0) return false;
            return Stopwatch.GetTimestamp() - at < _durationTicks;
        }
    }
}
