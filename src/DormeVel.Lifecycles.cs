#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
#endregion

//
// Meridian - Psychological Stability Index (PSI)
//
// NinjaScript AddOn for real-time session monitoring and psychological integrity tracking.
//

#region DormeVel AddOn
namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class DormeVel : AddOnBase
    {
        // ====================================================================
        // Order updates — stop distance feed
        // ====================================================================

        private void OnOrderUpdate(object sender, NinjaTrader.Cbi.OrderEventArgs e)
        {
            if (e?.Order == null) return;
            if (!_monitoringEnabled) return;
            DateTime receivedUtc = DateTime.UtcNow;
            NinjaTrader.Cbi.Order order = e.Order;
            try
            {
                NinjaTrader.Cbi.Account account = sender as NinjaTrader.Cbi.Account ?? order.Account;

                if (order.OrderType == NinjaTrader.Cbi.OrderType.StopMarket || order.OrderType == NinjaTrader.Cbi.OrderType.StopLimit)
                {
                    if (order.OrderState == NinjaTrader.Cbi.OrderState.TriggerPending
                        || order.OrderState == NinjaTrader.Cbi.OrderState.ChangeSubmitted
                        || order.OrderState == NinjaTrader.Cbi.OrderState.Cancelled)
                    {
                        // Runs before the entry verdict, so it happens for every stop order in
                        // these states, including ones the checks below reject.
                        _partialCloseGate.Set();
                    }
                }

                // Computed before the recorder tap so the raw record carries the verdict.
                string entryVerdict = JudgeEntryOrder(order, account, receivedUtc);

                if (CallbackRecorder.Enabled)
                {
                    CallbackRecorder.RawOrder(
                        _clock.IsOnMainThread,
                        TradingClock.InferMode(account).ToString(),
                        NinjaTrader.Core.Globals.Now,
                        order.Time,
                        account?.Name,
                        order.Instrument?.MasterInstrument?.Name,
                        order.Id.ToString(),
                        order.OrderState.ToString(),
                        order.OrderAction.ToString(),
                        order.OrderType.ToString(),
                        order.Quantity,
                        order.Filled,
                        order.StopPrice,
                        order.LimitPrice,
                        order.Name,
                        entryVerdict);
                }

                // Only submitted stop orders with a positive stop price, and only when
                // JudgeEntryOrder returned null, feed the stop distance.
                if (entryVerdict != null) return;
                if (order.OrderState != NinjaTrader.Cbi.OrderState.Submitted) return;
                if (order.StopPrice <= 0) return;
                if (order.OrderType != NinjaTrader.Cbi.OrderType.StopMarket && order.OrderType != NinjaTrader.Cbi.OrderType.StopLimit) return;
                if (order.Instrument?.MasterInstrument == null) return;

                double tickSize = order.Instrument.MasterInstrument.TickSize;
                if (tickSize <= 0) return;

                // Average entry price of the open position this stop protects.
                double entryPrice = 0;
                // Looked up on the order's own account: the first non-flat position on the same
                // Instrument object, compared by reference. With none, entryPrice stays 0 and the
                // order is ignored.
                foreach (NinjaTrader.Cbi.Position position in order.Account.Positions)
                {
                    if (ReferenceEquals(position.Instrument, order.Instrument) && position.MarketPosition != MarketPosition.Flat)
                    {
                        entryPrice = position.AveragePrice;
                        break;
                    }
                }
                if (entryPrice <= 0) return;

                // Abs makes this hold for long and short. Example: entry 4500.00, stop 4495.00,
                // tick 0.25 gives 20 ticks.
                double stopDistanceTicks = Math.Abs(entryPrice - order.StopPrice) / tickSize;
                // A stop at the entry price gives 0 and is not sent to the engine.
                if (stopDistanceTicks <= 0) return;

                _engine.ProcessOrderChange(order.Id.ToString(), stopDistanceTicks);
                // The HUD is refreshed on the fill-aligned clock right after the stop update.
                PushPsiToHud(_engine.CurrentPsi, false, _clock.FillAlignedTime);
            }
            catch (Exception ex)
            {
                LogMonitorException(nameof(OnOrderUpdate), ex);
            }
        }

        // ====================================================================
        // Trading mode transitions
        // ====================================================================

        private void OnTradingModeChanged(TradingMode previous, TradingMode current)
        {
            NinjaScript.Log(String.Format("[TradeMonitor] TradingClock mode transition {0} → {1}. Resetting engine clock anchor.", previous, current), NinjaTrader.Cbi.LogLevel.Information);
            _engine?.ResetClockAnchor();
            // Clear the previous mode's fill memory.
            _clock.ClearFillAnchor();
            _prevPollHadOpenPosition = false;
            ClearAllPositionTrackingState("mode-transition");
            string hudBadge = GetHudBadgeText();
            // The badge text is read on the calling thread, and only the string goes to the UI
            // thread. Without a WPF application, nothing is updated.
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                _overlayWindow?.UpdateBaselineStatus(hudBadge);
            });
        }

        /// <summary>
        /// Clears all runtime position tracking state atomically.
        /// Called on mode transitions and epoch resets to ensure a clean slate.
        /// </summary>
        private void ClearAllPositionTrackingState(string reason)
        {
            _positionDirections.Clear();
            _positionQuantities.Clear();
            _positionEntryTimes.Clear();
            _positionEntryPrices.Clear();
            _positionMinPnl.Clear();
            // Retire in-flight lifecycles without recording the trade.
            // These are cross-domain transitions — PnL from the prior domain is
            // no longer valid.
            int retiredCount = _lifecycles.Count + _retiringLifecycles.Count;
            if (retiredCount > 0)
            {
                NinjaScript.Log(string.Format(
                    "[TradeMonitor] ClearAllPositionTrackingState [{0}]: retiring {1} in-flight lifecycle(s) without RecordTrade (cross-domain, PnL unavailable).",
                    reason, retiredCount), NinjaTrader.Cbi.LogLevel.Warning);
            }
            _lifecycles.Clear();
            _retiringLifecycles.Clear();
            _engine?.OnPositionTrackingCorrection();
            _engine?.ResetSessionEntryCounters();
            // Reset session roll detection so it re-evaluates cleanly on the new timeline.
            _lastSessionDate = DateTime.MinValue;
            // Stale mode-domain gate timestamps must not carry forward.
            _partialCloseGate.Clear();
            _desyncRepairGate.Clear();
            NinjaScript.Log(string.Format(
                "[TradeMonitor] All position tracking cleared [{0}].", reason), NinjaTrader.Cbi.LogLevel.Information);
        }

        /// <summary>
        /// Resets all live session state for a new timeline epoch with no prior
        /// history. The next poll tick will re-discover any open positions from
        /// the new account with a correct anchor lineage.
        /// </summary>
        private void ResetForNewEpoch(string accountName, bool isReplayAccount)
        {
            NinjaScript.Log(string.Format(
                "[TradeMonitor] Epoch reset for '{0}' — clearing stale state from prior timeline ('Memory of the Future' guard).",
                accountName), NinjaTrader.Cbi.LogLevel.Warning);

            // Clears what ClearAllPositionTrackingState does, then also the mode, the
            // leg-inclusion decisions and the round-trip close time, which a mode transition
            // keeps.
            ClearAllPositionTrackingState("epoch-rewind:" + accountName);
            _engine?.ResetClockAnchor();
            _clock.ClearFillAnchor();
            _clock.ResetMode();
            _prevPollHadOpenPosition = false;
            _legCountsByPosKey.Clear();
            _lastRoundTripCloseTime = DateTime.MinValue;

            // PSI carries into the new session; 100 is used only when there is no engine.
            double resetPsi = _engine?.CurrentPsi ?? 100.0;
            _engine?.StartNewSession(resetPsi, null);
            ResetCommitAttributionTracking();
            if (!_baselineRecordingSuspended)
                _baseline?.StartNewSession(resetPsi, LogWarning);
            _currentSession = new SessionData { Date = DateTime.MinValue, PrevFinalPsi = resetPsi };
            if (isReplayAccount) ResetReplayRuntime("replay epoch " + accountName);
            // Re-arms the daily loss breach for the new timeline.
            _dailyLossBreachFired = false;

            NinjaScript.Log(string.Format(
                "[TradeMonitor] Epoch reset complete for '{0}'. PSI={1:F1}.",
                accountName, resetPsi), NinjaTrader.Cbi.LogLevel.Information);
        }

        // ==============================================================================
        // Position Lifecycle Event Handlers
        // ==============================================================================

        /// <summary>
        /// Handles a single Account.PositionUpdate edge event for posKey.
        /// Correlates account + instrument → posKey and calls
        /// <see cref="ReconcileLifecycleEdgeAtomic"/>.
        /// </summary>
        private void ProcessLifecycleEdge(
            string posKey,
            NinjaTrader.Cbi.Account account,
            NinjaTrader.Cbi.PositionEventArgs e)
        {
            ReconcileLifecycleEdgeAtomic(posKey, account, e.MarketPosition, e.Quantity, "PositionUpdate");
        }

        // ── Atomic lifecycle reconciliation ─────────────────────────────────
        // Ingress-agnostic by design: the caller supplies the post-event direction
        // and quantity, and this method drives ADD / REMOVE / Reversal / UPDATE.
        private void ReconcileLifecycleEdgeAtomic(
            string posKey,
            NinjaTrader.Cbi.Account account,
            NinjaTrader.Cbi.MarketPosition postDir,
            double postQty,
            string source)
        {
            // The caller gives the direction and quantity after the event. No lifecycle plus a
            // non-flat direction adds, flat removes, a changed direction reverses, and anything
            // else updates.
            bool existed = _lifecycles.TryGetValue(posKey, out PositionLifecycle lc);

            // Defensive: flat with no live lifecycle is a no-op.
            if (!existed && postDir == NinjaTrader.Cbi.MarketPosition.Flat) return;

            if (!existed)
            {
                // ADD path — new lifecycle id minted right here, one time, forever.
                bool observed = IsPostBootstrap(account);
                MintLifecycle(posKey, postDir, postQty, observed, "ADD [" + source + "]");
                return;
            }

            if (postDir == NinjaTrader.Cbi.MarketPosition.Flat)
            {
                // REMOVE path 1/2 — mark/retire BEFORE scheduling TryRecordTrade.
                lc.IsRemoved = true;
                // The lifecycle enters the retiring map before RetireLifecycle drops it from
                // _lifecycles, so one of the two maps always holds it.
                _retiringLifecycles[posKey] = lc;     // stays alive: lifecycle gone, object kept for callback
                RetireLifecycle(posKey, lc, "REMOVE [" + source + "]");
                TryRecordTrade(lc);                   // first attempt — fires immediately if last fill already propagated
                var capturedLc = lc;
                // Second attempt after 500 ms, for when the closing fills that raise
                // PostLastScaleInCloseQty arrive after the flat edge. It runs on the UI dispatcher
                // while that is alive and on the thread-pool thread once it is shutting down.
                // Recorded makes whichever attempt comes second a no-op.
                Task.Delay(500).ContinueWith(_ =>
                {
                    var d = _uiDispatcher;
                    if (d != null && !d.HasShutdownStarted && !d.HasShutdownFinished)
                        d.BeginInvoke(new Action(() => TryRecordTrade(capturedLc)));
                    else
                        TryRecordTrade(capturedLc);
                });
            }
            else if (postDir != lc.Direction)
            {
                // REMOVE path 2/2 — Reversal. Mark leg A removed synchronously,
                // schedule its TryRecordTrade, then mint leg B at the same posKey.
                lc.IsRemoved = true;
                _retiringLifecycles[posKey] = lc;     // leg A retiring — stays alive for pending callback
                RetireLifecycle(posKey, lc, "REMOVE (reversal leg A) [" + source + "]");
                var capturedRevLc = lc;
                Task.Delay(500).ContinueWith(_ =>
                {
                    var d = _uiDispatcher;
                    if (d != null && !d.HasShutdownStarted && !d.HasShutdownFinished)
                        d.BeginInvoke(new Action(() => TryRecordTrade(capturedRevLc)));
                    else
                        TryRecordTrade(capturedRevLc);
                });
                bool observed = IsPostBootstrap(account);
                // Leg B is minted only after RetireLifecycle, because RetireLifecycle removes by
                // posKey alone and would otherwise drop leg B. Afterwards the same posKey holds
                // leg A in _retiringLifecycles and leg B in _lifecycles. Leg B takes its entry
                // time from _positionEntryTimes when that key is present.
                MintLifecycle(posKey, postDir, postQty, observed, "ADD (reversal leg B) [" + source + "]");
                // Leg A is recorded once leg B holds the posKey, so the record's clean-up keeps
                // the entry time, direction and price that leg B goes on with.
                TryRecordTrade(lc);
            }
            else
            {
                // UPDATE path — same direction. Never mints a new id.
                double old = lc.MaxQtySeen;

                // Scale-in detection: qty strictly increases.
                if (postQty > lc.MaxQtySeen)
                {
                    // Three backing fields reset in one motion: MaxQtySeen,
                    // QtyAtLastScaleIn and PostLastScaleInCloseQty.
                    lc.MaxQtySeen             = postQty;
                    lc.QtyAtLastScaleIn       = (int)postQty;
                    lc.PostLastScaleInCloseQty = 0;
                }

                lc.MaxQtySeen = Math.Max(lc.MaxQtySeen, postQty);

                NinjaScript.Log(string.Format(
                    "[Lifecycle][M2] UPDATE [{6}] posKey={0} dir={1} qty={2} maxSeen={3} (was {4}) life={5:N}",
                    posKey, postDir, postQty, lc.MaxQtySeen, old, lc.LifecycleId, source), NinjaTrader.Cbi.LogLevel.Information);
            }
        }

        // ==============================================================================
        //
        // Lifecycle mint / retire / try-record helpers
        //
        // ==============================================================================

        /// <summary>
        /// True iff the account's subscription was recorded more than
        /// <see cref="BootstrapReplayWindow"/> ago. Positions seen before that are
        /// treated as pre-existing, not observed by this session.
        /// </summary>
        private bool IsPostBootstrap(NinjaTrader.Cbi.Account account)
        {
            // Strictly greater: an account at or inside the window is not observed, and an account
            // with no subscription time is never observed, so TryRecordTrade skips its trades.
            if (_accountSubscribedAt.TryGetValue(account.Name, out DateTime sub))
                return (DateTime.UtcNow - sub) > BootstrapReplayWindow;
            return false;
        }

        private void MintLifecycle(
            string posKey,
            NinjaTrader.Cbi.MarketPosition dir,
            double qty,
            bool observed,
            string cause)
        {
            // Entry time: prefer the recorded entry time for this posKey, then the
            // fill-aligned clock, then wall-clock UTC.
            DateTime entry;
            if (!_positionEntryTimes.TryGetValue(posKey, out entry))
                entry = (_clock != null) ? _clock.FillAlignedTime : DateTime.UtcNow;

            var lc = new PositionLifecycle
            {
                LifecycleId    = Guid.NewGuid(),
                EntryTime      = entry,
                MaxQtySeen     = qty,
                OriginObserved = observed,
                Direction      = dir,
                PosKey         = posKey,
                // Scale-in state initialized at mint
                QtyAtLastScaleIn       = (int)qty,
                PostLastScaleInCloseQty = 0,
                MintedAt       = DateTime.UtcNow,
                // Latch this posKey's leg-inclusion decision. Read once at mint.
                Counts         = !_legCountsByPosKey.TryGetValue(posKey, out bool legCounts) || legCounts,
            };
            _lifecycles[posKey] = lc;

            // If the prior leg at this posKey is still retiring but already recorded, drop it.
            if (_retiringLifecycles.TryGetValue(posKey, out PositionLifecycle stale) && stale.Recorded)
                _retiringLifecycles.TryRemove(posKey, out _);

            NinjaScript.Log(string.Format(
                "[Lifecycle][M2] {0} posKey={1} dir={2} qty={3} observed={4} life={5:N} entry={6:HH:mm:ss.fff}",
                cause, posKey, dir, qty, observed, lc.LifecycleId, entry), NinjaTrader.Cbi.LogLevel.Information);
        }

        private void RetireLifecycle(string posKey, PositionLifecycle life, string cause)
        {
            _lifecycles.TryRemove(posKey, out _);
            NinjaScript.Log(string.Format(
                "[Lifecycle][M2] {0} posKey={1} dir={2} maxSeen={3} observed={4} life={5:N}",
                cause, posKey, life.Direction, life.MaxQtySeen, life.OriginObserved, life.LifecycleId), NinjaTrader.Cbi.LogLevel.Information);
        }

        /// <summary>
        /// Attempts to record a completed trade for this lifecycle.
        /// No-op unless ALL of:
        ///   1. Recorded is false  (prevents double-recording on Reversal and multi-fires)
        ///   2. IsRemoved is true
        ///   3. PostLastScaleInCloseQty has reached QtyAtLastScaleIn
        /// Sets Recorded=true before recording; the trade is then skipped for
        /// unobserved or non-counting lifecycles, or when engine/session are missing.
        /// </summary>
        private void TryRecordTrade(PositionLifecycle lc)
        {
            try
            {
                if (lc == null) return;
                if (lc.Recorded) return;                   // seal — no double-record
                if (!lc.IsRemoved) return;                  // defensive — caller is contract-bound
                // Returns without sealing, so a later attempt can still record. Example: scaled in
                // to 3 with 2 closed so far gives 2 < 3, so it waits.
                if (lc.PostLastScaleInCloseQty < lc.QtyAtLastScaleIn) return;

                // Sealed before the skip paths and the record itself, so a lifecycle is recorded
                // at most once even if a later step throws or returns early.
                lc.Recorded = true;

                // A null PosKey is handled as an empty key.
                string capturedPosKey = lc.PosKey ?? string.Empty;
                // Remove from retiring holding area.
                _retiringLifecycles.TryRemove(capturedPosKey, out _);

                // An unobserved lifecycle (OriginObserved=false) is a bootstrap
                // artifact with no legitimate PnL. Retire silently.
                if (!lc.OriginObserved)
                {
                    NinjaScript.Log(string.Format(
                        "[M4] RecordTrade SKIPPED {0} — OriginObserved=false (bootstrap ghost). AccumulatedPnl={1:F2}",
                        capturedPosKey, lc.AccumulatedPnl), NinjaTrader.Cbi.LogLevel.Information);
                    return;
                }

                // Representative-leg gate. Only the representative leg counts
                // toward this session's PSI/stats.
                if (!lc.Counts)
                {
                    NinjaScript.Log(string.Format(
                        "[M4] RecordTrade SKIPPED {0} — not the person's representative leg (copy-trader copy / practice account); the Guard book has it. AccumulatedPnl={1:F2}",
                        capturedPosKey, lc.AccumulatedPnl), NinjaTrader.Cbi.LogLevel.Information);
                    return;
                }

                // This return comes after sealing, so later attempts do not record this lifecycle
                // either.
                if (_engine == null || _currentSession == null) return;

                double pnl   = lc.AccumulatedPnl;
                // Zero PnL counts as not a win.
                bool   isWin = pnl > 0;
                // Hold time: from entry to the last closing fill; 0 when unknown.
                double holdSeconds = (lc.LastCloseFillTime > lc.EntryTime)
                    ? Math.Max(0, (lc.LastCloseFillTime - lc.EntryTime).TotalSeconds)
                    : 0;

                // Snapshot current PSI so the session record carries the PSI at time of record.
                double psiBefore = _engine.CurrentPsi;

                // Evidence vector scores computed at the time of this trade close.
                double scoreD1 = _engine.ScoreD1;
                double scoreD2 = _engine.ScoreD2;
                double scoreD3 = _engine.ScoreD3;
                double scoreD4 = _engine.ScoreD4;
                double scoreD5 = _engine.ScoreD5;
                double scoreD6 = _engine.ScoreD6;
                double scoreD7 = _engine.ScoreD7;

                // TradeTime for the session record: the last closing fill, else the
                // fill-aligned clock, else wall-clock UTC.
                DateTime tradeTime = (lc.LastCloseFillTime != default)
                    ? lc.LastCloseFillTime
                    : (_clock?.FillAlignedTime ?? DateTime.UtcNow);

                // posKey = "accountName::instrumentName"
                string instrumentName = lc.PosKey;
                string accountName = null;
                // LastIndexOf keeps an account name that contains "::" whole. Example:
                // "Sim101::ES" gives account "Sim101", instrument "ES". With no separator, the
                // whole key is the instrument and the account is null.
                int separator = instrumentName != null ? instrumentName.LastIndexOf("::", StringComparison.Ordinal) : -1;
                if (separator >= 0)
                {
                    accountName = instrumentName.Substring(0, separator);
                    instrumentName = instrumentName.Substring(separator + 2);
                }

                // MaxQtySeen is the peak size, truncated to int.
                _currentSession.RecordTrade(tradeTime, isWin, pnl, holdSeconds, psiBefore,
                    scoreD1, scoreD2, scoreD3, scoreD4, scoreD5, scoreD6, scoreD7,
                    (int)lc.MaxQtySeen, lc.Direction.ToString(), instrumentName, accountName);
                QueueSessionDetailSave(_currentSession);

                NinjaScript.Log(string.Format(
                    "[M4] RecordTrade (lifecycle-gate) {0} pnl={1:F2} isWin={2} hold={3:F0}s trades={4}",
                    capturedPosKey, pnl, isWin, holdSeconds, _currentSession.TotalTrades), NinjaTrader.Cbi.LogLevel.Information);

                double capturedPsi = psiBefore;
                DateTime capturedTime = tradeTime;
                var d = _uiDispatcher;
                if (d != null && !d.HasShutdownStarted && !d.HasShutdownFinished)
                {
                    try
                    {
                        // BeginInvoke can still throw if the dispatcher starts shutting down after
                        // the check; the HUD push is then dropped.
                        d.BeginInvoke(new Action(() => PushPsiToHud(capturedPsi, false, capturedTime)));
                    }
                    catch (InvalidOperationException) { }
                    catch (TaskCanceledException) { }
                }

                // Clean up parallel tracking dictionaries unless a new lifecycle
                // already occupies this posKey.
                if (!_lifecycles.ContainsKey(capturedPosKey))
                {
                    _positionDirections.TryRemove(capturedPosKey, out _);
                    _positionEntryTimes.TryRemove(capturedPosKey, out _);
                    _positionEntryPrices.TryRemove(capturedPosKey, out _);
                    _positionMinPnl.TryRemove(capturedPosKey, out _);
                }
            }
            catch (Exception ex)
            {
                LogMonitorException(nameof(TryRecordTrade), ex);
            }
        }

        // ====================================================================
        // Durable session-detail save queue
        // ====================================================================

        /// <summary>
        /// Snapshots the session and schedules a background write. Snapshots
        /// are coalesced by session date when drained, so only the latest data
        /// hits disk.
        /// </summary>
        private void QueueSessionDetailSave(SessionData session)
        {
            if (session == null) return;
            // Once shutdown starts, new trades are not saved.
            if (Volatile.Read(ref _isShuttingDown) != 0) return;

            // The snapshot is built here on the calling thread, and the worker only writes what
            // was built.
            var snap = SessionDetailStore.BuildSnapshot(session);
            if (snap == null) return;

            _pendingSaves.Enqueue((session.Date, snap));

            // The item is enqueued before the flag check, so a worker already draining either
            // picks it up or its finally block sees it. Only one worker runs at a time.
            if (Interlocked.CompareExchange(ref _saveWorkerRunning, 1, 0) == 0)
            {
                ThreadPool.QueueUserWorkItem(_ => DrainSaveQueue());
            }
        }

        /// <summary>
        /// Drains the pending saves queue on a ThreadPool worker. Each item
        /// writes to its own date-indexed file.
        /// </summary>
        private void DrainSaveQueue()
        {
            try
            {
                // Drain and dedupe: keep the latest snapshot per session date
                var latestByDate = new Dictionary<DateTime, SessionDetail>();
                // The queue is FIFO, so a later snapshot for the same date overwrites an earlier
                // one. Example: three trades on one date within one drain give one write.
                while (_pendingSaves.TryDequeue(out var item))
                {
                    latestByDate[item.Item1] = item.Item2;
                }
                foreach (var kv in latestByDate)
                {
                    SessionDetailStore.SaveDetail(kv.Key, kv.Value, LogWarning);
                }
            }
            catch (Exception ex)
            {
                // Snapshots already dequeued but not yet written when a save throws are not queued
                // again.
                LogWarning("[TradeMonitor] Session detail save queue: " + ex.Message);
            }
            finally
            {
                // The running flag is cleared before the queue is checked again. An item enqueued
                // after the drain loop finished, while the flag was still 1, started no worker, so
                // this check is what gets it written.
                Interlocked.Exchange(ref _saveWorkerRunning, 0);
                // Newly-queued items may have arrived during drain; restart if so.
                if (Volatile.Read(ref _isShuttingDown) == 0 && !_pendingSaves.IsEmpty)
                {
                    if (Interlocked.CompareExchange(ref _saveWorkerRunning, 1, 0) == 0)
                    {
                        ThreadPool.QueueUserWorkItem(_ => DrainSaveQueue());
                    }
                }
            }
        }

        // ====================================================================
        // Account.PositionUpdate event handler.
        // ====================================================================

        /// <summary>
        /// Handles Account.PositionUpdate edges. Routes into ProcessLifecycleEdge
        /// for per-position lifecycle mint/update/retire/record.
        /// </summary>
        private void OnPositionUpdate(object sender, NinjaTrader.Cbi.PositionEventArgs e)
        {
            if (e?.Position == null || e.Position.Instrument?.MasterInstrument == null) return;
            if (!_monitoringEnabled) return;
            // Ignore events not raised by an account
            if (!(sender is NinjaTrader.Cbi.Account acct)) return;
            // The key TryRecordTrade later splits into account and instrument.
            string posKey = PositionKey(acct.Name, e.Position.Instrument.MasterInstrument.Name);

            if (CallbackRecorder.Enabled)
            {
                double prevQty;
                // The quantity before this event, or 0 when this posKey has none.
                double qBefore = _positionQuantities.TryGetValue(posKey, out prevQty) ? prevQty : 0.0;
                CallbackRecorder.RawPosition(
                    _clock.IsOnMainThread,
                    TradingClock.InferMode(acct).ToString(),
                    NinjaTrader.Core.Globals.Now,
                    e.Operation.ToString(),
                    acct.Name,
                    e.Position.Instrument.MasterInstrument.Name,
                    e.MarketPosition.ToString(),
                    e.Quantity,
                    e.AveragePrice,
                    qBefore);
            }

            // Exceptions are logged here so they do not escape into the platform's event callback.
            try { ProcessLifecycleEdge(posKey, acct, e); }
            catch (Exception ex) { LogMonitorException(nameof(OnPositionUpdate) + " (M2 lifecycle)", ex); }
        }

        // ── Main PSI heartbeat timer ──────────────────────────────────────────
        // System.Timers.Timer fires on a ThreadPool thread; marshal to the UI dispatcher.

        private void OnPsiPollTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (!_monitoringEnabled) return;
            var d = _uiDispatcher;
            if (d == null) return;
            // Nothing is posted once the dispatcher is shutting down.
            if (d.HasShutdownStarted || d.HasShutdownFinished) return;
            try
            {
                d.BeginInvoke(new Action(PsiPollTick_OnUiThread));
            }
            catch (Exception ex) { LogMonitorException(nameof(OnPsiPollTimerElapsed) + " (marshal)", ex); }
        }

        private void PsiPollTick_OnUiThread()
        {
            try
            {
                if (!_monitoringEnabled) return;

                // Open positions are read from the _positionDirections shadow, not from
                // _lifecycles; the parity log compares the two.
                bool hasOpenPositionsNow =
                    _positionDirections.Any(kv => kv.Value != MarketPosition.Flat);
                TradingMode pollMode = _clock.Mode;
                // Simulation is treated like Playback here.
                bool   pollIsReplay = pollMode == TradingMode.Playback || pollMode == TradingMode.Simulation;
                // Fires only on the poll where positions go from open to flat.
                if (pollIsReplay && _prevPollHadOpenPosition && !hasOpenPositionsNow)
                {
                    // Non-live mode — position went flat; re-anchor the engine clock
                    // to the wall-clock domain.
                    NinjaScript.Log("[TradeMonitor] Non-live open→flat: re-anchoring engine clock to wall-clock domain.", NinjaTrader.Cbi.LogLevel.Information);
                    _engine.ResetClockAnchor();
                }
                // Updated before the early returns below, so the open-to-flat edge is measured
                // between consecutive polls even when a tick is paused.
                _prevPollHadOpenPosition = hasOpenPositionsNow;

                // In replay modes, position state is invalid until the first fill is applied.
                if (pollIsReplay && _clock.LastFillPlatformTime == DateTime.MinValue)
                {
                    PushPsiToHud(_engine.CurrentPsi, false, PsiNow);
                    return;
                }

                bool isDisconnecting = IsDisconnectPauseActive();
                if (isDisconnecting)
                {
                    PushPsiToHud(_engine.CurrentPsi, false, PsiNow);
                    return;
                }

                // Build the position snapshot list and hand it to the engine, which
                // returns the PSI and whether any position is naked.
                DateTime pollTime = pollIsReplay ? _clock.FillAlignedTime : PsiNow;
                var snapshots = BuildPositionSnapshots(pollTime);
                double polledPsi = _engine.PollPositions(snapshots, pollTime, out bool hasNakedPosition);

                // ── Max daily loss forced breach — gated by profile.MaxDailyLossUsd > 0 ──
                if (_profile != null && _profile.MaxDailyLossUsd > 0.0)
                {
                    double sessionNet = _engine.SessionNetPnl;
                    // Latched so the breach is marked once per crossing. Example: with a limit of
                    // 500, net -500 fires; it re-arms only when net rises above -500, e.g.
                    // -499.99.
                    if (!_dailyLossBreachFired && sessionNet <= -_profile.MaxDailyLossUsd)
                    {
                        _dailyLossBreachFired = true;
                        _engine.MarkMaxDailyLossBreach(pollTime);
                        // The engine's PSI after marking the breach replaces the poll result for
                        // the recorder and HUD.
                        polledPsi = _engine.CurrentPsi;   // overwrite with forced breach value
                    }
                    else if (_dailyLossBreachFired && sessionNet > -_profile.MaxDailyLossUsd)
                    {
                        _dailyLossBreachFired = false;   // clear once restored above threshold
                    }
                }

                // Recorder tap: evidence vector read from the same engine state that
                // produced the PSI.
                if (CallbackRecorder.Enabled)
                {
                    double[] ev = _engine != null
                        ? new double[] { _engine.EvidenceD1, _engine.EvidenceD2, _engine.EvidenceD3,
                                         _engine.EvidenceD4, _engine.EvidenceD5, _engine.EvidenceD6, _engine.EvidenceD7 }
                        : null;
                    CallbackRecorder.EnginePoll(
                        _clock.IsOnMainThread,
                        _clock.Mode.ToString(),
                        NinjaTrader.Core.Globals.Now,
                        pollTime,
                        polledPsi,
                        hasNakedPosition,
                        snapshots,
                        ev);
                }

                // Baseline polls suspended while recording is suspended.
                // PSI is still computed — only the baseline counters are frozen.
                if (!_baselineRecordingSuspended)
                {
                    // These counters freeze while recording is suspended, but the naked check
                    // below still runs.
                    _baseline.TotalPositionPolls++;
                    if (hasNakedPosition)
                        _baseline.NakedPositionCount++;
                }

                if (hasNakedPosition)
                {
                    if (_nakedSinceTime == DateTime.MinValue)
                        _nakedSinceTime = pollTime;

                    // Grace period configured via StrategyProfile.NoStopGraceSeconds.
                    int graceSeconds = _profile != null ? Math.Max(0, _profile.NoStopGraceSeconds) : 20;
                    double elapsed = (pollTime - _nakedSinceTime).TotalSeconds;
                    // After the grace period, the detection count and the alert repeat on every
                    // poll while the position stays naked. Example: grace 20 s, naked from
                    // 10:00:00, so the first alert comes on the poll at or after 10:00:20.
                    if (elapsed >= graceSeconds)
                    {
                        _currentSession.IncrementNakedPositionDetections();
                        FireNakedPositionAlert();
                    }
                }
                else
                {
                    // Any poll without a naked position restarts the grace period.
                    _nakedSinceTime = DateTime.MinValue;
                }

                PushPsiToHud(polledPsi, false, pollTime);
            }
            catch (Exception ex) { LogMonitorException(nameof(PsiPollTick_OnUiThread), ex); }
        }

        // ── Admin surface heartbeat timer ─────────────────────────────────────
        // Baseline-suspend badge label, _hubWindow.UpdateSessionData.
        // Marshals overlay/hub writes to the UI dispatcher.

        private void OnAdminTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (!_monitoringEnabled) return;
            var d = _uiDispatcher;
            if (d == null) return;
            if (d.HasShutdownStarted || d.HasShutdownFinished) return;
            try
            {
                d.BeginInvoke(new Action(AdminTick_OnUiThread));
            }
            catch (Exception ex) { LogMonitorException(nameof(OnAdminTimerElapsed) + " (marshal)", ex); }
        }

        private void AdminTick_OnUiThread()
        {
            try
            {
                if (!_monitoringEnabled) return;
                var prevSuspendReason = _baselineSuspendReason;
                // The badge is pushed only when the suspend reason changes.
                RefreshBaselineSuspendStatus();
                if (_baselineSuspendReason != prevSuspendReason)
                {
                    var hudBadge = GetHudBadgeText();
                    _overlayWindow?.UpdateBaselineStatus(hudBadge);
                }
                _hubWindow?.UpdateSessionData(_currentSession);   // no-op when the hub is not open

                EmitLifecycleParityLog();
            }
            catch (Exception ex) { LogMonitorException(nameof(AdminTick_OnUiThread), ex); }
        }

        /// <summary>
        /// Instrumentation helper — emits one "[Lifecycle][M3] parity" line per
        /// admin tick. Compares the lifecycle repository against the
        /// _positionDirections shadow and logs a warning with the differing keys
        /// when they do not match.
        /// </summary>
        private void EmitLifecycleParityLog()
        {
            int lifeCount    = _lifecycles.Count;
            int observedCount = _lifecycles.Values.Count(l => l.OriginObserved);
            int bootstrapGhostCount = lifeCount - observedCount;

            int shadowCount =
                _positionDirections.Count(kv => kv.Value != MarketPosition.Flat);

            var lifeKeys   = new HashSet<string>(_lifecycles.Keys);
            var shadowKeys = new HashSet<string>(
                _positionDirections
                   .Where(kv => kv.Value != MarketPosition.Flat)
                   .Select(kv => kv.Key));

            var onlyInLife   = lifeKeys.Except(shadowKeys).ToList();
            var onlyInShadow = shadowKeys.Except(lifeKeys).ToList();

            bool match = onlyInLife.Count == 0 && onlyInShadow.Count == 0 && lifeCount == shadowCount;

            int retiringCount = _retiringLifecycles.Count;
            // A null entry counts as not observed.
            int retiringObserved = _retiringLifecycles.Count(kv => kv.Value?.OriginObserved == true);

            // Nothing is logged when the maps agree and no lifecycle is live or retiring.
            if (match && lifeCount == 0 && retiringCount == 0) return; // nothing to log, fast path

            string tail = String.Format(
                "[Lifecycle][M3] parity life={0} (obs={1}, orphan={2})  shadow={3}  match={4}  bridge={5}/{6}",
                lifeCount, observedCount, bootstrapGhostCount, shadowCount, match, retiringObserved, retiringCount);

            if (match)
            {
                NinjaScript.Log(tail, NinjaTrader.Cbi.LogLevel.Information);
                return;
            }

            string diff = "";
            if (onlyInLife.Count > 0)   diff += "  onlyInLife=[" + String.Join(",", onlyInLife) + "]";
            if (onlyInShadow.Count > 0) diff += "  onlyInShadow=[" + String.Join(",", onlyInShadow) + "]";
            NinjaScript.Log(string.Concat(tail, diff), NinjaTrader.Cbi.LogLevel.Warning);
        }

        // ── Integrity heartbeat timer ─────────────────────────────────────────
        // This handler is the thin marshal trigger for IntegrityTick_OnUiThread.

        private void OnIntegrityTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (!_monitoringEnabled) return;
            var d = _uiDispatcher;
            if (d == null) return;
            if (d.HasShutdownStarted || d.HasShutdownFinished) return;
            try
            {
                d.BeginInvoke(new Action(IntegrityTick_OnUiThread));
            }
            catch (Exception ex) { LogMonitorException(nameof(OnIntegrityTimerElapsed) + " (marshal)", ex); }
        }
    }
}
#endregion
