/*
 * Handles each execution NinjaTrader reports for an account. It drops unusable and excluded fills,
 * then passes each fill to the guard runtime for the account's trading mode, which can reject it
 * as a duplicate or correction or ask for seals, trims and warnings. Next it suspends or resumes
 * baseline recording by mode, resets state on a playback rewind and archives the session when the
 * fill's anchor date changes. It then rebuilds the prior position direction from the lifecycle
 * books and the broker's positions, and classifies the fill as an entry, a partial exit, a full
 * exit or a reversal. From that it updates the account|instrument dictionaries, feeds the engine,
 * baseline, session record and HUD, and clears per-position state last, once a book fully closes.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class DormeVel : AddOnBase
    {
        // ===== Execution handling =====
        private void OnExecutionUpdate(object sender, ExecutionEventArgs e)
        {
            // The whole body sits in one try, so an exception from any step is logged through
            // LogMonitorException and the rest of that fill's processing is skipped.
            try
            {
                // Sender is the account this execution arrived through.
                // PSI, line state and baselines are keyed by account NAME, not by the connection object.
                if (e == null || e.Execution == null) return;
                // This is the UTC receipt time, used only in the guard's fill fact; holds, session
                // dates and rewind checks all use the platform's fill.Time.
                var execTime = DateTime.UtcNow;
                var fill = e.Execution;
                if (fill.Instrument == null || fill.Instrument.MasterInstrument == null) return;

                var instrument = fill.Instrument.MasterInstrument.Name;
                // The sender account wins over the fill's own account, and the name falls back to
                // "Unknown", so posKey always has an account part.
                var account = sender as Account ?? fill.Account;
                var standardAccountName = account?.Name ?? fill.Account?.Name ?? "Unknown";
                // Every per-position dictionary and lifecycle book below is keyed by this value,
                // so the same instrument on two accounts is tracked as two positions.
                var posKey = PositionKey(standardAccountName, instrument);
                // The mode chosen here picks the guard runtime, decides whether baseline recording
                // is suspended and decides how a playback rewind is handled.
                var mode = TradingClock.InferMode(account);

                // Context probes — identity facts ride on the event, never stop it.
                if (CallbackRecorder.Enabled)
                {
                    // Tracked direction and quantity are read before this fill changes them, so
                    // the recorder sees the pre-fill state: "none" and 0.0 when the key is absent.
                    var dbgPrePos = _positionDirections.TryGetValue(posKey, out var dbgPreDir) ? dbgPreDir.ToString() : "none";
                    var dbgPreQty = _positionQuantities.TryGetValue(posKey, out var dbgQty) ? dbgQty : 0.0;
                    CallbackRecorder.RawExecution(
                        _clock.IsOnMainThread,
                        mode.ToString(),
                        NinjaTrader.Core.Globals.Now,
                        e.Time,
                        (fill.Order != null) ? fill.Order.Time : DateTime.MinValue,
                        standardAccountName,
                        instrument,
                        e.MarketPosition.ToString(),
                        e.Quantity,
                        e.Price,
                        (fill.Order != null) ? fill.Order.OrderAction.ToString() : null,
                        (fill.Order != null) ? fill.Order.OrderState.ToString() : null,
                        (fill.Order != null) ? fill.Order.OrderType.ToString() : null,
                        fill.Order?.Name,
                        fill.Order?.FromEntrySignal,
                        dbgPrePos,
                        dbgPreQty,
                        e.ExecutionId,
                        NtOrderId(fill.Order, e.OrderId),
                        IsPracticeAccount(account),
                        e.Operation.ToString(),
                        e.IsSod,
                        _instanceId);
                    // Each optional property read sits in its own empty catch, so a failing read
                    // leaves null and the classification still runs.
                    string connOpt = null;
                    try { connOpt = account?.Connection?.Options?.Name; } catch { }
                    string acctDisplay = null;
                    try { acctDisplay = account?.DisplayName; } catch { }
                    // cheap string heuristic (vendor names a simulated account: Sim101/Playback101/Replay); no IO.
                    var cls = AccountClassifier.Classify(standardAccountName, acctDisplay, connOpt,
                        mode == TradingMode.Simulation);
                    CallbackRecorder.AccountContext(mode.ToString(), cls.Class, cls.Vendor,
                        _profile?.AccountType ?? "unspecified");
                }

                // When the licensee deselects "copied" (copier-delivered) strategy scope, drop fills NT8
                // attributed to an automated entry signal. Filter-only: never halts/flattens.
                if (_profile?.ExcludeStrategyOrders == true
                    && !string.IsNullOrEmpty(fill.Order?.FromEntrySignal))
                {
                    // Returning here comes before guard ingestion, so an excluded strategy fill
                    // reaches neither the guard book, the engine nor the position dictionaries.
                    NinjaScript.Log(string.Format("[TradeMonitor] R5 skip strategy-owned fill {0} qty={1} signal={2}",
                        instrument, e.Quantity, fill.Order.FromEntrySignal), LogLevel.Information);
                    return;
                }

                // ---- Account classification (the fill's ACCOUNT decides) ----
                var bootstrap = e.IsSod || account == null || fill.Order == null || !IsPostBootstrap(account)
                    || (mode != TradingMode.Playback && _clock.IsPlaybackRewind(e.Time, PlaybackRewindToleranceMinutes));
                // The bootstrap flag above covers start-of-day, account-less, order-less and
                // pre-bootstrap fills, plus rewound fills outside Playback. In Playback a rewind
                // resets the replay runtime before the guard sees the fill.
                if (mode == TradingMode.Playback && _clock.IsPlaybackRewind(e.Time, PlaybackRewindToleranceMinutes)) ResetReplayRuntime("replay rewind");

                // ---- Guard engine ----
                var guardRuntime = RuntimeFor(mode);
                // With no guard runtime, the default result has FeedPsi and LegIsAnchor set and
                // every other flag at its default, so the fill flows on to the engine as an anchor
                // leg.
                IngestResult ingest;
                if (guardRuntime == null)
                {
                    // no license reached this account (or monitoring off): historical behavior unchanged.
                    ingest = new IngestResult { FeedPsi = true, LegIsAnchor = true };
                }
                else
                {
                    // The net position before the fill and the bootstrap flag go into the fill
                    // fact, and the guard's verdict steers everything that follows.
                    var netBefore = NetBeforeForUnknownPosition(guardRuntime, account, fill, posKey, e);
                    ingest = guardRuntime.OnFill(BuildFillFact(e, fill, standardAccountName, execTime, bootstrap, account, netBefore));
                }
                // Duplicate or corrected fills return here, before the monitoring switch, so they
                // never update the engine, the baseline or the tracked positions.
                if (ingest.Duplicate || ingest.Corrected)
                {
                    NinjaScript.Log(string.Format("[Guard] {0} fill ignored ({1}) {2} {3}@{4} op={5} sod={6} exec={7}",
                        ingest.Duplicate ? "Duplicate" : "Corrected", posKey,
                        e.MarketPosition, e.Quantity, e.Price, e.Operation, e.IsSod, e.ExecutionId), LogLevel.Information);
                    return;
                }
                // When FeedPsi is false, position tracking below still runs, but the engine,
                // baseline, session entries and HUD skip the fill, as the log suffix notes.
                bool feedPsi = ingest.FeedPsi;

                // Guard ingestion above runs even with monitoring off; every step after this one
                // requires it.
                if (!_monitoringEnabled) return;

                // The leg is open but the flatten we sent never landed within the seal window.
                // Flatten it now; otherwise close any excess opened against today's direction.
                if (ingest.SealLeg && ingest.LegIsAnchor && _licenseManager.HasGuard)
                    SealSlippedLeg(fill, posKey);
                else if (ingest.DirectionTrimQty > 0 && !ingest.DirectionTrimByCopier && _licenseManager.HasGuard)
                    CloseDirectionExcess(fill, posKey, ingest.DirectionTrimQty);
                // A copier delivered the excess: nothing is closed here, the popup tells the trader to check
                // the copy account.
                if (ingest.DirectionTrimQty > 0 && ingest.DirectionTrimByCopier && _licenseManager.HasGuard)
                    ToastDirection("A copied order opened " + ingest.DirectionTrimQty + " against today's direction " +
                        "on account " + standardAccountName + ". Guard closes the master account; your trade copier " +
                        "should copy that close. Check " + standardAccountName + " - if the contracts are still open, " +
                        "close them yourself.", "Meridian Guard - Check Copy Account");
                // All three guard actions and both popups also require HasGuard, so without it the
                // guard result is only used to filter and flag the fill.
                if (ingest.DirectionUnclear && _licenseManager.HasGuard)
                    ToastDirection("A fill opened a position against today's direction that Guard can't account for " +
                        "(an order it never saw, or the numbers don't match). Guard left it alone - check your position.",
                        "Meridian Guard - Check Position");
                // A disconnect pause stops processing after the guard has acted but before mode,
                // baseline and position updates, so fills during the pause leave the tracked
                // positions untouched.
                if (IsDisconnectPauseActive()) return;

                _clock.UpdateMode(mode);
                // A non-null value suspends baseline recording. For example, a Sim fill followed
                // by a live-account fill flips the flag from suspended to resumed.
                var effectiveMode = mode == TradingMode.Simulation ? "SIM"
                                  : mode == TradingMode.Playback ? "PLAYBACK"
                                  : (_profile != null && _profile.IsTestModeActive) ? "TEST" : null;
                var wasSuspended = _baselineRecordingSuspended;
                var previousReason = _baselineSuspendReason;
                _baselineRecordingSuspended = effectiveMode != null;
                _baselineSuspendReason = effectiveMode;
                // The log and badge refresh fire only when the flag or the reason changes, so a
                // run of Sim fills logs once.
                if (_baselineRecordingSuspended != wasSuspended || effectiveMode != previousReason)
                {
                    NinjaScript.Log(_baselineRecordingSuspended
                        ? "[TradeMonitor] Baseline recording SUSPENDED — " + effectiveMode + " (" + standardAccountName + ")."
                        : "[TradeMonitor] Baseline recording RESUMED — live account detected.", LogLevel.Information);
                    // The badge text is built on this thread and only the overlay call is
                    // marshalled to the UI dispatcher; the overlay may be null there.
                    var hudBadge = GetHudBadgeText();
                    Application.Current?.Dispatcher.InvokeAsync(() =>
                        _overlayWindow?.UpdateBaselineStatus(hudBadge));
                }
                // The desync repair gate is cleared by every fill that gets this far, not only by
                // rewinds.
                _desyncRepairGate.Clear();
                if (mode == TradingMode.Playback && _clock.IsPlaybackRewind(fill.Time, PlaybackRewindToleranceMinutes))
                    NinjaScript.Log("[TradeMonitor] Playback rewind detected (fill " + fill.Time.ToString("HH:mm:ss") + " < last " + _clock.LastFillPlatformTime.ToString("HH:mm:ss") + ") — resetting session state.", LogLevel.Warning);

                // Playback rewind → clean slate.
                if (mode == TradingMode.Playback && _clock.IsPlaybackRewind(fill.Time, PlaybackRewindToleranceMinutes))
                {
                    // rewind is a review action: carried positions/state are meaningless vs the scrub point.
                    _positionDirections.Clear(); _positionEntryPrices.Clear(); _positionEntryTimes.Clear();
                    _positionQuantities.Clear(); _positionMinPnl.Clear(); _lifecycles.Clear();
                    _retiringLifecycles.Clear();
                    _legCountsByPosKey.Clear();
                    _lastRoundTripCloseTime = DateTime.MinValue;
                    _partialCloseGate.Clear();
                    _desyncRepairGate.Clear();
                    _nakedSinceTime = DateTime.MinValue;
                    _clock.ClearFillAnchor();
                    _prevPollHadOpenPosition = false;
                    // Setting the last session date to MinValue makes the session-boundary block
                    // below take its first-session path on this same fill: it stamps the date and
                    // archives nothing.
                    _lastSessionDate = DateTime.MinValue;
                    var rewindPsi = _engine.CurrentPsi;
                    // The engine restarts its session from its current PSI, so the PSI level
                    // survives the scrub while the per-session engine state is dropped.
                    _engine.StartNewSession(rewindPsi, null);
                    ResetCommitAttributionTracking();
                    if (!_baselineRecordingSuspended)
                        _baseline.StartNewSession(rewindPsi, LogWarning);
                    _currentSession = new SessionData { Date = DateTime.MinValue, PrevFinalPsi = rewindPsi };
                    _dailyLossBreachFired = false;
                }
                else if (_clock.IsPlaybackRewind(fill.Time, PlaybackRewindToleranceMinutes))
                {
                    // A fill time earlier than the last anchor outside Playback only stamps the
                    // time of the historical replay; no tracked state is cleared.
                    _lastHistoricalReplayUtc = DateTime.UtcNow;
                }

                // The previous anchor time must be read before RecordFillAnchor overwrites it,
                // because the overnight gap below is measured from it.
                var prevFillTime = _clock.LastFillPlatformTime;
                _clock.RecordFillAnchor(fill.Time);

                // Session boundary: FULL rollover at first fill after session end
                {
                    // The session changes when this anchor date differs from the last one seen,
                    // not at a fixed clock time, so the roll happens at the first fill of the new
                    // session.
                    var anchorDate = GetSessionAnchorDate(fill.Time);
                    if (anchorDate != _lastSessionDate)
                    {
                        // The first session seen only stamps its date; later date changes run the
                        // full archive and roll.
                        if (_lastSessionDate != DateTime.MinValue)
                        {
                            // vs-baseline summary at the session roll (archived session, pre-reset engine state)
                            try { NinjaScript.Log(_engine.BuildSessionSummary(), LogLevel.Information); } catch { }
                            // Flush any still-open pressure run at the last fill time BEFORE archiving.
                            _currentSession.Flush(fill.Time);
                            // The finished session is appended to history and queued for a detail
                            // save before it is replaced, while the engine still holds the
                            // pre-reset state.
                            var archived = _currentSession;
                            _historyStore?.Append(archived.ToHistoryEntry(), LogWarning);
                            QueueSessionDetailSave(archived);
                            // The recorder roll sits in an empty catch, so a failure there cannot
                            // stop the session roll.
                            try { CallbackRecorder.Roll(Thread.CurrentThread.ManagedThreadId); } catch { }
                            // ---- SESSION ROLL ----
                            _currentSession = new SessionData { Date = anchorDate, PrevFinalPsi = archived.LastFillPsi, PrevAlerts = archived.AlertsFired };
                            // Alert tracking for the new session restarts at Stable, PSI 100.0 and
                            // no alert time; carried values are cleared.
                            _prevAlertZone = PsiZone.Stable; _lastNotifPsi = 100.0; _lastAlertCountUtc = DateTime.MinValue;
                            Application.Current?.Dispatcher.InvokeAsync(() =>
                            {
                                // The hub opens on the Session page only if the archived session
                                // recorded at least one PSI history row.
                                if (archived.PsiHistory.Count > 0)
                                    ShowOrActivateHub(HubPage.Session);
                            });
                            // The baseline session starts from the engine PSI before the overnight
                            // decay below is applied.
                            var newBasePsi = _engine.CurrentPsi;
                            if (!_baselineRecordingSuspended)
                                _baseline.StartNewSession(newBasePsi, LogWarning);
                            // For example, a last fill at 15:55 and this fill at 09:31 the next
                            // day give 17.6 hours of decay. With no earlier fill, the configured
                            // estimate is used; a negative gap is clamped to 0.
                            var overnightHours = (prevFillTime == DateTime.MinValue)
                                ? _engine.Config.OvernightEstimatedHours
                                : Math.Max(0, (fill.Time - prevFillTime).TotalHours);
                            _engine.ApplyOvernightDecay(overnightHours);
                            // The daily-loss flag is re-armed so the breach can fire again in the
                            // new session.
                            _dailyLossBreachFired = false;
                            // HUD session-high/low must not seed from yesterday's final PSI
                            _uiDispatcher.BeginInvoke((Action)(() => _overlayWindow?.ResetHudSession()));
                        }
                        else
                        {
                            _currentSession.SetSessionDate(anchorDate);
                        }
                        _lastSessionDate = anchorDate;
                    }
                }

                // Determine position state before this execution.
                // Lifecycle books are keyed by account|instrument.
                var retiring = default(PositionLifecycle);
                // The retiring book's direction wins over the current book's, and Flat applies
                // when neither exists. The position dictionaries are not consulted for prevDir.
                _retiringLifecycles.TryGetValue(posKey, out retiring);
                var current = default(PositionLifecycle);
                _lifecycles.TryGetValue(posKey, out current);
                var prevDir = MarketPosition.Flat;
                if (retiring != null) prevDir = retiring.Direction;
                else if (current != null) prevDir = current.Direction;
                var reconciledFlat = false;
                // Broker reconciliation runs only when no book shows a position and the fill has a
                // side. For example, with the broker long 2 and nothing tracked, a sell fill
                // becomes an exit with prevDir Long and quantity 2.
                if (prevDir == MarketPosition.Flat && retiring == null && fill.Order?.Account != null
                    && (fill.MarketPosition == MarketPosition.Short || fill.MarketPosition == MarketPosition.Long))
                {
                    try
                    {
                        // The first broker position on the same master instrument with the
                        // opposite side is adopted; entry price and time are kept if already
                        // tracked. On an exception the fill stays an entry.
                        foreach (var pos in fill.Order.Account.Positions)
                        {
                            if (pos.Instrument?.MasterInstrument == fill.Order.Instrument?.MasterInstrument
                                && pos.MarketPosition != MarketPosition.Flat
                                && ((pos.MarketPosition == MarketPosition.Long && fill.MarketPosition == MarketPosition.Short)
                                 || (pos.MarketPosition == MarketPosition.Short && fill.MarketPosition == MarketPosition.Long)))
                            {
                                NinjaScript.Log(string.Format(
                                    "[TradeMonitor] NT8 reconcile: trackedDir=Flat but NT8 has {0} {1} {2} — treating fill as close.",
                                    pos.MarketPosition, pos.Quantity, instrument), LogLevel.Warning);
                                reconciledFlat = true;
                                prevDir = pos.MarketPosition;
                                _positionDirections[posKey] = prevDir;
                                NinjaScript.Log(string.Format(
                                    "[TradeMonitor] DIRSET {0}={1} [site=NT8reconcile fill={2}]",
                                    posKey, prevDir, fill.Time.ToString("HH:mm:ss.fff")), LogLevel.Information);
                                _positionQuantities[posKey] = pos.Quantity;
                                if (!_positionEntryPrices.ContainsKey(posKey))
                                    _positionEntryPrices[posKey] = pos.AveragePrice;
                                if (!_positionEntryTimes.ContainsKey(posKey))
                                    _positionEntryTimes[posKey] = fill.Time;
                                break;
                            }
                        }
                    }
                    catch (Exception ex) { LogMonitorException("NT8 reconcile (position scan)", ex); }
                }
                // A fill on the same side as prevDir is a scale-in and counts as an entry, just
                // like any fill taken while flat.
                var isExit = prevDir != MarketPosition.Flat &&
                    ((prevDir == MarketPosition.Long && fill.MarketPosition == MarketPosition.Short)
                    || (prevDir == MarketPosition.Short && fill.MarketPosition == MarketPosition.Long));

                // A retiring book closing while the current book runs the other way is a reversal:
                // only the retiring book's still-open quantity is the exit.
                var reversal = false;
                // Outside a reversal, the whole fill quantity is the exit.
                double exitQty = fill.Quantity;
                // A reversal is a retiring book closing while the current book runs the other way.
                // Only the retiring book's still-open quantity counts as the exit. For example, with
                // 2 long retiring and a 5-lot sell, exitQty is 2.
                if (isExit && retiring != null && current != null && current.Direction != retiring.Direction)
                {
                    reversal = true;
                    // The remaining open quantity is the quantity at the last scale-in minus what
                    // has closed since then.
                    exitQty = retiring.QtyAtLastScaleIn - retiring.PostLastScaleInCloseQty;
                }

                double holdSeconds = 0;
                if (isExit)
                {
                    // Hold time prefers the tracked entry time, then the retiring book's, then the
                    // current book's, and is clamped at 0; entries keep a hold of 0.
                    if (_positionEntryTimes.TryGetValue(posKey, out var holdEntryTime))
                        holdSeconds = Math.Max(0, (fill.Time - holdEntryTime).TotalSeconds);
                    else if (retiring != null)
                        holdSeconds = Math.Max(0, (fill.Time - retiring.EntryTime).TotalSeconds);
                    else if (current != null)
                        holdSeconds = Math.Max(0, (fill.Time - current.EntryTime).TotalSeconds);
                }
                else
                {
                    // Record first entry time.
                    if (prevDir == MarketPosition.Flat)
                        _positionEntryTimes[posKey] = fill.Time;
                    else
                        _positionEntryTimes.TryAdd(posKey, fill.Time);
                    // The book's entry time is reset only for an entry from flat; a scale-in keeps
                    // the original time, and TryAdd above keeps the earliest tracked time.
                    if (current != null && prevDir == MarketPosition.Flat)
                        current.EntryTime = fill.Time;
                    var nt8PositionExists = false;
                    try
                    {
                        // The broker's position for this exact Instrument sets the entry price to
                        // its average price and the direction to its side, and the fill quantity
                        // is added to the tracked quantity.
                        foreach (var pos in fill.Account.Positions)
                        {
                            if (pos.Instrument == fill.Instrument && pos.MarketPosition != MarketPosition.Flat)
                            {
                                _positionEntryPrices[posKey] = pos.AveragePrice;
                                _positionDirections[posKey] = pos.MarketPosition;
                                NinjaScript.Log(string.Format(
                                    "[TradeMonitor] DIRSET {0}={1} [site=posFound qty={2} fill={3}]",
                                    posKey, pos.MarketPosition, pos.Quantity, fill.Time.ToString("HH:mm:ss.fff")), LogLevel.Information);
                                _positionQuantities.AddOrUpdate(posKey, fill.Quantity, (k, old) => old + fill.Quantity);
                                nt8PositionExists = true;
                                break;
                            }
                        }
                    }
                    catch (Exception ex) { LogMonitorException("Position sync after entry fill", ex); }
                    // With no open broker position, the fill's own side is used, its quantity
                    // accumulates and the first fill price is kept as the entry price.
                    if (!nt8PositionExists)
                    {
                        _positionDirections[posKey] = fill.MarketPosition;
                        NinjaScript.Log(string.Format(
                            "[TradeMonitor] DIRSET {0}={1} [site=fallback(no-pos) fillAction={2} fill={3}]",
                            posKey, fill.MarketPosition, fill.Order?.OrderAction, fill.Time.ToString("HH:mm:ss.fff")), LogLevel.Information);
                        _positionQuantities.AddOrUpdate(posKey, fill.Quantity, (k, old) => old + fill.Quantity);
                        _positionEntryPrices.TryAdd(posKey, fill.Price);
                    }
                }

                // Side of the lifecycle THIS fill touches. Entries use the fill's side; exits use the
                // direction BEFORE the execution.
                int fillSign = 0;
                // For example, selling out of a long gives +1 and buying to open a short gives -1.
                if (!isExit)
                {
                    if (fill.MarketPosition == MarketPosition.Long) fillSign = 1;
                    else if (fill.MarketPosition == MarketPosition.Short) fillSign = -1;
                }
                else if (prevDir == MarketPosition.Long) fillSign = 1;
                else if (prevDir == MarketPosition.Short) fillSign = -1;

                // Compute per-trade P&L for loss tracking and net exit candidates.
                double tradePnl = 0;
                double fillQty = fill.Quantity;
                // P&L uses exitQty, so a reversal counts only the closed part. For example, a long
                // entry at 100.00, an exit at 101.50, 2 contracts and point value 50 give 150.
                if (isExit && prevDir != MarketPosition.Flat &&
                    _positionEntryPrices.TryGetValue(posKey, out var entryPrice))
                {
                    double pv = fill.Instrument.MasterInstrument.PointValue;
                    if (pv <= 0) pv = 1; // guard: bad instrument data would zero out P&L
                    tradePnl = prevDir == MarketPosition.Long
                        ? (fill.Price - entryPrice) * exitQty * pv
                        : (entryPrice - fill.Price) * exitQty * pv;
                }
                // This sign covers only this fill's piece; exitPositive below covers the whole
                // book.
                var pnlPositive = tradePnl > 0;
                // The retiring book takes the accumulation first, because in a reversal it is the
                // book being closed.
                var lifecycleForAccumulation = retiring ?? current;
                if (isExit && lifecycleForAccumulation != null)
                {
                    lifecycleForAccumulation.AccumulatedPnl += tradePnl;
                    // The cast to int truncates any fractional exit quantity before it is added to
                    // the closed count.
                    lifecycleForAccumulation.PostLastScaleInCloseQty += (int)exitQty;
                    lifecycleForAccumulation.LastCloseFillTime = fill.Time;
                }

                var isEntireLifecycleClose = false;
                if (isExit && retiring != null)
                {
                    // For example, 3 contracts at the last scale-in closed by exits of 1 and then
                    // 2: the second exit reaches 3 >= 3 and completes the book.
                    isEntireLifecycleClose = retiring.PostLastScaleInCloseQty >= retiring.QtyAtLastScaleIn;
                }
                else if (isExit && current != null)
                {
                    isEntireLifecycleClose = current.PostLastScaleInCloseQty >= current.QtyAtLastScaleIn;
                }

                // Reconciled exits with no lifecycle book close against the tracked broker quantity.
                if (isExit && retiring == null && current == null && reconciledFlat)
                {
                    // For example, tracked 3 and a fill of 2 leave 1, a partial close. A fill of 3
                    // leaves 0, which is at most 0.01, so the close is full and the key is
                    // removed. With no tracked quantity, the close counts as full.
                    if (_positionQuantities.TryGetValue(posKey, out double recPrevQty))
                    {
                        double recRemainingQty = recPrevQty - fill.Quantity;
                        isEntireLifecycleClose = recRemainingQty <= 0.01;
                        if (isEntireLifecycleClose) _positionQuantities.TryRemove(posKey, out _);
                        else _positionQuantities[posKey] = recRemainingQty;
                    }
                    else
                    {
                        isEntireLifecycleClose = true;
                    }
                }
                // A partial exit leaves only the rest of the position tracked.
                if (isExit && !isEntireLifecycleClose && !reconciledFlat
                    && _positionQuantities.TryGetValue(posKey, out double heldQty))
                    _positionQuantities[posKey] = Math.Max(0, heldQty - exitQty);

                // Inter-trade gap: from the previous round trip's close to this round trip's first entry.
                if (feedPsi && isExit && isEntireLifecycleClose && !_baselineRecordingSuspended
                    && _positionEntryTimes.TryGetValue(posKey, out var gapEntryTime))
                {
                    if (_lastRoundTripCloseTime != DateTime.MinValue)
                    {
                        // For example, a previous close at 10:00:00 and a first entry at 10:04:30
                        // give 270 seconds. Gaps below 0 or above 86400 seconds are discarded.
                        var gap = (gapEntryTime - _lastRoundTripCloseTime).TotalSeconds;
                        if (gap >= 0 && gap <= 86400)
                            _baseline.UpdateInterTradeGap(gap);
                    }
                    // The last close time advances only on full closes that also feed the
                    // baseline.
                    _lastRoundTripCloseTime = fill.Time;
                }
                // When a book exists, the exit result is the book's accumulated sum across all its
                // exit fills; otherwise it is this fill's P&L alone.
                var totalExitPnl = (lifecycleForAccumulation != null && isExit)
                    ? lifecycleForAccumulation.AccumulatedPnl : tradePnl;
                var exitPositive = totalExitPnl > 0;

                // Reversal: the excess beyond the retiring book opens the new side.
                if (isExit && isEntireLifecycleClose && reversal)
                {
                    // For example, 2 long retiring and a 5-lot sell leave a 3-lot short, with
                    // entry price and time taken from this fill.
                    double excessQty = fill.Quantity - exitQty;
                    var newDir = fill.MarketPosition;
                    _positionDirections[posKey] = newDir;
                    NinjaScript.Log(string.Format(
                        "[TradeMonitor] DIRSET {0}={1} [site=reversal excess={2} fill={3}]",
                        posKey, newDir, excessQty, fill.Time.ToString("HH:mm:ss.fff")), LogLevel.Information);
                    _positionQuantities[posKey] = excessQty;
                    _positionEntryPrices[posKey] = fill.Price;
                    _positionEntryTimes[posKey] = fill.Time;
                    if (current != null) current.EntryTime = fill.Time;
                }

                // Feed baseline ONLY for the lifecycle-completing exit fill.
                if (feedPsi && isExit && isEntireLifecycleClose && !_baselineRecordingSuspended)
                {
                    // The baseline receives the full fill quantity here, not exitQty.
                    _baseline.UpdateOnExecution(totalExitPnl, fill.Quantity, holdSeconds, exitPositive);
                }

                // Baseline total executions counter
                if (feedPsi && !_baselineRecordingSuspended)
                {
                    // Session-window baseline: count this execution as "outside window" if it
                    // happened before SessionStart or after SessionEnd.
                    _baseline.TotalTradeEvents++;
                    // The fill's platform time of day is checked against the profile window; for
                    // example, with a 09:30 start, a fill at 09:15 counts as a violation.
                    var et = fill.Time.TimeOfDay;
                    if (_profile != null && (et < _profile.SessionStart || et > _profile.SessionEnd))
                        _baseline.SessionWindowViolCount++;
                }

                // Infer exit kind before ProcessExecution
                var exitKind = InferExitKind(fill, isExit, reversal);

                // Monitor state may be cleared on entries and on full closes that were not
                // reconciled; partial and reconciled exits keep it.
                var safeToClearMonitorState = !isExit || (isEntireLifecycleClose && !reconciledFlat);

                // psiBefore is kept for the log line; when the fill is not fed, psiAfter stays
                // equal to it.
                double psiBefore = _engine.CurrentPsi;
                double psiAfter = psiBefore;
                if (feedPsi)
                {
                    // Snapshots are taken at the fill time, after this fill's updates to the
                    // position dictionaries.
                    var snapshots = BuildPositionSnapshots(fill.Time);
                    psiAfter = _engine.ProcessExecution(
                        tradePnl, fillQty, fill.Time, pnlPositive,
                        holdSeconds,
                        snapshots, fillSign, exitKind, safeToClearMonitorState, totalExitPnl);

                    if (CallbackRecorder.Enabled)
                        CallbackRecorder.EngineExecution(
                            isMainThread: _clock.IsOnMainThread, mode: mode.ToString(),
                            now: NinjaTrader.Core.Globals.Now, fillTime: fill.Time,
                            tradePnl: tradePnl, fillQty: fillQty,
                            pnlPositive: pnlPositive, durationSec: holdSeconds,
                            fillSign: fillSign, exitKind: exitKind.ToString(),
                            safeToClearMonitorState: safeToClearMonitorState, totalExitPnl: totalExitPnl,
                            psiAfter: psiAfter, snapshots: snapshots,
                            decisionId: ingest.DecisionOpened?.Id ?? ingest.DecisionClosed?.Id,
                            accountName: standardAccountName, instrument: instrument, isBootstrap: bootstrap);
                }

                // A new anchor leg on a post-bootstrap fill adds a lifecycle to the engine.
                if (ingest.DecisionOpened != null && ingest.LegIsAnchor && !bootstrap)
                {
                    // The lifecycle is added after ProcessExecution, so its result replaces
                    // psiAfter. Bootstrap fills add no lifecycle.
                    double psiBeforeAdd = psiAfter;
                    psiAfter = _engine.OnLifecycleAdd(fill.Time);
                    if (CallbackRecorder.Enabled)
                        CallbackRecorder.EngineEntry(
                            isMainThread: _clock.IsOnMainThread, mode: _clock.Mode.ToString(),
                            now: NinjaTrader.Core.Globals.Now, fillTime: fill.Time,
                            instrument: posKey, psiBefore: psiBeforeAdd);
                }

                // Whether the opened leg is an anchor leg is stored per position key.
                if (ingest.LegOpened) _legCountsByPosKey[posKey] = ingest.LegIsAnchor;
                // Reversals and new entry legs mark the current book as counting or not; every
                // other fill marks the book that received the exit accumulation.
                if (reversal || (ingest.LegOpened && !isExit))
                    { if (current != null) current.Counts = ingest.LegIsAnchor; }
                else
                    { if (lifecycleForAccumulation != null) lifecycleForAccumulation.Counts = ingest.LegIsAnchor; }
                // Trade results follow LIFECYCLES: record the completed book once.
                if (isExit && isEntireLifecycleClose && lifecycleForAccumulation != null)
                    TryRecordTrade(lifecycleForAccumulation);
                // Record entry in session context.
                // The PSI history row is "what PSI became after the execution".
                if (feedPsi && !isExit && IsPostBootstrap(fill.Account))
                {
                    // Only post-bootstrap entries are recorded, with the engine scores D1 to D7 as
                    // they stand after this fill.
                    _currentSession.RecordEntry(fill.Time, psiAfter,
                    _engine.ScoreD1, _engine.ScoreD2, _engine.ScoreD3, _engine.ScoreD4,
                    _engine.ScoreD5, _engine.ScoreD6, _engine.ScoreD7, fill.Account?.Name);

                    // A LIVE ENTRY anchor leg whose protective exit may not have landed.
                    if (ingest.LegIsAnchor && ingest.DirectionTrimQty == 0)
                        MaybeSealSlippedEntry(fill, posKey);
                }

                // Baseline ratchet on an exit fill; size cap on an anchor leg.
                if (isExit) MaybeRatchetBaseline(posKey, fill.Order, fill.Account, fill.Instrument);
                // The size cap is checked on every anchor-leg fill, entries and exits alike.
                if (ingest.LegIsAnchor) MaybeEnforceSizeCap(fill, posKey);

                // Per-round-trip: push last-trade context to HUD (count + direction + PnL).
                if (feedPsi && isExit && isEntireLifecycleClose && _overlayWindow != null)
                {
                    // For an exit, prevDir is the side that was closed, so the HUD shows the
                    // direction of the finished trade.
                    var dirText = prevDir == MarketPosition.Short ? "Short" : prevDir == MarketPosition.Long ? "Long" : "Flat";
                    _overlayWindow.UpdateLastTradeContext(_currentSession.TotalTrades, dirText, totalExitPnl);
                }

                // The HUD receives PSI only for fed fills, matching the engine update above.
                if (feedPsi)
                    PushPsiToHud(psiAfter, true, fill.Time);

                // Per-execution line (algorithm detail; trade rows use report block on completion)
                var posQtyForLog = 0.0;
                // The quantity is read after this fill's updates, so an exit logs what remains; a
                // missing key leaves 0.0.
                _positionQuantities.TryGetValue(posKey, out posQtyForLog);
                // Placeholder {22} places the copy/practice suffix right after ENTRY or EXIT.
                NinjaScript.Log(string.Format(
                    "[TradeMonitor] {0} | {1}{22} | {2} | qty:{3} | raw D1:{4:F2} D2:{5:F2} D3:{6:F2} D4:{7:F2} D5:{8:F2} D6:{9:F2} D7:{10:F2} | debt D1:{11:F1} D2:{12:F1} D3:{13:F1} D4:{14:F1} D5:{15:F1} D6:{16:F1} D7:{17:F1} | PnL:{18:F2} | hold:{19:F0}s | PSI:{20:F1}→{21:F1}",
                    fill.Time.ToString("HH:mm:ss.fff"), isExit ? "EXIT " : "ENTRY", instrument, (int)posQtyForLog,
                    _engine.ScoreD1, _engine.ScoreD2, _engine.ScoreD3, _engine.ScoreD4,
                    _engine.ScoreD5, _engine.ScoreD6, _engine.ScoreD7,
                    _engine.DebtD1, _engine.DebtD2, _engine.DebtD3, _engine.DebtD4,
                    _engine.DebtD5, _engine.DebtD6, _engine.DebtD7,
                    tradePnl, holdSeconds, psiBefore, psiAfter,
                    feedPsi ? "" : " (copy/practice — Guard book only)"), LogLevel.Information);

                // Clean slate on complete exit
                if (isExit && isEntireLifecycleClose && !reversal)
                {
                    // Reversals are skipped because the new side was already seeded above. The
                    // quantity is kept on reconciled closes because the reconcile branch has
                    // already removed or reduced it.
                    _positionEntryPrices.TryRemove(posKey, out _);
                    _positionDirections.TryRemove(posKey, out _);
                    _positionMinPnl.TryRemove(posKey, out _);
                    if (isExit) _positionEntryTimes.TryRemove(posKey, out _);
                    if (!reconciledFlat) _positionQuantities.TryRemove(posKey, out _);
                }
            }
            catch (Exception ex) { LogMonitorException("OnExecutionUpdate", ex); }
        }
    }
}
