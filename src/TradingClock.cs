using System;
using System.Diagnostics;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>The time domain an account trades in.</summary>
    public enum TradingMode
    {
        /// <summary>Not known yet (no account seen, or after a reset).</summary>
        Unknown,
        Live,
        Simulation,
        /// <summary>Market Replay: the platform clock can run fast, pause or jump back.</summary>
        Playback
    }

    /// <summary>
    /// The add-on's mode and time-domain clock. It holds the current trading mode (raising
    /// <see cref="ModeChanged"/> once per change), the platform time of the last fill with the
    /// wall-clock moment it arrived (so a Playback/Simulation session has a "now" that follows
    /// its fills), rewind detection, and the NinjaScript thread captured at start.
    /// </summary>
    public sealed class TradingClock
    {
        private readonly object _sync = new object();
        private TradingMode _mode = TradingMode.Unknown;
        private DateTime _lastFillPlatformTime = DateTime.MinValue;
        // Stopwatch timestamp taken when the fill anchor was recorded.
        private long _anchorWallTimestamp;
        private int _mainThreadId = -1;

        /// <summary>
        /// Raised with (previous, current) when the mode moves from one known mode to another,
        /// once per change, on the thread that made the change and outside the clock's lock.
        /// Taking the first known mode after start or <see cref="ResetMode"/> is not a change.
        /// </summary>
        public event Action<TradingMode, TradingMode> ModeChanged;

        /// <summary>Records the calling thread as the NinjaScript (main) thread.</summary>
        public void CaptureMainThread()
        {
            Volatile.Write(ref _mainThreadId, Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>True when called on the thread captured by <see cref="CaptureMainThread"/>.</summary>
        public bool IsOnMainThread
        {
            get { return Volatile.Read(ref _mainThreadId) == Thread.CurrentThread.ManagedThreadId; }
        }

        public TradingMode Mode
        {
            get { lock (_sync) return _mode; }
        }

        /// <summary>
        /// Sets the current mode. Unknown carries no information and leaves the mode as it is.
        /// A move between two known modes raises <see cref="ModeChanged"/> once.
        /// </summary>
        public void UpdateMode(TradingMode mode)
        {
            if (mode == TradingMode.Unknown) return;
            TradingMode previous;
            lock (_sync)
            {
                previous = _mode;
                if (previous == mode) return;
                _mode = mode;
            }
            if (previous != TradingMode.Unknown)
                ModeChanged?.Invoke(previous, mode);
        }

        /// <summary>Forgets the mode (back to Unknown) without raising <see cref="ModeChanged"/>.</summary>
        public void ResetMode()
        {
            lock (_sync) _mode = TradingMode.Unknown;
        }

        /// <summary>Platform time of the last recorded fill; MinValue when there is none.</summary>
        public DateTime LastFillPlatformTime
        {
            get { lock (_sync) return _lastFillPlatformTime; }
        }

        /// <summary>
        /// The platform "now" that follows the fills: the last fill's platform time plus the
        /// wall-clock time passed since it was recorded. Without a fill anchor it is the platform's
        /// clock (Globals.Now).
        /// </summary>
        public DateTime FillAlignedTime
        {
            get
            {
                lock (_sync)
                {
                    if (_lastFillPlatformTime == DateTime.MinValue) return Globals.Now;
                    double elapsed = (double)(Stopwatch.GetTimestamp() - _anchorWallTimestamp) / Stopwatch.Frequency;
                    return _lastFillPlatformTime.AddSeconds(Math.Max(0.0, elapsed));
                }
            }
        }

        /// <summary>
        /// Anchors the clock at a fill's platform time. A fill older than the current anchor
        /// (out of order, or re-delivered) leaves the anchor where it is; a rewind must first
        /// <see cref="ClearFillAnchor"/>.
        /// </summary>
        public void RecordFillAnchor(DateTime platformTime)
        {
            lock (_sync)
            {
                if (_lastFillPlatformTime != DateTime.MinValue && platformTime < _lastFillPlatformTime) return;
                _lastFillPlatformTime = platformTime;
                _anchorWallTimestamp = Stopwatch.GetTimestamp();
            }
        }

        /// <summary>Drops the fill anchor; <see cref="FillAlignedTime"/> falls back to the platform's clock.</summary>
        public void ClearFillAnchor()
        {
            lock (_sync)
            {
                _lastFillPlatformTime = DateTime.MinValue;
                _anchorWallTimestamp = 0;
            }
        }

        /// <summary>
        /// True when <paramref name="platformTime"/> lies more than <paramref name="toleranceMinutes"/>
        /// before the last fill: the platform clock went back (a Playback rewind, or a re-delivered
        /// historical fill). Always false without a fill anchor.
        /// </summary>
        public bool IsPlaybackRewind(DateTime platformTime, double toleranceMinutes)
        {
            lock (_sync)
            {
                if (_lastFillPlatformTime == DateTime.MinValue) return false;
                return platformTime < _lastFillPlatformTime.AddMinutes(-Math.Max(0.0, toleranceMinutes));
            }
        }

        /// <summary>
        /// The mode of one account: Playback for Market Replay (the Playback provider, the
        /// Playback101 account or the "Playback Connection"), Simulation for the simulator's
        /// accounts (the Simulator provider, or a Sim101-style name), otherwise Live (a broker's
        /// account). Unknown for no account.
        /// </summary>
        public static TradingMode InferMode(Account account)
        {
            if (account == null) return TradingMode.Unknown;
            string name = null, connection = null;
            try { name = account.Name; } catch { }
            try { connection = account.Connection?.Options?.Name; } catch { }
            Provider? provider = null;
            try { provider = account.Provider; } catch { }
            if (provider == Provider.Playback || StartsWith(name, "Playback") || Contains(connection, "Playback"))
                return TradingMode.Playback;
            if (provider == Provider.Simulator || StartsWith(name, "Sim"))
                return TradingMode.Simulation;
            return TradingMode.Live;
        }

        private static bool StartsWith(string s, string prefix)
        {
            return s != null && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Contains(string s, string part)
        {
            return s != null && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
