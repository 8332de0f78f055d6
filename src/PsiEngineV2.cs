using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The Psychological Stability Index: 100 is stable, 0 is the worst. PSI falls when the
    /// trader's behaviour breaches a limit of the StrategyProfile (a class A commit) or strays
    /// from what the learned TradeBaseline calls normal (class B), over seven dimensions:
    /// <list type="bullet">
    /// <item>D1 Revenge — a new trade soon after a losing one (sooner than the trader's usual gap),
    ///   where turning to the other side of the loser weighs ReversalPenaltyFactor times; a new
    ///   trade after PauseAfterNLosses losses in a row.</item>
    /// <item>D2 StopMgmt — a stop order placed more than SlTicksMax ticks from the entry; a position
    ///   without a stop for NoStopGraceSeconds (unless NoStopLossTrader).</item>
    /// <item>D3 Oversize — a position larger than SizeMax, or than the learned trade size.</item>
    /// <item>D4 Hold — a loser held longer than the trader's losers usually are.</item>
    /// <item>D5 Overstay — a position held beyond MaxHoldMinutes, or still open after the session
    ///   window it was opened in.</item>
    /// <item>D6 RuleViol — a trade outside the session window, the max daily loss breached.</item>
    /// <item>D7 Overtrade — more trades this session than TradesPerSessionMax.</item>
    /// </list>
    /// A breach of severity s (0..1) takes s × the dimension's weight × Sensitivity points from PSI
    /// and books them as the dimension's debt (DebtDn); it adds s to the dimension's evidence
    /// (EvidenceDn) and raises its current score (ScoreDn) to at least s. PSI recovers with time and
    /// with winning trades at a pace scaled by RecoverySpeedMultiplier, paying the debts back;
    /// scores fade with time. Thread-safe: fills, order changes and polls arrive on different threads.
    /// </summary>
    public sealed class PsiEngineV2
    {
        /// <summary>Dimension labels, index 1..7.</summary>
        internal static readonly string[] DimLabels =
        {
            "", "D1 Revenge", "D2 StopMgmt", "D3 Oversize", "D4 Hold", "D5 Overstay", "D6 RuleViol", "D7 Overtrade"
        };

        /// <summary>What the engine remembers about one open position (keyed by the snapshot key).</summary>
        private sealed class PositionWatch
        {
            public DateTime EntryTime;
            public DateTime NakedSince = DateTime.MinValue;
            public bool NakedCommitted;
            public bool OverstayCommitted;
            public double SizeCommitted;
        }

        private readonly object _sync = new object();
        private readonly StrategyProfile _profile;
        private readonly TradeBaseline _baseline;
        private Action<string> _log;

        private double _psi = 100.0;
        private readonly double[] _score = new double[8];
        private readonly double[] _evidence = new double[8];
        private readonly double[] _debt = new double[8];
        private readonly double[] _peakSeverity = new double[8];
        private readonly CommitClass[] _lastClass = new CommitClass[8];
        private readonly List<CommitEvent> _commits = new List<CommitEvent>();
        private double _peakPressure;
        private int _classACount;
        private string _lastD6Detail;

        // This session's tallies.
        private double _sessionStartPsi = 100.0;
        private double _sessionLowPsi = 100.0;
        private double _sessionNetPnl;
        private int _sessionEntryCount;
        private int _sessionTrades;
        private int _sessionWins;
        private int _consecutiveLosses;
        private double _entrySizeSum;
        private int _entrySizeCount;
        private double _lossSum;
        private int _lossCount;

        // The last time the engine has seen; time-based recovery runs from here.
        private DateTime _anchor = DateTime.MinValue;

        // The last losing trade, until the next trade is judged against it (D1).
        private DateTime _lastLossExit = DateTime.MinValue;
        private int _lastLossSign;
        private int _lastEntrySign;

        private readonly Dictionary<string, PositionWatch> _watch = new Dictionary<string, PositionWatch>();
        // Stop order id → the widest distance already committed for it (D2).
        private readonly Dictionary<string, double> _stopCommitted = new Dictionary<string, double>();

        public PsiEngineV2(StrategyProfile profile, TradeBaseline baseline, PsiEngineV2Config config)
        {
            _profile = profile;
            _baseline = baseline;
            Config = config;
        }

        public PsiEngineV2Config Config { get; }

        /// <summary>Where each commit, new session and overnight decay is logged; null logs nothing.</summary>
        public void SetDebugLogger(Action<string> log)
        {
            _log = log;
        }

        // ── Readings ──────────────────────────────────────────────────────

        public double CurrentPsi { get { lock (_sync) return _psi; } }
        /// <summary>Sum of the seven current scores (0..7).</summary>
        public double Pressure { get { lock (_sync) return SumScores(); } }
        public double PeakPressure { get { lock (_sync) return _peakPressure; } }
        /// <summary>Realized P&amp;L of this session's exit fills.</summary>
        public double SessionNetPnl { get { lock (_sync) return _sessionNetPnl; } }
        /// <summary>Losing trades in a row this session (a win ends the run).</summary>
        public int ConsecutiveLosses { get { lock (_sync) return _consecutiveLosses; } }
        /// <summary>Trades (new lifecycles) opened this session, as D7 counts them.</summary>
        public int SessionEntryCount { get { lock (_sync) return _sessionEntryCount; } }
        public int ClassACommitCountThisSession { get { lock (_sync) return _classACount; } }
        /// <summary>This session's commits, oldest first (a copy).</summary>
        public CommitEvent[] RecentCommits { get { lock (_sync) return _commits.ToArray(); } }
        /// <summary>Highest severity per dimension this session, in percent, index 1..7 (a copy).</summary>
        public double[] PeakSeverityPerDim { get { lock (_sync) return (double[])_peakSeverity.Clone(); } }
        /// <summary>What the last D6 commit was about; "Session starts …"/"Session ended …" for the session window.</summary>
        public string LastD6ViolationDetail { get { lock (_sync) return _lastD6Detail; } }

        /// <summary>Class of the dimension's last commit this session; None when it has none or dim is not 1..7.</summary>
        public CommitClass GetDimLastClass(int dim)
        {
            if (dim < 1 || dim > 7) return CommitClass.None;
            lock (_sync) return _lastClass[dim];
        }

        /// <summary>Current score (0..1): the severity of the dimension's recent breaches, fading with time.</summary>
        public double ScoreD1 => Read(_score, 1);
        public double ScoreD2 => Read(_score, 2);
        public double ScoreD3 => Read(_score, 3);
        public double ScoreD4 => Read(_score, 4);
        public double ScoreD5 => Read(_score, 5);
        public double ScoreD6 => Read(_score, 6);
        public double ScoreD7 => Read(_score, 7);

        /// <summary>Evidence accumulated this session: the sum of the dimension's breach severities.</summary>
        public double EvidenceD1 => Read(_evidence, 1);
        public double EvidenceD2 => Read(_evidence, 2);
        public double EvidenceD3 => Read(_evidence, 3);
        public double EvidenceD4 => Read(_evidence, 4);
        public double EvidenceD5 => Read(_evidence, 5);
        public double EvidenceD6 => Read(_evidence, 6);
        public double EvidenceD7 => Read(_evidence, 7);

        /// <summary>Recovery debt: PSI points the dimension took that PSI has not yet recovered.</summary>
        public double DebtD1 => Read(_debt, 1);
        public double DebtD2 => Read(_debt, 2);
        public double DebtD3 => Read(_debt, 3);
        public double DebtD4 => Read(_debt, 4);
        public double DebtD5 => Read(_debt, 5);
        public double DebtD6 => Read(_debt, 6);
        public double DebtD7 => Read(_debt, 7);

        // ── Sessions and clock ───────────────────────────────────────────

        /// <summary>
        /// Starts a session at seedPsi (kept within 0..100, NaN → 100): this session's commits,
        /// scores, evidence, counts and P&amp;L start again; debts carry over as far as the seed's
        /// deficit holds them. log (or the debug logger) is told.
        /// </summary>
        public void StartNewSession(double seedPsi, Action<string> log = null)
        {
            double psi;
            lock (_sync)
            {
                BeginSession(seedPsi);
                psi = _psi;
            }
            (log ?? _log)?.Invoke(string.Format(CultureInfo.InvariantCulture, "[PSI v2] New session, PSI {0:F1}", psi));
        }

        /// <summary>
        /// Forgets the last time seen, so the next event starts a new time line and no recovery
        /// is credited across a change of time domain (live clock, fill-aligned replay time).
        /// </summary>
        public void ResetClockAnchor()
        {
            lock (_sync) _anchor = DateTime.MinValue;
        }

        /// <summary>Position tracking was rebuilt: forget what was known about open positions.</summary>
        public void OnPositionTrackingCorrection()
        {
            lock (_sync)
            {
                _watch.Clear();
                _lastEntrySign = 0;
            }
        }

        /// <summary>Starts D7's count of this session's trades again.</summary>
        public void ResetSessionEntryCounters()
        {
            lock (_sync) _sessionEntryCount = 0;
        }

        /// <summary>
        /// The night between two sessions: the PSI deficit (and each debt) halves every
        /// OvernightHalfLifeHours of the gap, then the next session starts from the result.
        /// Negative or NaN hours count as none.
        /// </summary>
        public void ApplyOvernightDecay(double hours)
        {
            if (double.IsNaN(hours) || hours < 0) hours = 0;
            double before, after;
            lock (_sync)
            {
                before = _psi;
                double keep = Config.OvernightHalfLifeHours > 0 ? Math.Pow(0.5, hours / Config.OvernightHalfLifeHours) : 0.0;
                _psi = 100.0 - (100.0 - _psi) * keep;
                for (int d = 1; d <= 7; d++) _debt[d] *= keep;
                _anchor = DateTime.MinValue;
                BeginSession(_psi);
                after = _psi;
            }
            _log?.Invoke(string.Format(CultureInfo.InvariantCulture,
                "[PSI v2] Overnight decay over {0:F1} h: PSI {1:F1} → {2:F1}", hours, before, after));
        }

        // ── Inputs ───────────────────────────────────────────────────────

        /// <summary>
        /// A stop order was placed stopDistanceTicks from the entry: beyond SlTicksMax it is a D2
        /// breach, once per order and again only if the same order lies wider still.
        /// </summary>
        public void ProcessOrderChange(string orderId, double stopDistanceTicks)
        {
            if (string.IsNullOrEmpty(orderId) || !(stopDistanceTicks > 0)) return;
            lock (_sync)
            {
                int max = _profile.SlTicksMax;
                if (max <= 0 || stopDistanceTicks <= max) return;
                if (_stopCommitted.TryGetValue(orderId, out double done) && stopDistanceTicks <= done) return;
                _stopCommitted[orderId] = stopDistanceTicks;
                Commit(2, CommitClass.A, Excess(stopDistanceTicks, max), LastTime(),
                    string.Format(CultureInfo.InvariantCulture, "Stop {0:F0} ticks from entry, max {1}", stopDistanceTicks, max));
            }
        }

        /// <summary>
        /// One fill. An exit (exitKind other than None) adds tradePnl to the session P&amp;L; when
        /// it closes the whole book (safeToClearMonitorState) the book's totalExitPnl decides the
        /// trade: a win gives PSI back and ends the losing run, a loss extends it, is remembered for
        /// D1 and is judged for D4 by holdSeconds. An entry (or the new side of a reversal) is judged
        /// for D3 by the largest position on its side in snapshots (else fillQty). fillSign is the
        /// side the fill touches: the entry's side, or the side held before an exit. pnlPositive is
        /// the fill's own sign; the book is judged by totalExitPnl. Returns PSI.
        /// </summary>
        public double ProcessExecution(double tradePnl, double fillQty, DateTime fillTime, bool pnlPositive,
            double holdSeconds, IEnumerable<PositionSnapshot> snapshots, int fillSign, ExitKind exitKind,
            bool safeToClearMonitorState, double totalExitPnl)
        {
            lock (_sync)
            {
                Advance(fillTime);
                bool isExit = exitKind != ExitKind.None;
                if (isExit)
                {
                    if (!double.IsNaN(tradePnl)) _sessionNetPnl += tradePnl;
                    if (safeToClearMonitorState)
                        CloseTrade(totalExitPnl, holdSeconds, Math.Sign(fillSign), fillTime);
                }

                int entrySign = exitKind == ExitKind.Reversal ? -Math.Sign(fillSign) : isExit ? 0 : Math.Sign(fillSign);
                if (entrySign != 0)
                {
                    _lastEntrySign = entrySign;
                    if (!isExit && fillQty > 0)
                    {
                        _entrySizeSum += fillQty;
                        _entrySizeCount++;
                    }
                    JudgeSize(fillQty, snapshots, entrySign, fillTime);
                }

                // Partial and reconciled exits keep what is known about positions.
                if (isExit && safeToClearMonitorState) DropWatchesNotIn(snapshots);
                return _psi;
            }
        }

        /// <summary>
        /// A new trade (lifecycle) opened at fillTime: counted for D7 and judged against the
        /// session window (D6), the pause rule and the last losing trade (D1). Returns PSI.
        /// </summary>
        public double OnLifecycleAdd(DateTime fillTime)
        {
            lock (_sync)
            {
                Advance(fillTime);
                _sessionEntryCount++;

                if (_profile.SessionWindowEnabled)
                {
                    string outside = OutsideWindow(fillTime.TimeOfDay);
                    if (outside != null) Commit(6, CommitClass.A, 1.0, fillTime, outside);
                }

                // Trading on past the losses the trader set as the point to pause is chasing them, so
                // it is D1: the PSI alert calls every D6 breach outside the session window a daily loss.
                int pauseAfter = _profile.PauseAfterNLosses;
                if (pauseAfter > 0 && _consecutiveLosses >= pauseAfter)
                    Commit(1, CommitClass.A, 1.0, fillTime, string.Format(CultureInfo.InvariantCulture,
                        "A trade after {0} losses in a row, pause after {1}", _consecutiveLosses, pauseAfter));

                int maxTrades = _profile.TradesPerSessionMax;
                if (maxTrades > 0 && _sessionEntryCount > maxTrades)
                    Commit(7, CommitClass.A, Excess(_sessionEntryCount, maxTrades), fillTime, string.Format(CultureInfo.InvariantCulture,
                        "Trade {0} this session, max {1}", _sessionEntryCount, maxTrades));

                JudgeRevenge(fillTime);
                return _psi;
            }
        }

        /// <summary>
        /// The periodic look at the open positions at now. A position without a stop order is
        /// naked (hasNakedPosition) unless the trader is a NoStopLossTrader; naked for
        /// NoStopGraceSeconds it is a D2 breach, once until it gets a stop. A position held beyond
        /// MaxHoldMinutes, or still open outside the session window it was opened in, is a D5
        /// breach, once per position. Returns PSI.
        /// </summary>
        public double PollPositions(IEnumerable<PositionSnapshot> snapshots, DateTime now, out bool hasNakedPosition)
        {
            hasNakedPosition = false;
            lock (_sync)
            {
                Advance(now);
                if (snapshots != null)
                {
                    foreach (PositionSnapshot snap in snapshots)
                    {
                        if (snap == null || snap.Key == null) continue;
                        PositionWatch w = WatchFor(snap.Key, snap.EntryTime);

                        if (!snap.HasStopOrder && !_profile.NoStopLossTrader)
                        {
                            hasNakedPosition = true;
                            if (w.NakedSince == DateTime.MinValue) w.NakedSince = now;
                            double nakedSec = (now - w.NakedSince).TotalSeconds;
                            if (!w.NakedCommitted && nakedSec >= Math.Max(0, _profile.NoStopGraceSeconds))
                            {
                                w.NakedCommitted = true;
                                Commit(2, CommitClass.A, 1.0, now, string.Format(CultureInfo.InvariantCulture,
                                    "{0} without a stop for {1:F0} s", snap.Key, nakedSec));
                            }
                        }
                        else
                        {
                            w.NakedSince = DateTime.MinValue;
                            w.NakedCommitted = false;
                        }

                        if (w.OverstayCommitted) continue;
                        double holdMin = snap.HoldSeconds / 60.0;
                        int maxHold = _profile.MaxHoldMinutes;
                        if (maxHold > 0 && holdMin > maxHold)
                        {
                            w.OverstayCommitted = true;
                            Commit(5, CommitClass.A, Excess(holdMin, maxHold), now, string.Format(CultureInfo.InvariantCulture,
                                "{0} held {1:F0} min, max {2}", snap.Key, holdMin, maxHold));
                        }
                        else if (_profile.SessionWindowEnabled && snap.EntryTime != DateTime.MinValue
                                 && OutsideWindow(snap.EntryTime.TimeOfDay) == null && OutsideWindow(now.TimeOfDay) != null)
                        {
                            w.OverstayCommitted = true;
                            Commit(5, CommitClass.A, 1.0, now, snap.Key + " still open after the session window");
                        }
                    }
                }
                DropWatchesNotIn(snapshots);
                return _psi;
            }
        }

        /// <summary>
        /// The session's net loss reached MaxDailyLossUsd (the caller watches SessionNetPnl): a D6
        /// breach that brings PSI down to DailyLossBreachPsi at least.
        /// </summary>
        public void MarkMaxDailyLossBreach(DateTime at)
        {
            lock (_sync)
            {
                Advance(at);
                Commit(6, CommitClass.A, 1.0, at, string.Format(CultureInfo.InvariantCulture,
                    "Daily loss limit hit: net {0:F2}, limit {1:F2}", _sessionNetPnl, _profile.MaxDailyLossUsd),
                    1.0, _psi - Config.DailyLossBreachPsi);
            }
        }

        /// <summary>One log line on the session against the learned baseline.</summary>
        public string BuildSessionSummary()
        {
            lock (_sync)
            {
                var sb = new StringBuilder();
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "[PSI v2] Session summary: PSI {0:F1} → {1:F1} (low {2:F1}) | {3} trades opened, {4} closed ({5} won), net {6:F2} | {7} commits ({8} class A), peak pressure {9:F2}",
                    _sessionStartPsi, _psi, _sessionLowPsi, _sessionEntryCount, _sessionTrades, _sessionWins,
                    _sessionNetPnl, _commits.Count, _classACount, _peakPressure);
                for (int d = 1; d <= 7; d++)
                    if (_evidence[d] > 0)
                        sb.AppendFormat(CultureInfo.InvariantCulture, " | {0} E={1:F2} debt {2:F1}", DimLabels[d], _evidence[d], _debt[d]);
                if (_entrySizeCount > 0)
                    sb.AppendFormat(CultureInfo.InvariantCulture, " | entry size {0:F1} vs baseline {1}",
                        _entrySizeSum / _entrySizeCount, Usual(_baseline.MuSize, "F1"));
                if (_lossCount > 0)
                    sb.AppendFormat(CultureInfo.InvariantCulture, " | loss {0:F2} vs baseline {1}",
                        _lossSum / _lossCount, Usual(_baseline.MuLoss, "F2"));
                return sb.ToString();
            }
        }

        // ── Rules ────────────────────────────────────────────────────────

        private void CloseTrade(double bookPnl, double holdSeconds, int side, DateTime at)
        {
            _sessionTrades++;
            if (bookPnl > 0)
            {
                _sessionWins++;
                _consecutiveLosses = 0;
                _lastLossExit = DateTime.MinValue;
                Raise(Config.WinRecoveryPoints);
            }
            else if (bookPnl < 0)
            {
                _consecutiveLosses++;
                _lossSum += -bookPnl;
                _lossCount++;
                _lastLossExit = at;
                _lastLossSign = side;

                // D4: this loser was held longer than the trader's losers usually are.
                if (TryLimit(_baseline.MuHoldLossSec, out double limit) && holdSeconds > limit)
                    Commit(4, CommitClass.B, Excess(holdSeconds, limit), at, string.Format(CultureInfo.InvariantCulture,
                        "Loser held {0:F0} s, usually up to {1:F0} s", holdSeconds, limit));
            }
        }

        private void JudgeSize(double fillQty, IEnumerable<PositionSnapshot> snapshots, int side, DateTime at)
        {
            double size = 0;
            PositionSnapshot largest = null;
            if (snapshots != null)
                foreach (PositionSnapshot snap in snapshots)
                    if (snap != null && snap.Key != null && Math.Sign(snap.Quantity) == side && Math.Abs(snap.Quantity) > size)
                    {
                        size = Math.Abs(snap.Quantity);
                        largest = snap;
                    }
            if (largest == null) size = fillQty;
            if (!(size > 0)) return;

            PositionWatch w = largest != null ? WatchFor(largest.Key, largest.EntryTime) : null;
            if (w != null && size <= w.SizeCommitted) return;

            int max = _profile.SizeMax;
            if (max > 0 && size > max)
                Commit(3, CommitClass.A, Excess(size, max), at, string.Format(CultureInfo.InvariantCulture,
                    "Size {0:F0}, max {1}", size, max));
            else if (TryLimit(_baseline.MuSize, out double limit) && size > limit)
                Commit(3, CommitClass.B, Excess(size, limit), at, string.Format(CultureInfo.InvariantCulture,
                    "Size {0:F0}, usually up to {1:F1}", size, limit));
            else
                return;
            if (w != null) w.SizeCommitted = size;
        }

        private void JudgeRevenge(DateTime at)
        {
            if (_lastLossExit == DateTime.MinValue) return;
            double gap = Math.Max(0, (at - _lastLossExit).TotalSeconds);
            // Each loss is judged against the first trade after it only.
            _lastLossExit = DateTime.MinValue;
            WelfordStat learned = _baseline.InterTradeGapSec;
            double usual = learned != null && learned.HasEnoughData(Config.BaselineMinSamples) && learned.Mean > 0
                ? learned.Mean : Config.RevengeGapPriorSec;
            if (!(usual > 0) || gap >= usual) return;
            bool reversal = _lastEntrySign != 0 && _lastEntrySign == -_lastLossSign;
            Commit(1, CommitClass.B, 1.0 - gap / usual, at, string.Format(CultureInfo.InvariantCulture,
                "Trade {0:F0} s after a loss, usual gap {1:F0} s{2}", gap, usual, reversal ? ", other side" : ""),
                reversal ? Config.ReversalPenaltyFactor : 1.0);
        }

        /// <summary>"Session starts at hh:mm" / "Session ended at hh:mm" when the time lies outside the window, else null.</summary>
        private string OutsideWindow(TimeSpan timeOfDay)
        {
            TimeSpan start = _profile.SessionStart, end = _profile.SessionEnd;
            if (start == end) return null;
            bool inside = start < end
                ? timeOfDay >= start && timeOfDay <= end
                : timeOfDay >= start || timeOfDay <= end;     // a window across midnight
            if (inside) return null;
            return start < end && timeOfDay < start
                ? string.Format(CultureInfo.InvariantCulture, "Session starts at {0:hh\\:mm}", start)
                : string.Format(CultureInfo.InvariantCulture, "Session ended at {0:hh\\:mm}", end);
        }

        /// <summary>The learned mean + BaselineZ standard deviations, once the statistic has enough samples.</summary>
        private bool TryLimit(WelfordStat stat, out double limit)
        {
            limit = 0;
            if (stat == null || !stat.HasEnoughData(Config.BaselineMinSamples)) return false;
            limit = stat.Mean + Config.BaselineZ * stat.StdDev;
            return limit > 0;
        }

        /// <summary>Severity of value over limit: 0.25 just over it, 1 at twice the limit and beyond.</summary>
        internal static double Excess(double value, double limit)
        {
            return Math.Min(1.0, 0.25 + 0.75 * (value - limit) / limit);
        }

        // ── Bookkeeping ──────────────────────────────────────────────────

        private void Commit(int dim, CommitClass kind, double severity, DateTime at, string detail,
            double factor = 1.0, double minPoints = 0.0)
        {
            severity = Math.Max(0.0, Math.Min(1.0, severity));
            double weight = dim < Config.DimWeights.Length ? Config.DimWeights[dim] : 0.0;
            double points = Math.Max(severity * weight * Config.SensitivityFactor * factor, minPoints);
            double applied = Math.Max(0.0, Math.Min(points, _psi));
            _psi -= applied;
            _debt[dim] += applied;
            _score[dim] = Math.Max(_score[dim], severity);
            _evidence[dim] += severity;
            _peakSeverity[dim] = Math.Max(_peakSeverity[dim], severity * 100.0);
            _lastClass[dim] = kind;
            if (kind == CommitClass.A) _classACount++;
            if (dim == 6) _lastD6Detail = detail;
            double pressure = SumScores();
            _peakPressure = Math.Max(_peakPressure, pressure);
            _sessionLowPsi = Math.Min(_sessionLowPsi, _psi);
            _commits.Add(new CommitEvent
            {
                // Platform time is local; marking it so keeps ToLocalTime() from shifting it.
                Time = at.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(at, DateTimeKind.Local) : at,
                Dim = dim,
                Kind = kind,
                Amount = severity,
                Pressure = pressure
            });
            _log?.Invoke(string.Format(CultureInfo.InvariantCulture, "[PSI v2] {0} [{1}] severity {2:F2}, −{3:F1} → PSI {4:F1} · {5}",
                DimLabels[dim], kind, severity, applied, _psi, detail));
        }

        /// <summary>Moves the engine's time to now, recovering PSI and fading scores over the minutes since the last time seen.</summary>
        private void Advance(DateTime now)
        {
            if (now == DateTime.MinValue) return;
            if (_anchor == DateTime.MinValue || now <= _anchor)
            {
                // A first time, or one behind the last (out-of-order events): nothing to credit.
                if (_anchor == DateTime.MinValue) _anchor = now;
                return;
            }
            double minutes = (now - _anchor).TotalMinutes;
            _anchor = now;
            Raise(minutes * Config.RecoveryPerMinute);
            double keep = Config.ScoreHalfLifeMinutes > 0 ? Math.Pow(0.5, minutes / Config.ScoreHalfLifeMinutes) : 0.0;
            for (int d = 1; d <= 7; d++) _score[d] *= keep;
        }

        /// <summary>Raises PSI by up to gain points (never above 100) and pays the debts back by the same amount, each in proportion.</summary>
        private void Raise(double gain)
        {
            if (!(gain > 0)) return;
            gain = Math.Min(gain, 100.0 - _psi);
            if (gain <= 0) return;
            _psi += gain;
            double total = SumDebts();
            if (total <= 0) return;
            double keep = 1.0 - Math.Min(1.0, gain / total);
            for (int d = 1; d <= 7; d++) _debt[d] *= keep;
        }

        private void BeginSession(double seedPsi)
        {
            _psi = double.IsNaN(seedPsi) ? 100.0 : Math.Max(0.0, Math.Min(100.0, seedPsi));
            // The debts cannot exceed the deficit they explain.
            double total = SumDebts(), room = 100.0 - _psi;
            if (total > room)
                for (int d = 1; d <= 7; d++) _debt[d] *= room / total;
            Array.Clear(_score, 0, _score.Length);
            Array.Clear(_evidence, 0, _evidence.Length);
            Array.Clear(_peakSeverity, 0, _peakSeverity.Length);
            Array.Clear(_lastClass, 0, _lastClass.Length);
            _commits.Clear();
            _peakPressure = 0;
            _classACount = 0;
            _lastD6Detail = null;
            _sessionStartPsi = _sessionLowPsi = _psi;
            _sessionNetPnl = 0;
            _sessionEntryCount = 0;
            _sessionTrades = _sessionWins = 0;
            _consecutiveLosses = 0;
            _entrySizeSum = _lossSum = 0;
            _entrySizeCount = _lossCount = 0;
            _lastLossExit = DateTime.MinValue;
            _lastLossSign = 0;
        }

        private PositionWatch WatchFor(string key, DateTime entryTime)
        {
            // A different entry time on the same key is a new position.
            if (!_watch.TryGetValue(key, out PositionWatch w) || w.EntryTime != entryTime)
            {
                w = new PositionWatch { EntryTime = entryTime };
                _watch[key] = w;
            }
            return w;
        }

        private void DropWatchesNotIn(IEnumerable<PositionSnapshot> snapshots)
        {
            var open = new HashSet<string>();
            if (snapshots != null)
                foreach (PositionSnapshot snap in snapshots)
                    if (snap != null && snap.Key != null) open.Add(snap.Key);
            var gone = new List<string>();
            foreach (string key in _watch.Keys)
                if (!open.Contains(key)) gone.Add(key);
            foreach (string key in gone) _watch.Remove(key);
        }

        private DateTime LastTime()
        {
            return _anchor != DateTime.MinValue ? _anchor : DateTime.Now;
        }

        private double Read(double[] values, int dim)
        {
            lock (_sync) return values[dim];
        }

        private double SumScores()
        {
            double sum = 0;
            for (int d = 1; d <= 7; d++) sum += _score[d];
            return sum;
        }

        private double SumDebts()
        {
            double sum = 0;
            for (int d = 1; d <= 7; d++) sum += _debt[d];
            return sum;
        }

        private static string Usual(WelfordStat stat, string format)
        {
            return stat != null && stat.N > 0 ? stat.Mean.ToString(format, CultureInfo.InvariantCulture) : "not learned yet";
        }
    }
}
