#region Using declarations
using System;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Security.Cryptography;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// DormeVel — Trade Quality Monitor for NinjaTrader 8
    /// Live-queryable Psychological Stability Index (PSI) overlay.
    /// Computes behavioral deviation from personalized baseline
    /// across 7 dimensions: D1 Revenge, D2 StopMgmt, D3 Oversize,
    /// D4 Hold, D5 Overstay, D6 RuleViol, D7 Overtrade
    /// </summary>
    public partial class DormeVel : AddOnBase
    {
        // ── Guard overlay wiring ─────────

        /// <summary>
        /// Run on the UI thread, once per second: drive time-based Guard rule
        /// transitions, refresh the HOLD flags, raise the acknowledge dialog
        /// when an automatic hold is in force, and run the integrity check
        /// with its repairs.
        /// </summary>
        private void IntegrityTick_OnUiThread()
        {
            try
            {
                if (!_monitoringEnabled) return;

                _guardEngine?.Tick();
                // PSI reads as 100 when no engine exists.
                double psi = _engine != null ? _engine.CurrentPsi : 100.0;
                // Each book gets the unrealized P&L of its accounts' open positions.
                List<Account> markAccounts;
                lock (_accountsLock) markAccounts = new List<Account>(_subscribedAccounts);
                ReadLegMarks(markAccounts, out List<LegMark> liveMarks, out List<LegMark> replayMarks);
                _guardRuntime?.OnTick(psi, liveMarks);
                // Market Replay runtime runs the SAME rules over its own book on
                // the same elapsed-time basis.
                ReplayRuntime()?.OnTick(psi, replayMarks);
                SyncPriceFeed();
                MaybeEndReplayWindow();

                // Reconcile the in-house book against NinjaTrader's own accounts:
                // independent repair path for any Execution event that never
                // reached OnExecutionUpdate. Kept out of BuildIntegritySnapshot,
                // which must stay a pure read-only capture.
                ReconcileBookWithBroker(_guardRuntime, replay: false);
                // Both books are reconciled every tick, replay after live.
                ReconcileBookWithBroker(ReplayRuntime(), replay: true);

                // The Guard hold transitions and dialog run only when the licence includes Guard.
                if (_licenseManager.HasGuard)
                {
                    // Catch-up transition first so any auto-hold that's already
                    // in force surfaces (badge + dialog) on the first tick that
                    // observes it.
                    ApplyHoldTransitions(false, null);
                    EnsureAcknowledgeDialog();
                }

                // While the disconnect pause is active, no check, repair or pruning runs, so
                // existing first-seen timestamps keep aging through the pause.
                if (IsDisconnectPauseActive())
                {
                    return;
                }

                // Runtime invariant
                // guard. Runs after all legitimate transitions complete.
                IntegritySnapshot snap = BuildIntegritySnapshot();
                List<IntegrityViolation> violations = IntegrityCheck.Run(snap);
                if (violations.Count == 0)
                {
                    // A tick with no violations forgets every first-seen timestamp, so any later
                    // violation starts a fresh grace.
                    _integrityFirstSeen.Clear();
                    return;
                }

                // Most severe first, then by code and posKey for a stable order.
                violations.Sort((a, b) =>
                {
                    // Arguments are swapped so higher severity sorts first.
                    int cmp = b.Severity.CompareTo(a.Severity);
                    if (cmp != 0) return cmp;
                    cmp = a.Code.CompareTo(b.Code);
                    if (cmp != 0) return cmp;
                    // Ordinal comparison keeps the order independent of the current culture.
                    return string.Compare(a.PosKey, b.PosKey, StringComparison.Ordinal);
                });

                DateTime now = DateTime.UtcNow;

                // Stale dict entries that no longer violate any
                // invariant must be forgotten, otherwise a violation that
                // repairs and reappears hours later would inherit the old
                // first-seen timestamp.
                HashSet<string> currentViolationKeys = new HashSet<string>(StringComparer.Ordinal);
                int repairs = 0;

                // Always log every violation (diagnostic value preserved).
                foreach (IntegrityViolation v in violations)
                {
                    int codeIntKey = (int)v.Code;   // avoid ToString() on enum per violation per tick
                    // Key is the numeric code joined to posKey, e.g. code 5 with posKey "A::ES"
                    // gives "5|A::ES".
                    string key = codeIntKey + "|" + v.PosKey; // invariant key
                    // Info entries are added here before the skip below, so pruning never removes
                    // them, but they never enter the first-seen map.
                    currentViolationKeys.Add(key);
                    NinjaScript.Log(string.Format(
                        "[INTEGRITY VIOLATION] {0}",
                        v),
                        v.Severity == IntegritySeverity.Critical ? LogLevel.Error
                        : v.Severity == IntegritySeverity.Warning ? LogLevel.Warning
                        : LogLevel.Information);

                    // Info-severity entries are DETECTIONS, not bugs.
                    // They still appear in the [INTEGRITY VIOLATION] log above.
                    if (v.Severity == IntegritySeverity.Info) continue;

                    // Critical violations are repaired on the FIRST detection;
                    // anything milder must persist for IntegrityRepairGrace so a
                    // transient race can self-heal before a repair fires.
                    bool critical;
                    if (v.Severity == IntegritySeverity.Critical)
                    {
                        critical = true;
                    }
                    else
                    {
                        // GetOrAdd keeps the timestamp of the first tick that saw this key, so the
                        // grace is measured across consecutive detections.
                        DateTime firstSeen = _integrityFirstSeen.GetOrAdd(key, now);
                        // Repair fires on the first tick at which now minus firstSeen reaches
                        // IntegrityRepairGrace; earlier ticks only log.
                        critical = (now - firstSeen) >= IntegrityRepairGrace;
                    }

                    // Here critical means due for repair, not Critical severity. Violations with
                    // RepairKind None are only logged, however long they persist.
                    if (critical && v.RepairKind != IntegrityRepairKind.None)
                    {
                        try
                        {
                            bool repaired = RepairViolation(v, snap);
                            if (repaired)
                            {
                                repairs++;
                                NinjaScript.Log(string.Format(
                                    "[INTEGRITY REPAIRED] code={0} posKey={1} action={2}",
                                    v.Code, v.PosKey, v.RepairKind), LogLevel.Warning);
                                // Cleared so a divergence re-firing after the repair gets a fresh
                                // grace window rather than inheriting the pre-repair timestamp.
                                _integrityFirstSeen.TryRemove(key, out _);
                            }
                        }
                        catch (Exception rex)
                        {
                            // A thrown or unapplied repair keeps its first-seen entry, so once
                            // past the grace it is attempted again on every following tick.
                            LogMonitorException("IntegrityRepair " + v.Code, rex);
                        }
                    }
                }

                // Prune stale keys (those that have stopped violating).
                // We snapshot the key array first.
                foreach (string key in _integrityFirstSeen.Keys.ToArray())
                {
                    if (!currentViolationKeys.Contains(key))
                        _integrityFirstSeen.TryRemove(key, out _);
                }

                if (repairs > 0)
                {
                    NinjaScript.Log(string.Format(
                        "[INTEGRITY] Tick complete — {0} violation(s) detected, {1} repaired.",
                        violations.Count, repairs), LogLevel.Warning);
                }
            }
            catch (Exception ex) { LogMonitorException("IntegrityTick_OnUiThread", ex); }
        }

        /// <summary>
        /// Capture a read-only snapshot of all shadow + lifecycle state for the
        /// Integrity Check module. Brief lock-free reads only — invariant check
        /// must never block the entry/exit pipeline.
        /// </summary>
        internal IntegritySnapshot BuildIntegritySnapshot()
        {
            // Pull live NT8 positions for every subscribed account.
            Dictionary<string, Nt8PositionSnap> nt8Positions = new Dictionary<string, Nt8PositionSnap>();
            try
            {
                lock (_accountsLock)
                {
                    string[] accountNames = _accountSubscribedAt.Keys.ToArray();
                    foreach (string acctName in accountNames)
                    {
                        Account acct = Account.All.FirstOrDefault(a => a != null && a.Name == acctName);
                        if (acct == null) continue;
                        IEnumerable<Position> list;
                        // Positions are copied first; if that copy throws, only this account is
                        // skipped.
                        try { list = acct.Positions.ToArray(); }
                        catch { continue; }
                        foreach (Position pos in list)
                        {
                            if (pos == null || pos.Instrument?.MasterInstrument == null) continue;
                            MarketPosition dir = pos.MarketPosition;
                            int qty = pos.Quantity;
                            double avgPrice = pos.AveragePrice;
                            // Key on MasterInstrument.Name so all contract-month
                            // variants of a futures root share one key, matching
                            // the posKey format of the shadow dict.
                            string instrument = pos.Instrument.MasterInstrument.Name;
                            string posKey = PositionKey(acctName, instrument);
                            // When an account holds two contract months of one root, the later one
                            // in enumeration replaces the earlier under the shared key.
                            nt8Positions[posKey] = new Nt8PositionSnap
                            {
                                AccountName    = acctName,
                                InstrumentName = instrument,
                                Direction      = dir,
                                Quantity       = qty,
                                AveragePrice   = avgPrice
                            };
                        }
                    }
                }
            }
            catch (Exception ex) { LogMonitorException("BuildIntegritySnapshot.Nt8Read", ex); }

            // Copy lifecycle snapshot fields (avoid holding refs).
            Dictionary<string, LifecycleSnap> lc = new Dictionary<string, LifecycleSnap>();
            // Only value fields are copied, so later changes to a lifecycle cannot alter what the
            // checks see.
            foreach (KeyValuePair<string, PositionLifecycle> kv in _lifecycles)
            {
                PositionLifecycle l = kv.Value;
                if (l == null) continue;
                lc[kv.Key] = new LifecycleSnap
                {
                    LifecycleId      = l.LifecycleId,
                    EntryTime        = l.EntryTime,
                    MaxQtySeen       = l.MaxQtySeen,
                    OriginObserved   = l.OriginObserved,
                    Direction        = l.Direction,
                    MintedAt         = l.MintedAt
                };
            }

            // Bootstrap-window flag: any monitored account subscribed within BootstrapReplayWindow.
            bool inBootstrap = false;
            try
            {
                DateTime now = DateTime.UtcNow;
                foreach (KeyValuePair<string, DateTime> kv in _accountSubscribedAt)
                {
                    // Inclusive bound: an account subscribed exactly BootstrapReplayWindow ago
                    // still counts as bootstrapping.
                    if (now - kv.Value <= BootstrapReplayWindow) { inBootstrap = true; break; }
                }
            }
            catch { }

            // Capture _retiringLifecycles, including IsRemoved, so retiring
            // states travel through the same snapshot pipeline as active lifecycles.
            Dictionary<string, RetiringLifecycleSnap> retiring = new Dictionary<string, RetiringLifecycleSnap>();
            foreach (KeyValuePair<string, PositionLifecycle> kv in _retiringLifecycles)
            {
                PositionLifecycle l = kv.Value;
                if (l == null) continue;
                retiring[kv.Key] = new RetiringLifecycleSnap
                {
                    LifecycleId              = l.LifecycleId,
                    EntryTime                = l.EntryTime,
                    Direction                = l.Direction,
                    OriginObserved           = l.OriginObserved,
                    IsRemoved                = l.IsRemoved,
                    Recorded                 = l.Recorded,
                    AccumulatedPnl           = l.AccumulatedPnl,
                    QtyAtLastScaleIn         = l.QtyAtLastScaleIn,
                    PostLastScaleInCloseQty  = l.PostLastScaleInCloseQty,
                    LastCloseFillTime        = l.LastCloseFillTime,
                    MintedAt                 = l.MintedAt
                };
            }

            return new IntegritySnapshot
            {
                SnapshotTime             = DateTime.UtcNow,
                PositionQuantities       = new Dictionary<string, double>(_positionQuantities),
                PositionDirections       = new Dictionary<string, MarketPosition>(_positionDirections),
                Lifecycles               = lc,
                RetiringLifecycles       = retiring,
                // The legacy per-key guard dictionaries travel empty.
                PosOriginObserved           = new Dictionary<string, bool>(),
                ReversalCloseOriginObserved = new Dictionary<string, bool>(),
                FlatPending                 = new Dictionary<string, bool>(),
                PendingPartialPnl           = new Dictionary<string, double>(),
                PendingPartialQty           = new Dictionary<string, double>(),
                PositionEntryTimes       = new Dictionary<string, DateTime>(_positionEntryTimes),
                PositionEntryPrices      = new Dictionary<string, double>(_positionEntryPrices),
                PositionMinPnl           = new Dictionary<string, double>(_positionMinPnl),
                Nt8Positions             = nt8Positions,
                AccountSubscribedAt      = new Dictionary<string, DateTime>(_accountSubscribedAt),
                TotalTrades              = _currentSession?.TotalTrades ?? 0,
                SessionEntryCount        = _engine?.SessionEntryCount ?? 0,
                InBootstrapWindow        = inBootstrap
            };
        }

        /// <summary>
        /// Attempt automatic repair for a violation. Returns true if the
        /// repair action was applied. Caller logs and increments counter.
        /// Repairs bring shadow / lifecycle state back into agreement with NT8.
        /// </summary>
        private bool RepairViolation(IntegrityViolation v, IntegritySnapshot snap)
        {
            bool changed = false;
            string posKey = v.PosKey;
            switch (v.RepairKind)
            {
                case IntegrityRepairKind.ClearShadowKey:
                    // Either removal marks the repair as applied.
                    changed |= _positionQuantities.TryRemove(posKey, out _);
                    changed |= _positionDirections.TryRemove(posKey, out _);
                    // Symmetric cleanup of entry price + min PnL watermark
                    // so oscillation between N cycles doesn't re-emit T7 forever.
                    _positionEntryTimes.TryRemove(posKey, out _);
                    _positionEntryPrices.TryRemove(posKey, out _);
                    _positionMinPnl.TryRemove(posKey, out _);
                    break;

                case IntegrityRepairKind.SetShadowFromNt8:
                    // No NT8 entry for the key means nothing to copy, so the repair is reported as
                    // not applied.
                    if (!snap.Nt8Positions.TryGetValue(posKey, out Nt8PositionSnap nt8))
                        return false;
                    // A flat NT8 position removes the shadow entries rather than storing Flat with
                    // zero.
                    if (nt8.Direction == MarketPosition.Flat)
                    {
                        _positionQuantities.TryRemove(posKey, out _);
                        _positionDirections.TryRemove(posKey, out _);
                    }
                    else
                    {
                        _positionDirections[posKey] = nt8.Direction;
                        // Direction and quantity come from the snapshot taken earlier in this
                        // tick, not from a fresh read.
                        _positionQuantities[posKey] = nt8.Quantity;
                    }
                    changed = true;
                    break;

                case IntegrityRepairKind.ClearLifecycleAndBridges:
                    // Drop lifecycle if present.
                    if (_lifecycles.TryRemove(posKey, out PositionLifecycle staleLc))
                    {
                        NinjaScript.Log(string.Format(
                            "[INTEGRITY] retiring stuck lifecycle posKey={0} dir={1} life={2:N}",
                            posKey, staleLc?.Direction, staleLc?.LifecycleId ?? System.Guid.Empty),
                            LogLevel.Warning);
                        changed = true;
                    }
                    break;

                // Detection-only kinds leave changed false, so they are never counted as repaired
                // and their first-seen entry persists.
                case IntegrityRepairKind.ClearReversalBridge:
                    // Detection-only.
                    break;

                case IntegrityRepairKind.ClearFlatPending:
                    // Detection-only.
                    break;

                case IntegrityRepairKind.ClearPendingPnlAndQty:
                    // Detection-only.
                    break;

                case IntegrityRepairKind.ClearAuxStateForPosKey:
                    changed |= _positionEntryTimes.TryRemove(posKey, out _);
                    changed |= _positionEntryPrices.TryRemove(posKey, out _);
                    changed |= _positionMinPnl.TryRemove(posKey, out _);
                    break;

                case IntegrityRepairKind.ReconcileLifecycleFromNt8:
                    // Source-of-truth is live NT8 position state. If NT8 has a
                    // position for this posKey, reconcile via the canonical
                    // path. If not, run the settle path for a Flat close.
                    Account acct;
                    try
                    {
                        // The account name is the text before the first "::" in posKey.
                        string[] parts = posKey.Split(new string[] { "::" }, StringSplitOptions.None);
                        string acctName = parts[0];
                        acct = Account.All.FirstOrDefault(a => a != null && a.Name == acctName);
                    }
                    catch { acct = null; }
                    // Without a matching account nothing is reconciled and the repair is not
                    // counted.
                    if (acct == null) return false;

                    // A posKey missing from the snapshot is treated as flat, which includes an
                    // account whose positions could not be read.
                    if (!snap.Nt8Positions.TryGetValue(posKey, out Nt8PositionSnap nt8Pos))
                    {
                        // NT8 reports flat — close the lifecycle properly.
                        ReconcileLifecycleEdgeAtomic(posKey, acct, MarketPosition.Flat, 0, "IntegrityRepair");
                    }
                    else
                    {
                        ReconcileLifecycleEdgeAtomic(
                            posKey, acct,
                            nt8Pos.Direction, nt8Pos.Quantity,
                            "IntegrityRepair");
                    }
                    // Counted as repaired once the reconcile call returns, whatever it changed.
                    changed = true;
                    break;

                case IntegrityRepairKind.TryRecordRetiringLifecycle:
                    // T20 retry. Two steps:
                    //   (a) Lifecycle still active -> mark it Removed and move it to
                    //       retiring, recovering the missed Remove.
                    //   (b) Lifecycle in retiring -> call TryRecordTrade.
                    if (_lifecycles.TryGetValue(posKey, out PositionLifecycle activeLc)
                        && activeLc != null)
                    {
                        // Order matters: the lifecycle is marked removed and placed in retiring
                        // before it leaves the active map, so it is never absent from both.
                        activeLc.IsRemoved = true;
                        _retiringLifecycles[posKey] = activeLc;
                        _lifecycles.TryRemove(posKey, out _);
                        NinjaScript.Log(string.Format(
                            "[INTEGRITY-B1] Missed Remove recovered — set IsRemoved, moved to retiring. posKey={0}",
                            posKey), LogLevel.Warning);
                    }
                    if (_retiringLifecycles.TryGetValue(posKey, out PositionLifecycle retiringLc)
                        && retiringLc != null)
                    {
                        TryRecordTrade(retiringLc);
                    }
                    // Reported as applied even when neither map held the key.
                    changed = true;
                    break;

                case IntegrityRepairKind.ForceCompleteRetiringLifecycle:
                    if (!_retiringLifecycles.TryGetValue(posKey, out PositionLifecycle stuckL)
                        || stuckL == null)
                        return false;

                    // The first attempt leaves the lifecycle untouched; expected quantity is
                    // rewritten only if this plain retry still fails to record.
                    TryRecordTrade(stuckL);
                    if (stuckL.Recorded)
                    {
                        changed = true;
                        break;
                    }

                    // Still not recorded — align expected to what was actually
                    // closed and record at that.
                    NinjaScript.Log(string.Format(
                        "[INTEGRITY-B3] Force-completing stuck lifecycle posKey={0} closeQty={1} expected={2} pnl={3:F2}",
                        posKey, stuckL.PostLastScaleInCloseQty, stuckL.QtyAtLastScaleIn, stuckL.AccumulatedPnl),
                        LogLevel.Warning);
                    // Expected quantity is lowered to what was actually closed so the retry can
                    // record. Example: expected 3, closed 2, so it becomes 2 and TryRecordTrade
                    // runs again.
                    stuckL.QtyAtLastScaleIn = stuckL.PostLastScaleInCloseQty;
                    TryRecordTrade(stuckL);
                    // Counts as repaired only if the adjusted retry actually recorded the trade.
                    changed = stuckL.Recorded;
                    break;

                case IntegrityRepairKind.SetOriginObservedAndRetry:
                    // T22/T23. Set the OriginObserved flag on the active and/or
                    // retiring lifecycle, then retry TryRecordTrade on the retiring one.
                    bool flagSet = false;
                    if (_lifecycles.TryGetValue(posKey, out PositionLifecycle activeL)
                        && activeL != null
                        && !activeL.OriginObserved)
                    {
                        activeL.OriginObserved = true;
                        NinjaScript.Log(string.Format(
                            "[INTEGRITY-C2a] Set OriginObserved=true on active lifecycle posKey={0} life={1:N}",
                            posKey, activeL.LifecycleId), LogLevel.Warning);
                        flagSet = true;
                    }
                    if (_retiringLifecycles.TryGetValue(posKey, out PositionLifecycle retL)
                        && retL != null
                        && !retL.OriginObserved
                        && !retL.Recorded)
                    {
                        retL.OriginObserved = true;
                        NinjaScript.Log(string.Format(
                            "[INTEGRITY-C2b] Set OriginObserved=true on retiring lifecycle posKey={0} life={1:N}; retrying TryRecordTrade.",
                            posKey, retL.LifecycleId), LogLevel.Warning);
                        TryRecordTrade(retL);
                        flagSet = true;
                    }
                    // True if either lifecycle had its flag set.
                    return flagSet;

                default:
                    // Unknown repair kinds are never applied.
                    return false;
            }
            return changed;
        }

        // ── Naked-position watchdog ──────────────────────────
        // Raises the no-stop alert once per gate episode: counts it on the
        // session, speaks a warning, and shows a red toast.
        private void FireNakedPositionAlert()
        {
            // The gate is set before any side effect so a repeat call in the same episode raises
            // nothing.
            if (_nakedAlertGate.IsActive()) return;
            _nakedAlertGate.Set();
            _currentSession.IncrementAlertsFired();
            TryPlayVoiceAlert("Warning. No stop-loss on your position. Add one now.");

            Dispatcher dispatcher = _uiDispatcher;
            // UI work is posted only while the dispatcher is running; a dispatcher shutting down
            // mid-call is tolerated by the catches below.
            if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
            {
                try
                {
                    dispatcher.BeginInvoke(new Action(() =>
                        new AlertToastWindow("⚠ No stop-loss on your position — add one now", true, null, 7).Show()));
                }
                catch (InvalidOperationException) { }
                catch (TaskCanceledException) { }
            }
        }

        // ── Journal ──────────────────────────────────────────────────────

        /// <summary>
        /// Append a journal entry stamped with the current PSI, dominant
        /// dimension and session PnL. Returns false if the write failed.
        /// </summary>
        internal bool RecordJournalEntry(JournalKind kind, JournalEmotion emotion, string note)
        {
            try
            {
                // With no engine or session the entry records PSI 100 and PnL 0.
                double psi = _engine != null ? _engine.CurrentPsi : 100.0;
                double sessionPnl = _currentSession != null ? _currentSession.TotalPnl : 0.0;
                string dominant = GetDominantDimLabel();
                JournalStore.Append(new JournalEntry
                {
                    Timestamp   = DateTime.Now,
                    SessionDate = _currentSession != null ? _currentSession.Date : DateTime.Today,
                    Kind        = JournalKindExt.ToStored(kind),
                    Emotion     = emotion,
                    Psi         = psi,
                    DominantDim = dominant,
                    SessionPnl  = sessionPnl,
                    Note        = note ?? string.Empty
                }, new Action<string>(LogWarning));
                // Only line feeds are replaced, to keep the log line single; carriage returns pass
                // through.
                NinjaScript.Log(string.Format(
                    "[Journal] {0} ({1}) psi={2:F1} dom={3} pnl={4:F2} note='{5}'",
                    kind, emotion, psi, dominant ?? "-", sessionPnl, (note ?? "").Replace("\n", " ")),
                    LogLevel.Information);
                return true;
            }
            catch (Exception ex)
            {
                // A failed append returns false and skips the information log above.
                LogWarning("[Journal] RecordJournalEntry failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Label of the dimension with the highest cumulative score this
        /// session, or null when no dimension has scored.
        /// </summary>
        internal string GetDominantDimLabel()
        {
            if (_currentSession == null) return null;
            double[] scores = _currentSession.DimCumScore;
            if (scores == null || scores.Length == 0) return null;

            int best = -1;
            // Starting at zero means only positive scores can win; ties go to the lowest index
            // because the test is strict.
            double bestScore = 0.0;
            for (int i = 0; i < scores.Length; i++)
            {
                if (scores[i] > bestScore)
                {
                    bestScore = scores[i];
                    best = i;
                }
            }
            // Scores at or below 1e-9 count as nothing scored.
            if (best < 0 || bestScore <= 1e-9) return null;

            string[] labels =
            {
                "D1 Revenge", "D2 StopMgmt", "D3 Oversize", "D4 Hold",
                "D5 Overstay", "D6 RuleViol", "D7 Overtrade"
            };
            // Indices beyond the seven labels fall back to a generated name, e.g. index 7 gives
            // "D8".
            if (best >= labels.Length) return "D" + (best + 1);
            return labels[best];
        }

        // ── Guard overrides ──────────────────────────────────────────────

        /// <summary>
        /// Emergency Override: clear all Guard states (refused by the engine
        /// while Strict Lock is engaged), close the acknowledge dialog and
        /// refresh the overlay.
        /// </summary>
        internal void ForceResetGuard()
        {
            // Refusal is logged only when an engine exists; with no engine nothing is logged here.
            if (!(_guardEngine?.ForceReset() ?? false) && _guardEngine != null)
                LogWarning("[GUARD OVERRIDE] refused — Strict Lock is engaged.");

            // The dialog is closed and the acknowledge flag cleared whatever ForceReset returned.
            _activeGuardDialog?.Close();
            _activeGuardDialog = null;
            _guardAcknowledgeOpen = false;
            LogWarning(string.Format(
                "[GUARD OVERRIDE] {0:yyyy-MM-dd HH:mm:ss} — User manually cleared all Guard states via Emergency Override.",
                DateTime.Now));

            Dispatcher dispatcher = _uiDispatcher;
            if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
            {
                try
                {
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        _overlayWindow?.UpdateRiskAlertBanner(null);
                        ApplyHoldTransitions(false, null);
                    }));
                }
                catch (InvalidOperationException) { }
                catch (TaskCanceledException) { }
            }
        }

        /// <summary>
        /// Developer tool: clear Strict Lock, re-arm the rules, and restart
        /// the PSI engine at 100.
        /// </summary>
        internal void DevHardReset()
        {
            try
            {
                _guardEngine?.DevForceClearStrictLock();
                _guardEngine?.DevReArmRules();
                _activeGuardDialog?.Close();
                _activeGuardDialog = null;
                _guardAcknowledgeOpen = false;

                if (_profile != null)
                {
                    // The engine is rebuilt only when a profile exists; otherwise the current
                    // engine and its PSI remain.
                    _engine = new PsiEngineV2(_profile, _baseline, PsiEngineV2Config.FromProfile(_profile));
                    _engine.SetDebugLogger(msg => NinjaScript.Log(msg, LogLevel.Information));
                    _engine.StartNewSession(100.0, null);
                    // Attribution tracking is reset after the new session starts so it matches the
                    // fresh engine.
                    ResetCommitAttributionTracking();
                }

                Dispatcher dispatcher = _uiDispatcher;
                if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                {
                    try
                    {
                        dispatcher.BeginInvoke(new Action(() =>
                        {
                            _overlayWindow?.UpdateRiskAlertBanner(null);
                            _overlayWindow?.UpdateBaselineStatus(GetHudBadgeText());
                            ApplyHoldTransitions(false, null);
                        }));
                    }
                    catch (InvalidOperationException) { }
                    catch (TaskCanceledException) { }
                }

                LogWarning(string.Format(
                    "[DEV RESET] {0:yyyy-MM-dd HH:mm:ss} — Strict Lock cleared + PSI reset to 100 (developer tool).",
                    DateTime.Now));
            }
            catch (Exception ex)
            {
                LogWarning("[DEV RESET] failed: " + ex.Message);
            }
        }

        // ── Market Replay Guard book ─────────────────────────────────────

        private GuardRuntime NewReplayRuntime()
        {
            if (_guardEngine == null) return null;
            GuardRuntime runtime = new GuardRuntime(
                _guardEngine, new PersonBook(), SystemGuardClock.Instance, null,
                msg => NinjaScript.Log(msg, LogLevel.Information));
            runtime.Step += OnGuardStep;
            return runtime;
        }

        private void ResetReplayRuntime(string why)
        {
            if (_guardEngine == null) return;
            lock (_replayRuntimeLock)
            {
                // The old runtime is unhooked before replacement so it no longer raises Step into
                // OnGuardStep.
                if (_guardRuntimeReplay != null)
                    _guardRuntimeReplay.Step -= OnGuardStep;
                _guardRuntimeReplay = NewReplayRuntime();
            }
            // Logged outside the lock so the lock covers only the reference swap.
            NinjaScript.Log("[Guard] Market Replay book reset (" + why
                + ") — the replay timeline starts a fresh Guard day.", LogLevel.Information);
        }

        private GuardRuntime ReplayRuntime()
        {
            // The lock makes the reference read consistent with ResetReplayRuntime swapping it.
            lock (_replayRuntimeLock)
            {
                return _guardRuntimeReplay;
            }
        }

        private GuardRuntime RuntimeFor(TradingMode mode)
        {
            if (mode != TradingMode.Playback) return _guardRuntime;
            // Playback falls back to the live book while no replay runtime exists.
            return ReplayRuntime() ?? _guardRuntime;
        }

        internal GuardRuntime ActiveRuntime()
        {
            // A missing clock counts as live trading.
            if (_clock == null || _clock.Mode != TradingMode.Playback) return _guardRuntime;
            return ReplayRuntime() ?? _guardRuntime;
        }

        internal int DailyTradeLimitInForce()
        {
            GuardEngine engine = _guardEngine;
            // Returns 0 without an engine, without Guard, or when order limits are off; a negative
            // limit is clamped to 0.
            if (engine == null || !_licenseManager.HasGuard || !engine.EnforceOrderLimits) return 0;
            return Math.Max(0, engine.DailyTradeLimit);
        }

        // ── Fill facts ───────────────────────────────────────────────────

        private static string NtOrderId(Order order, string fallback)
        {
            try
            {
                if (order != null)
                    return order.Id.ToString(CultureInfo.InvariantCulture);
            }
            catch { }
            // Used when the order is null or reading its id throws.
            return fallback;
        }

        /// <summary>
        /// Convert a platform timestamp to UTC using the platform's configured
        /// time zone, falling back to the machine's local zone.
        /// </summary>
        internal static DateTime PlatformTimeToUtc(DateTime t)
        {
            // Default stays default rather than being shifted by a zone offset.
            if (t == default(DateTime)) return default(DateTime);
            if (t.Kind == DateTimeKind.Utc) return t;

            try
            {
                TimeZoneInfo zone = NinjaTrader.Core.Globals.GeneralOptions?.TimeZoneInfo;
                if (zone != null)
                    return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(t, DateTimeKind.Unspecified), zone);
            }
            catch { }

            // Reached when no zone is configured or conversion throws, e.g. for a time that falls
            // in a daylight-saving gap.
            try { return DateTime.SpecifyKind(t, DateTimeKind.Local).ToUniversalTime(); }
            catch { return t; }
        }

        private FillFact BuildFillFact(ExecutionEventArgs e, Execution fill, string accountName,
            DateTime atUtc, bool replayed, Account acct, int? netBefore)
        {
            MasterInstrument master = fill.Instrument.MasterInstrument;
            double pointValue = master.PointValue;
            // A non-positive point value is replaced by 1 so value calculations do not collapse to
            // zero or flip sign.
            if (pointValue <= 0) pointValue = 1.0;

            // Any operation other than Remove or Update is treated as Add.
            FillOp op = e.Operation == Operation.Remove ? FillOp.Remove
                      : e.Operation == Operation.Update ? FillOp.Update
                      : FillOp.Add;

            return new FillFact
            {
                Account       = accountName,
                FillId        = e.ExecutionId,
                Contract      = fill.Instrument.FullName,
                Root          = master.Name,
                Side          = e.MarketPosition == MarketPosition.Long ? 1
                              : e.MarketPosition == MarketPosition.Short ? -1 : 0,
                Qty           = e.Quantity,
                Price         = e.Price,
                PointValue    = pointValue,
                OrderId       = NtOrderId(fill.Order, e.OrderId),
                OrderName     = fill.Order?.Name,
                At            = atUtc,
                BrokerTimeUtc = PlatformTimeToUtc(e.Time),
                Replayed      = replayed,
                IsPractice    = IsPracticeAccount(acct),
                Op            = op,
                IsSod         = e.IsSod,
                NetBefore     = netBefore
            };
        }

        /// <summary>
        /// Signed net position before this fill for a position the Guard book
        /// doesn't know but a lifecycle with an unobserved origin does; null
        /// when the book already tracks it or nothing can be inferred.
        /// </summary>
        private int? NetBeforeForUnknownPosition(GuardRuntime rt, Account acct, Execution fill,
            string posKey, ExecutionEventArgs e)
        {
            try
            {
                if (rt == null || acct == null || fill?.Instrument == null) return null;

                string contract = fill.Instrument.FullName;
                // A non-zero leg role means the book already knows this contract.
                if (rt.Book.LegRole(acct.Name, contract) != 0) return null;

                foreach (Leg leg in rt.Book.OpenLegs)
                {
                    if (leg != null && leg.Account == acct.Name && leg.Contract == contract)
                        return null;
                }

                PositionLifecycle lc;
                // lc ends up holding whichever lifecycle passed the test: the active one if it
                // matched, otherwise the retiring one fetched by the second TryGetValue.
                bool unobserved =
                    (_lifecycles.TryGetValue(posKey, out lc) && lc != null && !lc.OriginObserved)
                    || (_retiringLifecycles.TryGetValue(posKey, out lc) && lc != null
                        && !lc.OriginObserved && !lc.Recorded);
                if (!unobserved) return null;

                int side = lc.Direction == MarketPosition.Long ? 1
                         : lc.Direction == MarketPosition.Short ? -1 : 0;
                if (side == 0) return null;

                // Any side other than Long counts as a sell here, so the fill is signed negative.
                int signedFill = (e.MarketPosition == MarketPosition.Long ? 1 : -1) * e.Quantity;
                int netNow = NetPositionFor(acct, fill.Instrument);
                // The result is the largest size the position can have had, not the exact prior
                // net. Example: Long lifecycle, sell fill of 2 leaves netNow 0, so netNow minus
                // signedFill is 2; with MaxQtySeen 3 this returns +3.
                int size = Math.Max(Math.Max(Math.Abs(netNow), Math.Abs(netNow - signedFill)),
                                    (int)Math.Round(lc.MaxQtySeen));
                // Never returns a zero size; a known direction with no quantity evidence still
                // yields plus or minus 1.
                return side * Math.Max(1, size);
            }
            catch
            {
                return null;
            }
        }

        // ── Account classification ───────────────────────────────────────

        private bool IsPracticeAccount(Account acct)
        {
            if (acct == null || string.IsNullOrEmpty(acct.Name)) return false;
            // Classification runs once per account name and is cached; later changes to the
            // account are not re-evaluated.
            return _practiceByAccount.GetOrAdd(acct.Name, _ => ClassifyPractice(acct));
        }

        internal static bool ClassifyPractice(Account acct)
        {
            try
            {
                TradingMode mode = TradingClock.InferMode(acct);
                // Playback accounts are never practice.
                if (mode == TradingMode.Playback) return false;

                string connectionName = null;
                try { connectionName = acct.Connection?.Options?.Name; } catch { }
                string displayName = null;
                try { displayName = acct.DisplayName; } catch { }

                if (AccountClassifier.Classify(acct.Name, displayName, connectionName,
                        mode == TradingMode.Simulation).Class != "practice")
                    return false;

                // Practice also requires the simulator provider; if reading Provider throws, the
                // account stays practice.
                try { return acct.Provider == Provider.Simulator; }
                catch { return true; }
            }
            catch
            {
                // Any other failure classifies the account as not practice.
                return false;
            }
        }

        /// <summary>
        /// Hand the live (non-replay) monitored accounts, each flagged as
        /// practice or not, to the person's Guard book.
        /// </summary>
        private void PublishMonitoredAccounts()
        {
            try
            {
                if (_guardRuntime == null) return;

                List<Account> accounts;
                lock (_accountsLock)
                {
                    // Copied under the lock so the loop below runs without holding it.
                    accounts = new List<Account>(_subscribedAccounts);
                }

                List<(string Name, bool IsPractice)> book = new List<(string Name, bool IsPractice)>();
                foreach (Account a in accounts)
                {
                    // Playback accounts are left out of the live book.
                    if (a != null && !string.IsNullOrEmpty(a.Name)
                        && TradingClock.InferMode(a) != TradingMode.Playback)
                        book.Add((a.Name, IsPracticeAccount(a)));
                }

                _guardRuntime.OnMonitoredAccountsChanged(book);
                if (CallbackRecorder.Enabled)
                    CallbackRecorder.SubscribedAccounts(accounts.Count);

                NinjaScript.Log("[Guard] Accounts in the person's book: "
                    + (book.Count == 0
                        ? "(none)"
                        : string.Join(", ", book.Select(x =>
                            x.Name + (x.IsPractice ? " (practice — counts only if it is the only kind)" : "")))),
                    LogLevel.Information);
            }
            catch (Exception ex) { LogMonitorException("PublishMonitoredAccounts", ex); }
        }

        // ── Start-up / reconnect replay window ───────────────────────────

        private void BeginReplayWindow()
        {
            // Every call restarts the window, so repeated reconnects push its earliest close
            // later.
            _replayModeSinceUtc = DateTime.UtcNow;
            if (!_replayModeOn)
            {
                _replayModeOn = true;
                // Replay mode is switched on only on the transition, not on each call.
                _guardRuntime?.SetReplayMode(true);
            }
        }

        /// <summary>
        /// Close the replay window once it has been open for
        /// HistoricalReplayQuietWindow AND no historical traffic arrived for
        /// that long.
        /// </summary>
        private void MaybeEndReplayWindow()
        {
            if (!_replayModeOn) return;
            DateTime now = DateTime.UtcNow;
            if (now - _replayModeSinceUtc < HistoricalReplayQuietWindow) return;
            // Both the window start and the last historical fill must be at least
            // HistoricalReplayQuietWindow old; a late historical fill delays closing by a full
            // window from that fill.
            if (now - _lastHistoricalReplayUtc < HistoricalReplayQuietWindow) return;

            _replayModeOn = false;
            _guardRuntime?.SetReplayMode(false);
            NinjaScript.Log("[Guard] Start-up / reconnect fill re-delivery window closed — live judging.",
                LogLevel.Information);
        }
    }
}
