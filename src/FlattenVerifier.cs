using System;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>Where a verified flatten (or reduce) stands.</summary>
    public enum FlattenStatus
    {
        /// <summary>Still working: keep ticking.</summary>
        Pending,
        /// <summary>The count read zero on enough consecutive checks.</summary>
        ConfirmedFlat,
        /// <summary>Attempts or time ran out with the count still above zero.</summary>
        GaveUp
    }

    /// <summary>
    /// Drives a flatten (or a reduce) until the broker's own numbers confirm it: it acts, then
    /// re-reads the open (or excess) count on each tick, retries a bounded number of times and
    /// gives up after a bounded number of ticks. A retry waits while the caller reports a closing
    /// order still working, so a close in flight is never doubled. The caller owns the timer
    /// (DormeVel ticks it every 900 ms on the UI thread).
    /// </summary>
    public sealed class FlattenVerifier
    {
        private readonly Func<int> _openCount;
        private readonly Action _act;
        private readonly int _maxAttempts;
        private readonly int _ticksPerAttempt;
        private readonly int _maxTicks;
        private readonly Func<bool> _closeWorking;
        private readonly int _confirmReads;

        private int _ticks;
        private int _ticksSinceAttempt;
        private int _zeroReads;
        private FlattenStatus _status = FlattenStatus.Pending;

        /// <param name="openCount">The contracts still open (or the excess still to close); 0 when done.</param>
        /// <param name="act">Sends the flatten or the reduce.</param>
        /// <param name="maxAttempts">How many times <paramref name="act"/> may run in all.</param>
        /// <param name="ticksPerAttempt">Ticks to wait after an attempt before retrying.</param>
        /// <param name="maxTicks">Ticks after which an unconfirmed run gives up.</param>
        /// <param name="closeWorking">True while a closing order is still working; a retry waits for it. May be null.</param>
        /// <param name="confirmReads">Consecutive zero reads that confirm the run.</param>
        public FlattenVerifier(Func<int> openCount, Action act, int maxAttempts, int ticksPerAttempt, int maxTicks,
            Func<bool> closeWorking, int confirmReads)
        {
            _openCount = openCount;
            _act = act;
            _maxAttempts = Math.Max(1, maxAttempts);
            _ticksPerAttempt = Math.Max(1, ticksPerAttempt);
            _maxTicks = Math.Max(1, maxTicks);
            _closeWorking = closeWorking;
            _confirmReads = Math.Max(1, confirmReads);
        }

        /// <summary>How many times the flatten or reduce was sent.</summary>
        public int Attempts { get; private set; }

        /// <summary>
        /// Reads the count: zero means nothing to do (ConfirmedFlat at once, nothing sent);
        /// otherwise sends the first attempt and returns Pending.
        /// </summary>
        public FlattenStatus Start()
        {
            if (_openCount() <= 0) return _status = FlattenStatus.ConfirmedFlat;
            Attempt();
            return _status = FlattenStatus.Pending;
        }

        /// <summary>
        /// One verification step. Confirms after the required consecutive zero reads; otherwise
        /// retries once the wait after the last attempt is over (unless a close is still working),
        /// and gives up when the attempts are spent and waited out, or the tick budget is used.
        /// A finished run keeps returning its result.
        /// </summary>
        public FlattenStatus Tick()
        {
            if (_status != FlattenStatus.Pending) return _status;
            _ticks++;
            _ticksSinceAttempt++;

            if (_openCount() <= 0)
            {
                if (++_zeroReads >= _confirmReads) return _status = FlattenStatus.ConfirmedFlat;
                return FlattenStatus.Pending;
            }
            _zeroReads = 0;

            if (_ticks >= _maxTicks) return _status = FlattenStatus.GaveUp;
            if (_ticksSinceAttempt < _ticksPerAttempt) return FlattenStatus.Pending;
            if (_closeWorking != null && _closeWorking()) return FlattenStatus.Pending;
            if (Attempts >= _maxAttempts) return _status = FlattenStatus.GaveUp;
            Attempt();
            return FlattenStatus.Pending;
        }

        private void Attempt()
        {
            Attempts++;
            _ticksSinceAttempt = 0;
            _act();
        }
    }
}
