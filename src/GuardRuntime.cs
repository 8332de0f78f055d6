/*
 * Feeds broker fills, entry orders, ticks, price updates, acknowledgements and broker-flat reports
 * into a GuardEngine and a PersonBook, and publishes each resulting GuardStep through the Step
 * event. All book and engine work happens under one lock, and journal writes, state saves and Step
 * handlers run after it is released. Live fills are ingested, journaled and judged at once.
 * Replayed or start-of-day fills are only recorded and marked pending, and SettleLocked later
 * judges them together, triggered by a live fill, an entry order, a broker-flat report, leaving
 * replay mode, or a tick or price update at least ReplaySettleSeconds after the last one. Restore
 * reloads the state file and day journal from the data directory, and later writes go through temp
 * files under a separate I/O lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns
{
    public sealed class GuardRuntime
    {
        private readonly GuardEngine _engine;
        private readonly PersonBook _book;
        private readonly IGuardClock _clock;
        private readonly string _dataDir;
        private readonly Action<string> _log;
        private bool _replay;
        /// <summary>
        /// Last serialized engine state written to disk; an identical snapshot is skipped unless
        /// the save is forced.
        /// </summary>
        private string _lastStateWritten;
        /// <summary>
        /// Quiet period, in wall-clock seconds since the last journal fill, before a tick or price
        /// update may settle a pending replay.
        /// </summary>
        public const double ReplaySettleSeconds = 1.0;
        /// <summary>
        /// True from the first journal fill until SettleLocked runs; while set, OnTick and OnPrices
        /// skip their own level reassessment.
        /// </summary>
        private bool _replayPending;
        private DateTime _replayLastWall;
        /// <summary>
        /// Latest fill time among the pending journal fills; SettleLocked dates its reassessment
        /// with it and then resets it to default.
        /// </summary>
        private DateTime _replayLatestAt;
        public const string StateFileName = "guard_state.json";
        public const string JournalFileName = "guard_day.jsonl";
        /// <summary>
        /// Set by EntryLocked when it cancels an order for direction; OnEntryOrder takes it inside
        /// the lock and raises it after release.
        /// </summary>
        private GuardTriggerRecord _pendingDirTelemetry;
        /// <summary>
        /// Optional price board; when it is null, LevelsLocked passes no price snapshot.
        /// </summary>
        private GuardPriceBoard _prices;
        /// <summary>
        /// Compared with the lock part from SerializeState so that a change in it bypasses the
        /// one-second write throttle.
        /// </summary>
        private string _lastLockPartWritten;          // last strict-half body written

        /// <summary>
        /// Wraps a lone telemetry record in a step whose holds do not change: HoldsBefore gets
        /// Clone() results and HoldsAfter gets the engine's own hold objects.
        /// </summary>
        private GuardStep TelemetryStep(GuardTriggerRecord t)
        {
            var s = new GuardStep();
            List<GuardHold> now = _engine.HoldsAt(_clock.UtcNow);
            s.HoldsBefore.AddRange(System.Linq.Enumerable.Select(now, h => h.Clone()));
            s.HoldsAfter.AddRange(now);
            s.Telemetry.Add(t);
            return s;
        }

        /// <summary>
        /// Runs after the book has ingested a live fill. It measures how far the fill pushed the
        /// position onto the root's forbidden side, trims that overshoot against the order's
        /// remaining direction budget, and writes the result into r. It returns a DirectionLock
        /// telemetry record, or null when nothing applies.
        /// </summary>
        private GuardTriggerRecord DirectionAfterFillLocked(FillFact f, IngestResult r, DateTime at)
        {
            // A fill without a root falls back to InstrumentRoot.Of on the contract.
            string root = string.IsNullOrEmpty(f.Root) ? InstrumentRoot.Of(f.Contract) : f.Root;
            _engine.NoteRoot(root);
            int forbidden = _engine.ForbiddenSideAt(root, at);
            int side = Math.Sign(f.Side);
            // Returns null when the root has no direction lock (0) or when the fill traded on the
            // allowed side.
            if (forbidden == 0 || side != forbidden) return null;
            // Quantity is rounded to whole contracts, so a fractional Qty of 2.6 counts as 3.
            int qty = (int)Math.Round(Math.Abs(f.Qty));
            int pre = _book.SignedNetOf(f.Account, f.Contract);
            int post = pre - side * qty;
            // This runs after the book has ingested the fill, so pre is the net with this fill and
            // post backs it out; overshoot is only the exposure this fill added on the forbidden
            // side. Example: forbidden=+1, side=+1, qty=3, pre=2 gives post=-1 and overshoot 2-0=2,
            // because one of the three contracts only closed a short.
            int overshoot = Math.Max(0, forbidden * pre) - Math.Max(0, forbidden * post);
            if (overshoot <= 0) return null;
            // A leg already sealed by the gate-miss check gets no direction trim.
            if (r.SealLeg) return null;                 // banned already.
            DirOrder d = null;
            // d is found only for order ids that EntryLocked has recorded since the last day roll,
            // because RollLocked clears _dirOrders.
            bool known = !string.IsNullOrEmpty(f.OrderId) && _dirOrders.TryGetValue(f.OrderId, out d);
            // Copies of an open decision, and copies allowed through their parent, never count
            // against the direction budget.
            if (known && d.Exempt) return null;
            int remaining = 0;
            if (known)
            {
                // The budget is computed once, on the order's first overshooting fill, from the
                // side, quantity and net it had at entry, and is then drawn down across later
                // partial fills.
                if (!d.Remaining.HasValue) d.Remaining = GuardOrderPolicy.DirectionBudget(d.Side, d.Qty, d.Net, forbidden);
                remaining = d.Remaining.Value;
            }
            // Unknown orders keep remaining at 0, so they trim nothing and are reported as
            // unclear. Example: overshoot 2 with remaining 1 gives trim 1, DirectionUnclear true
            // and outcome "closed".
            int trim = Math.Min(overshoot, remaining);
            bool byCopier = false;
            // For a copy-linked fill, the trim stands only if the parent order is on record and is
            // either not banned or already had quantity closed; otherwise it is zeroed.
            if (trim > 0 && CopyLink.TryParse(f.OrderName, out string parentIdOfLink))
            {
                bool parentOnRecord = _dirOrders.TryGetValue(parentIdOfLink, out DirOrder parentOrder);
                bool parentBanned = _verdicts.TryGetValue(parentIdOfLink, out EntryVerdict pv) && pv.Cancel;
                if (parentOnRecord && (!parentBanned || parentOrder.Closed > 0)) byCopier = true;
                else trim = 0;  // unjudged → no trim (uncancellable exit)
            }
            if (known)
            {
                // Budget and closed count are updated only for orders on record, so repeated fills
                // share one budget.
                d.Remaining = remaining - trim;
                d.Closed += trim;
            }
            r.DirectionTrimQty = trim;
            r.DirectionUnclear = overshoot > trim;
            r.DirectionTrimByCopier = byCopier;
            if (trim <= 0 && !r.DirectionUnclear) return null;
            // Threshold carries the trimmed quantity; the outcome is "closed" if anything was
            // trimmed and "unclear" if not.
            return new GuardTriggerRecord
            {
                RuleId = "", RuleType = "DirectionLock", Action = "HardLimit",
                Threshold = trim, Outcome = trim > 0 ? "closed" : "unclear"
            };
        }

        /// <summary>
        /// Guards the engine, the book, the order dictionaries and the replay fields. _io
        /// serializes file writes, and WriteJournal's rewrite path takes _sync inside _io, so file
        /// writing is always called after _sync has been released.
        /// </summary>
        private readonly object _sync = new object();
        private readonly object _io = new object();

        /// <summary>
        /// Verdict per order id, so a repeated entry call for the same order gets the first answer.
        /// Copy orders look up their parent's verdict here. RollLocked does not clear it, unlike
        /// _dirOrders.
        /// </summary>
        private readonly Dictionary<string, EntryVerdict> _verdicts = new Dictionary<string, EntryVerdict>(StringComparer.Ordinal);

        /// <summary>
        /// Direction data captured on an order's first verdict; cleared on each day roll.
        /// </summary>
        private readonly Dictionary<string, DirOrder> _dirOrders = new Dictionary<string, DirOrder>(StringComparer.Ordinal);

        /// <summary>
        /// Side is the sign of the order side, Qty its rounded size, Net the position reported at
        /// entry, and Closed the quantity trimmed so far. Remaining stays null until the first
        /// overshooting fill.
        /// </summary>
        private sealed class DirOrder
        {
            public int Side, Qty, Net, Closed;
            public bool Exempt;
            public int? Remaining;
        }
        /// <summary>
        /// PSI used by LevelsLocked until the first tick supplies one.
        /// </summary>
        private double _lastPsi = 100;
        /// <summary>
        /// Time since the last successful state write; used to throttle saves to about one per
        /// second.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _sinceStateWrite = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Wires the engine to this runtime's clock, its state changes to the throttled save, and
        /// its telemetry to Step. A null clock falls back to SystemGuardClock.Instance, and a null
        /// or empty dataDir turns off all file persistence through PathOf.
        /// </summary>
        public GuardRuntime(GuardEngine engine, PersonBook book, IGuardClock clock, string dataDir, Action<string> log)
        {
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _book = book ?? throw new ArgumentNullException(nameof(book));
            _clock = clock ?? SystemGuardClock.Instance;
            _dataDir = dataDir;
            _log = log;
            _engine.UseClock(_clock);
            _engine.StateChanged = SaveStateIfChanged;
            _engine.TelemetryOut = t => Raise(TelemetryStep(t));
        }

        /// <summary>
        /// Raised outside _sync; an exception from a handler is logged and swallowed.
        /// </summary>
        public event Action<GuardStep> Step;

        internal GuardEngine Engine => _engine;                       // test access
        internal object SyncRootForTests => _sync;                // the runtime's own lock
        internal PersonBook Book => _book;                        // read-only use (query seam)

        public IngestResult OnFill(FillFact f)
        {
            // A null fill is reported as a duplicate, so callers treat it as a no-op.
            if (f == null) return new IngestResult { Duplicate = true };
            IngestResult r;
            GuardStep step = null;
            List<string> journalLines;
            bool rolled = false;
            lock (_sync)
            {
                // `BrokerTimeUtc` parsed; `f.At` (arrival) is the default wall-clock fallback.
                bool fromJournal = f.Replayed || f.IsSod;
                // Journal fills are dated by broker time when it was parsed; live fills and
                // unparsed journal fills keep their arrival time.
                DateTime fillAt = (fromJournal && f.BrokerTimeUtc != default) ? f.BrokerTimeUtc : f.At;
                if (fillAt == default) fillAt = _clock.UtcNow;     // unparsed time → arrival
                f.At = fillAt;

                // Rolls with the later of fill time and wall clock, so an old replayed fill cannot
                // date the roll check in the past.
                step = RollLocked(MaxNow(fillAt), ref rolled);

                // A live fill first settles any pending replay, so its own judgement sees the
                // replayed decisions already assessed.
                if (!fromJournal && _replayPending) step = Chain(step, SettleLocked());
                // A journal fill that arrives with no replay pending starts a new batch, and
                // everything already in the book is marked judged first.
                if (fromJournal && !_replayPending) _book.MarkAllJudged();

                // Hold state the engine is enforcing BEFORE this fill.
                List<GuardHold> holdsNow = _engine.HoldsAt(fillAt);
                // Holds are sampled before Ingest, so the judgement uses the holds in force when
                // the fill arrived and not any this fill triggers.
                bool lockActive = holdsNow.Any(h => h.Scope == HoldScope.AllEntries);
                bool newDecisionHoldActive = holdsNow.Any(h => h.Scope == HoldScope.NewDecisionsOnly);

                r = _book.Ingest(f);
                journalLines = _book.DrainJournal();
                // Duplicates are still drained from the journal but skip judgement.
                if (!r.Duplicate) step = JudgeFillLocked(f, r, fillAt, fromJournal, lockActive, newDecisionHoldActive, step);
            }
            // Journal, state and Step work run after the lock is released; rolled makes the
            // journal a full rewrite.
            WriteJournal(journalLines, rolled);
            SaveStateIfChanged();
            Raise(step);
            return r;
        }

        /// <summary>
        /// Corrected fills only reassess levels. Journal fills are recorded for a later settle.
        /// Live fills go through the gate-miss ban, the direction trim, then decision close,
        /// decision open and level reassessment in that order.
        /// </summary>
        private GuardStep JudgeFillLocked(FillFact f, IngestResult r, DateTime fillAt, bool fromJournal, bool lockActive, bool newDecisionHoldActive, GuardStep step)
        {
            if (r.Corrected)
                return Chain(step, _engine.OnLevels(LevelsLocked(MaxNow(fillAt)), MaxNow(fillAt)));
            if (fromJournal)
            {
                // Market truth about the past — never revokes or caps anything; reconciles.
                r.SealLeg = false;                        // never revoke a past-tense order.
                // Marks the replay pending and records when and up to what time it ran, for
                // OnTick, OnPrices and SettleLocked.
                _replayPending = true;
                _replayLastWall = _clock.UtcNow;
                if (fillAt > _replayLatestAt) _replayLatestAt = fillAt;
                return step;                           // no LegOpened hold check, no reassessment.
            }

            // Gate-miss detector: a fresh decision that reaches fill despite an entry hold
            // was missed by the gate — ban it retroactively so the hold never waives it.
            if (r.LegOpened)
            {
                // When this fill opened a fresh decision, od stays null and ban is true. When it
                // added to an existing decision, ban holds only if the guard had already sealed
                // that decision.
                Decision od = r.DecisionOpened == null ? _book.OpenDecisionOf(f.Account, f.Contract) : null;
                bool ban = od == null || od.SealedByGuard;
                // An all-entries lock seals any new leg, while a new-decisions-only hold seals
                // only fresh or already sealed decisions.
                if (lockActive || (newDecisionHoldActive && ban)) r.SealLeg = true;
            }

            // The ban is also recorded on the decision just opened, so its later legs are treated
            // as sealed.
            if (r.SealLeg && r.DecisionOpened != null)
                r.DecisionOpened.SealedByGuard = true;          // post-ban child

            // Runs after sealing because DirectionAfterFillLocked returns null for sealed legs.
            GuardTriggerRecord dirT = DirectionAfterFillLocked(f, r, fillAt);
            if (dirT != null)
            {
                var ds = new GuardStep();
                List<GuardHold> holds = _engine.HoldsAt(fillAt);
                ds.HoldsBefore.AddRange(System.Linq.Enumerable.Select(holds, h => h.Clone()));
                ds.HoldsAfter.AddRange(holds);
                ds.Telemetry.Add(dirT);
                step = Chain(step, ds);
            }

            try
            {
                // OnDecisionClosed already receives levels, so the trailing OnLevels is skipped
                // once a close has been assessed.
                bool closeAssessed = false;
                if (r.DecisionClosed != null)
                {
                    Decision dc = r.DecisionClosed;
                    // The close is dated by the decision's own close time when known, otherwise by
                    // the fill time.
                    DateTime closeAt = DecisionOutcome.ClosedAt(dc) ?? fillAt;
                    step = Chain(step, _engine.OnDecisionClosed(
                        dc, DecisionOutcome.Pnl(dc), DecisionOutcome.PnlKnown(dc), LevelsLocked(closeAt), closeAt));
                    closeAssessed = true;
                }
                if (r.DecisionOpened != null)
                    step = Chain(step, _engine.OnDecisionOpened(r.DecisionOpened, _book.DecisionsToday, fillAt));
                if (!closeAssessed) step = Chain(step, _engine.OnLevels(LevelsLocked(fillAt), fillAt));
            }
            finally
            {
                // Never leak the overlay onto a proactive reassessment's own clock.
                _engine.ReplayWallNowUtc = null;
            }
            return step;
        }

        /// <summary>
        /// A null intent is allowed. A pending replay is settled before the verdict so it sees
        /// judged history. The settle step and direction telemetry are raised in finally, after the
        /// lock is released, even if EntryLocked throws.
        /// </summary>
        public EntryVerdict OnEntryOrder(EntryIntent i)
        {
            if (i == null) return EntryVerdict.Allow.Clone();
            GuardStep settle = null;
            GuardTriggerRecord dirTel = null;
            try
            {
                lock (_sync)
                {
                    if (_replayPending) settle = SettleLocked();
                    EntryVerdict v = EntryLocked(i);
                    dirTel = _pendingDirTelemetry; _pendingDirTelemetry = null;
                    return v;
                }
            }
            finally
            {
                if (settle != null) { SaveStateIfChanged(); Raise(settle); }
                if (dirTel != null) Raise(TelemetryStep(dirTel));
            }
        }
        /// <summary>
        /// Returns the cached verdict for a known order id. Otherwise it observes and classifies
        /// the order, asks the engine, lifts some direction cancels, and records the verdict and
        /// direction data under the order id.
        /// </summary>
        private EntryVerdict EntryLocked(EntryIntent i)
        {
            // Orders without an id are never cached and are re-checked on every call.
            if (!string.IsNullOrEmpty(i.OrderId) && _verdicts.TryGetValue(i.OrderId, out EntryVerdict prior))
                return prior.Clone();
            DateTime at = i.At == default ? _clock.UtcNow : i.At;
            _book.ObserveOrder(i.Account, i.OrderId, i.OrderName, i.Contract, i.Side, at);
            EntryClass cls = _book.Classify(i);
            EntryVerdict v = _engine.CheckEntry(i, cls, _book.DecisionsToday, at) ?? EntryVerdict.Allow.Clone();
            bool copyAllow = false;
            // A direction cancel is lifted for a copy whose parent was allowed, or for an order
            // GuardOrderPolicy does not count as a new entry given the current signed net.
            if (v.Cancel && v.Reason == "direction")
            {
                if (CopyLink.TryParse(i.OrderName, out string parentIdLink) && _verdicts.TryGetValue(parentIdLink, out EntryVerdict pvLink) && !pvLink.Cancel)
                {
                    v = EntryVerdict.Allow.Clone(); copyAllow = true;
                }
                else if (!GuardOrderPolicy.IsNewEntryOrder(System.Math.Sign(i.Side), i.IsBracketLeg, _book.SignedNetOf(i.Account, i.Contract)))
                {
                    v = EntryVerdict.Allow.Clone();
                }
            }
            // The root falls back to the contract name when the intent carries none.
            _engine.NoteRoot(string.IsNullOrEmpty(i.Root) ? i.Contract : i.Root);
            if (v.Cancel) _book.MarkOrderBlocked(i.OrderId);            // a banned order is dead everywhere
            else if (cls == EntryClass.NewDecision) _book.MarkAllowedEntry(i.OrderId, cls, at);
            if (!string.IsNullOrEmpty(i.OrderId))
            {
                _verdicts[i.OrderId] = v.Clone();
                // Direction data is recorded only once per order id. Exempt marks allowed copies
                // of an open decision or copies allowed through their parent.
                if (!_dirOrders.ContainsKey(i.OrderId))     
                    _dirOrders[i.OrderId] = new DirOrder
                    {
                        Side = Math.Sign(i.Side), Qty = (int)Math.Round(Math.Abs(i.Qty)),
                        Net = i.NetPosition,
                        Exempt = !v.Cancel && (cls == EntryClass.CopyOfOpenDecision || copyAllow)
                    };
            }
            // Stashed rather than raised because the lock is held here; OnEntryOrder raises it
            // after release.
            if (v.Cancel && v.Reason == "direction")
                _pendingDirTelemetry = new GuardTriggerRecord { RuleId = "", RuleType = "DirectionLock", Action = "HardLimit", Threshold = 0, Outcome = "cancelled" };
            // Each return is a Clone() of the verdict rather than the instance stored in
            // _verdicts.
            return v.Clone();
        }

        public void OnOrderObserved(string account, string orderId, string name, string contract, int side)
        {
            lock (_sync) { _book.ObserveOrder(account, orderId, name, contract, side, _clock.UtcNow); }
        }

        /// <summary>
        /// Rolls the day, settles a quiet replay, stores PSI, marks open legs, then reassesses
        /// levels unless a replay is still pending.
        /// </summary>
        public void OnTick(double psi, IEnumerable<LegMark> marks)
        {
            GuardStep step;
            bool rolled = false;
            lock (_sync)
            {
                DateTime now = _clock.UtcNow;
                step = RollLocked(now, ref rolled);
                // Waits for a quiet second so a burst of replayed fills is judged once. Example:
                // last journal fill at wall 10:00:00.7, a tick at 10:00:01.5 is 0.8 s later and
                // does not settle, while one at 10:00:01.8 is 1.1 s later and does.
                if (_replayPending && (now - _replayLastWall).TotalSeconds >= ReplaySettleSeconds) step = Chain(step, SettleLocked());

                _lastPsi = psi;
                if (marks != null)
                    foreach (LegMark m in marks) _book.Mark(m.Account, m.Contract, m.UnrealizedPnl, now);
                if (!_replayPending) step = Chain(step, _engine.OnLevels(LevelsLocked(now), now));
            }
            // A roll is followed by a full journal rewrite with no new lines.
            if (rolled) WriteJournal(null, true);
            SaveStateIfChanged();
            Raise(step);
        }

        /// <summary>
        /// The board may be replaced or set to null at any time; LevelsLocked snapshots whatever is
        /// current.
        /// </summary>
        public void UsePrices(GuardPriceBoard board) { lock (_sync) { _prices = board; } }

        /// <summary>
        /// Same roll, settle and reassess sequence as OnTick, without updating PSI or leg marks.
        /// </summary>
        public void OnPrices()
        {
            GuardStep step;
            bool rolled = false;
            lock (_sync)
            {
                DateTime now = _clock.UtcNow;
                step = RollLocked(now, ref rolled);
                if (_replayPending && (now - _replayLastWall).TotalSeconds >= ReplaySettleSeconds) step = Chain(step, SettleLocked());
                if (!_replayPending) step = Chain(step, _engine.OnLevels(LevelsLocked(now), now));
            }
            if (rolled) WriteJournal(null, true);
            SaveStateIfChanged();
            Raise(step);
        }

        public void OnAcknowledged(IEnumerable<string> ruleIds)
        {
            GuardStep step;
            // A null rule list is treated as empty.
            lock (_sync) { step = _engine.OnAcknowledged(ruleIds ?? Enumerable.Empty<string>(), _clock.UtcNow); }
            SaveStateIfChanged();
            Raise(step);
        }

        /// <summary>
        /// Closes the leg from the broker's flat report, settling any pending replay first. If a
        /// decision closed, the engine assesses it dated at its own close time.
        /// </summary>
        public void OnBrokerFlat(string account, string contract, double? brokerRealizedToday)
        {
            GuardStep step = null;
            List<string> lines;
            lock (_sync)
            {
                DateTime now = _clock.UtcNow;
                if (_replayPending) step = SettleLocked();
                Decision closed = _book.CloseLegByBrokerTruth(account, contract, brokerRealizedToday, now);
                lines = _book.DrainJournal();
                if (closed != null)
                {
                    DateTime closeAt = DecisionOutcome.ClosedAt(closed) ?? now;
                    step = Chain(step, _engine.OnDecisionClosed(closed, DecisionOutcome.Pnl(closed), DecisionOutcome.PnlKnown(closed), LevelsLocked(closeAt), closeAt));
                }
            }
            WriteJournal(lines, false);
            SaveStateIfChanged();
            Raise(step);
        }

        public void OnMonitoredAccountsChanged(IEnumerable<(string account, bool practice)> accounts)
        {
            lock (_sync) { _book.SetMonitoredAccounts(accounts); }
        }

        /// <summary>
        /// Loads the state file, migrates the legacy pause, restores the strict lock and reloads
        /// the day journal, each step guarded so one failure does not stop the rest. Active holds
        /// are then reported as a step with the disconnect flag and the rules awaiting
        /// acknowledgement.
        /// </summary>
        public void Restore()
        {
            GuardStep step = null;
            bool rewrite = false;
            lock (_sync)
            {
                DateTime now = _clock.UtcNow;
                string p = PathOf(StateFileName);
                try
                {
                    if (p != null && File.Exists(p)) _engine.RestoreState(File.ReadAllText(p), now);
                }
                catch (Exception ex)
                {
                    _log?.Invoke("[Guard] guard_state.json unreadable, starting without it: " + ex.Message);
                    // An unreadable state file is renamed with a .bad- timestamp suffix so the
                    // next save does not overwrite it.
                    try { File.Move(p, p + ".bad-" + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)); }
                    catch { /* ignore */ }
                }
                try { _engine.MigrateLegacyPauseFile(now); } catch (Exception ex) { _log?.Invoke("[Guard] restore pause: " + ex.Message); }
                try { _engine.TryRestoreStrictLock(); } catch (Exception ex) { _log?.Invoke("[Guard] restore strict: " + ex.Message); }
                try
                {
                    string jp = PathOf(JournalFileName);
                    if (jp != null)
                    {
                        _book.LoadJournal(jp);
                        // Lines produced by loading are drained so a later append does not write
                        // them back onto the file they came from.
                        _book.DrainJournal();
                        _book.RollIfNewDay(now);
                        // A compaction that changed the store triggers a full journal rewrite
                        // after the lock is released.
                        rewrite = _book.CompactToToday();
                    }
                }
                catch (Exception ex) { _log?.Invoke("[Guard] journal: " + ex.Message); }

                List<GuardHold> holds = _engine.HoldsAt(now);
                if (holds.Count > 0)
                {
                    step = new GuardStep();
                    step.HoldsAfter.AddRange(holds);
                    step.DisconnectNow = holds.Any(h => h.Mode == PauseModeType.Disconnect);
                    // Only rules named by acknowledgement-block holds are queued for
                    // acknowledgement.
                    List<string> blocked = holds.Where(h => h.Source == HoldSource.AckBlock)
                                                .SelectMany(h => h.RuleIds).ToList();
                    foreach (GuardRule r in _engine.Rules)
                        if (r != null && blocked.Contains(r.Id)) step.Acknowledge.Add(r);
                }
            }
            if (rewrite) WriteJournal(null, true);
            // Forced so a state file is written at startup even if the snapshot matches nothing
            // remembered.
            SaveStateIfChanged(force: true);
            Raise(step);
        }

        /// <summary>
        /// Turning replay mode off settles any pending replay at once.
        /// </summary>
        public void SetReplayMode(bool on)
        {
            GuardStep settle = null;
            lock (_sync)
            {
                _replay = on;
                if (!on && _replayPending) settle = SettleLocked();
            }
            if (settle != null) { SaveStateIfChanged(); Raise(settle); }
        }

        /// <summary>
        /// Judges everything recorded from journal fills in one pass: each unjudged closed
        /// decision, then the latest of today's newly opened decisions, then levels at the latest
        /// replayed fill time.
        /// </summary>
        private GuardStep SettleLocked()
        {
            _replayPending = false;
            DateTime now = _clock.UtcNow;
            // With no replayed fill time recorded, the settle is dated now.
            DateTime settleAt = _replayLatestAt == default ? now : _replayLatestAt;
            _replayLatestAt = default;
            GuardStep step = null;
            // One number dates DAILY LIMIT and Σ|PSI| for the whole replay, so HoldsUntil survives.
            _engine.ReplayWallNowUtc = now;
            try
            {
                foreach (Decision d in _book.TakeUnjudgedClosed())
                {
                    DateTime at = DecisionOutcome.ClosedAt(d) ?? settleAt;
                    step = Chain(step, _engine.OnDecisionClosed(d, DecisionOutcome.Pnl(d), DecisionOutcome.PnlKnown(d), LevelsLocked(at), at));
                }
                // Only today's opens count toward the daily limit — the limit is the daily budget.
                DateTime today = TradingDay.Of(now);
                var fresh = _book.TakeUnseenOpened()
                                 .Where(d => d.TradingDay == today)
                                 .ToList();
                if (fresh.Count > 0)
                {
                    // Only the last of today's fresh opens goes to OnDecisionOpened;
                    // DecisionsToday carries the full count.
                    Decision latest = fresh[fresh.Count - 1];
                    step = Chain(step, _engine.OnDecisionOpened(latest, _book.DecisionsToday, latest.OpenedAt));
                }
                step = Chain(step, _engine.OnLevels(LevelsLocked(settleAt), settleAt));
            }
            finally { _engine.ReplayWallNowUtc = null; }
            return step;
        }

        public GuardReadout Readout
        {
            get
            {
                lock (_sync)
                {
                    DateTime now = _clock.UtcNow;
                    List<GuardHold> active = _engine.HoldsAt(now);
                    // The wait-until time comes from the first WaitAfterTrade hold, or is null
                    // when there is none.
                    GuardHold wait = active.FirstOrDefault(h => h.Source == HoldSource.WaitAfterTrade);
                    return new GuardReadout
                    {
                        DecisionsToday = _book.DecisionsToday,
                        DailyTradeLimit = _engine.DailyTradeLimit,
                        WaitUntilUtc = wait?.UntilUtc,
                        Holds = active.AsReadOnly(),
                        RealizedToday = _book.RealizedToday,
                        UnrealizedNow = _book.UnrealizedNow,
                        Streak = _book.StreakAbove(0),
                        TradingDayEndUtc = TradingDay.EndUtc(now),
                        QueuedAcknowledgeRuleIds = _engine.QueuedAckRuleIds(now).AsReadOnly()
                    };
                }
            }
        }

        /// <summary>
        /// Null when no data directory is set, and every caller then skips its file work.
        /// </summary>
        private string PathOf(string name) => string.IsNullOrEmpty(_dataDir) ? null : Path.Combine(_dataDir, name);

        /// <summary>
        /// Later of the given time and wall clock. Example: a fill at 10:05 with the clock at 10:03
        /// gives 10:05, and a fill at 09:50 gives 10:03.
        /// </summary>
        private DateTime MaxNow(DateTime at)
        {
            DateTime wall = _clock.UtcNow;
            return at > wall ? at : wall;
        }

        /// <summary>
        /// Returns null on the same trading day. On a new day it clears direction orders, compacts
        /// the store and returns the engine's roll step. The ref flag lets callers rewrite the
        /// journal after releasing the lock.
        /// </summary>
        private GuardStep RollLocked(DateTime nowUtc, ref bool rewriteJournal)
        {
            if (!_book.RollIfNewDay(nowUtc)) return null;
            _dirOrders.Clear();
            if (_book.CompactToToday()) rewriteJournal = true;       // the store starts the day empty
            return _engine.OnDayRolled(nowUtc);
        }

        /// <summary>
        /// Builds the engine's context. Streaks are computed once per distinct absolute minimum
        /// loss among enabled rules, and 0 is always present. Example: rules with -50, 50 and 100
        /// give keys 50, 100 and 0.
        /// </summary>
        private GuardContext LevelsLocked(DateTime nowUtc)
        {
            var streaks = new Dictionary<double, int>();
            foreach (GuardRule r in _engine.Rules)
            {
                if (r == null || !r.Enabled) continue;
                double minLoss = Math.Abs(r.MinLossUsdForStreak);
                if (!streaks.ContainsKey(minLoss)) streaks[minLoss] = _book.StreakAbove(minLoss);
            }
            if (!streaks.ContainsKey(0)) streaks[0] = _book.StreakAbove(0);
            DateTime? first = _book.FirstOpenedToday;
            return new GuardContext
            {
                Psi = _lastPsi,
                SessionPnl = _book.RealizedToday,
                SessionMinutes = first.HasValue ? Math.Max(0, (nowUtc - first.Value).TotalMinutes) : 0,
                UnrealizedPnl = _book.UnrealizedNow,
                StreakByMinLoss = streaks,
                Prices = _prices != null ? _prices.Snapshot(nowUtc) : null
            };
        }

        /// <summary>
        /// A null first step yields the second as is; otherwise the steps are joined with Then.
        /// </summary>
        private static GuardStep Chain(GuardStep a, GuardStep b) => a == null ? b : a.Then(b);

        /// <summary>
        /// Null or empty steps are dropped. The handler is copied to a local before the null check
        /// and the call.
        /// </summary>
        private void Raise(GuardStep step)
        {
            if (step == null || step.IsEmpty) return;
            var h = Step;
            if (h == null) return;
            try { h(step); }
            catch (Exception ex) { _log?.Invoke("[Guard] Step handler threw: " + ex.Message); }
        }

        private void WriteJournal(List<string> lines, bool rewrite)
        {
            string p = PathOf(JournalFileName);
            if (p == null) return;
            lock (_io)
            {
                try
                {
                    if (rewrite)
                    {
                        Directory.CreateDirectory(_dataDir);
                        List<string> snapshot;
                        // Snapshot and drain happen together under _sync, so lines already in the
                        // snapshot are not appended again later.
                        lock (_sync)
                        {
                            snapshot = _book.JournalSnapshot();
                            _book.DrainJournal();          // fold what's just been written in
                        }
                        string tmp = p + ".tmp";
                        File.WriteAllLines(tmp, snapshot, new UTF8Encoding(false));
                        // Keep yesterday before today's file replaces the name — writing around it
                        // discards the one record a midnight reset needs, its last open.
                        string prev = Path.Combine(_dataDir, "guard_day.prev.jsonl");
                        if (File.Exists(p))
                        {
                            try { if (File.Exists(prev)) File.Delete(prev); File.Move(p, prev); }
                            catch { /* the old day was about to be deleted either way */ }
                        }
                        // If moving the old file to the previous-day name failed, it is deleted
                        // here so the new file can take its name.
                        if (File.Exists(p)) File.Delete(p);
                        File.Move(tmp, p);
                    }
                    else
                    {
                        // Append path: nothing is written when there are no new lines.
                        if (lines == null || lines.Count == 0) return;
                        Directory.CreateDirectory(_dataDir);
                        var sb = new StringBuilder();
                        foreach (string l in lines) sb.Append(l).Append('\n');
                        byte[] bytes = new UTF8Encoding(false).GetBytes(sb.ToString());
                        // Lines are appended with LF endings, and the sharing flags leave the file
                        // open to other readers and deleters.
                        using (var fs = new FileStream(p, FileMode.Append, FileAccess.Write,
                                                       FileShare.ReadWrite | FileShare.Delete))
                            fs.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception ex) { _log?.Invoke("[Guard] journal write failed: " + ex.Message); }
            }
        }

        private void SaveStateIfChanged() => SaveStateIfChanged(force: false);

        /// <summary>
        /// Serializes outside _io, then skips the write if it is identical. A changed snapshot
        /// within a second of the last write is also skipped unless forced or the lock part
        /// changed; the next call after that second writes it if it still differs.
        /// </summary>
        private void SaveStateIfChanged(bool force)
        {
            string p = PathOf(StateFileName);
            if (p == null) return;
            string s, lockPart;
            try { s = _engine.SerializeState(_clock.UtcNow, out lockPart); }
            catch (Exception ex) { _log?.Invoke("[Guard] state snapshot failed: " + ex.Message); return; }
            lock (_io)
            {
                if (!force && s == _lastStateWritten) return;
                bool lockChanged = lockPart != _lastLockPartWritten;   // strict half body appeared/changed
                if (!force && !lockChanged && _sinceStateWrite.ElapsedMilliseconds < 1000) return;
                try
                {
                    Directory.CreateDirectory(_dataDir);
                    string tmp = p + ".tmp";
                    File.WriteAllText(tmp, s, new UTF8Encoding(false));
                    // File.Replace swaps the temp file over an existing state file; the first
                    // write simply moves it into place.
                    if (File.Exists(p)) File.Replace(tmp, p, null);
                    else File.Move(tmp, p);
                    // Remembered only after a successful write, so a failed write is retried by
                    // the next call.
                    _lastStateWritten = s;
                    _lastLockPartWritten = lockPart;
                    _sinceStateWrite.Restart();
                }
                catch (Exception ex) { _log?.Invoke("[Guard] guard_state.json write failed: " + ex.Message); }
            }
        }
    }
}
