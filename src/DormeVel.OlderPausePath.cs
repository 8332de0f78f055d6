/*
 * Handles integrity repairs, the naked-position alert, journal entries and the Guard rules for one
 * partial class. RepairViolation takes a violation and a snapshot of NinjaTrader positions and
 * changes the shadow position maps and the active and retiring lifecycle maps for a single posKey.
 * Guard triggers and pause activations can arrive off the UI thread; each is posted to the stored
 * UI dispatcher, and dropped if that dispatcher is missing or shutting down. A disconnect-type
 * pause counts open contracts, may flatten them, then disconnects every broker connection, either
 * at once or after a countdown dialog. It can also subscribe a handler that disconnects again if a
 * connection comes back while the pause lasts.
 */
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class DormeVel : AddOnBase
    {
        // Applies the repair named by the violation's RepairKind to the tracked state for its posKey.
        // Returns true if state was changed (or a recovery attempt succeeded).
        private bool RepairViolation(IntegrityViolation v, IntegritySnapshot snap)
        {
            // Starts false, so the diagnostic-only kinds and any unknown kind report that nothing
            // was changed.
            bool repaired = false;
            string posKey = v.PosKey;
            IntegrityRepairKind kind = v.RepairKind;

            switch (kind)
            {
                case IntegrityRepairKind.ClearShadowKey:
                    // Removes an orphaned shadow state key together with its auxiliary entries.
                    double removedQty;
                    MarketPosition removedDir;
                    // The result is true only if a quantity or direction entry existed; the entry
                    // time, entry price and minimum PnL removals below are cleanup and do not
                    // affect it.
                    if (_positionQuantities.TryRemove(posKey, out removedQty))
                        repaired = true;
                    if (_positionDirections.TryRemove(posKey, out removedDir))
                        repaired = true;
                    System.DateTime _t;
                    _positionEntryTimes.TryRemove(posKey, out _t);
                    double _p;
                    _positionEntryPrices.TryRemove(posKey, out _p);
                    _positionMinPnl.TryRemove(posKey, out _p);
                    break;

                case IntegrityRepairKind.SetShadowFromNt8:
                    // NT8 position state is authoritative.
                    Nt8PositionSnap nt8;
                    // When the snapshot has no entry for this posKey, nothing is changed and the
                    // result stays false.
                    if (snap.Nt8Positions.TryGetValue(posKey, out nt8))
                    {
                        // A flat position drops the shadow keys rather than storing Flat with
                        // quantity 0. Only quantity and direction are touched; the auxiliary
                        // entries stay.
                        if (nt8.Direction == MarketPosition.Flat)
                        {
                            double _q;
                            MarketPosition _d;
                            _positionQuantities.TryRemove(posKey, out _q);
                            _positionDirections.TryRemove(posKey, out _d);
                        }
                        else
                        {
                            _positionDirections[posKey] = nt8.Direction;
                            _positionQuantities[posKey] = nt8.Quantity;
                        }
                        // Counts as repaired whenever the snapshot had the key, even if the shadow
                        // values already matched.
                        repaired = true;
                    }
                    break;

                case IntegrityRepairKind.ClearLifecycleAndBridges:
                    // Removes the active lifecycle for this posKey.
                    bool clearedLcBridge = false;
                    PositionLifecycle retiredLc;
                    // Only the active lifecycle map is touched; any retiring lifecycle under the
                    // same posKey is left alone.
                    if (_lifecycles.TryRemove(posKey, out retiredLc))
                    {
                        NinjaScript.Log(string.Format("[INTEGRITY] retiring stuck lifecycle posKey={0} dir={1} life={2:N}", posKey, retiredLc?.Direction, retiredLc?.LifecycleId ?? System.Guid.Empty), NinjaTrader.Cbi.LogLevel.Warning);
                        clearedLcBridge = true;
                    }
                    // True only when an active lifecycle was actually removed.
                    repaired = clearedLcBridge;
                    break;

                case IntegrityRepairKind.ClearReversalBridge:
                    repaired = false;  // diagnostic only, no mutation
                    break;

                case IntegrityRepairKind.ClearFlatPending:
                    repaired = false;  // diagnostic only, no mutation
                    break;

                case IntegrityRepairKind.ClearPendingPnlAndQty:
                    repaired = false;  // diagnostic only, no mutation
                    break;

                case IntegrityRepairKind.ClearAuxStateForPosKey:
                    // Targeted only: aux dictionaries for this posKey.
                    System.DateTime _et;
                    double _ep;
                    // The non-short-circuit | makes all three removals run even after an earlier
                    // one succeeds. The result is true if any of them removed an entry. The double
                    // out variable is reused, since only the removal matters.
                    repaired = _positionEntryTimes.TryRemove(posKey, out _et)
                        | _positionEntryPrices.TryRemove(posKey, out _ep)
                        | _positionMinPnl.TryRemove(posKey, out _ep);
                    break;

                case IntegrityRepairKind.ReconcileLifecycleFromNt8:
                    // Reconcile or clear the lifecycle on the target account from current NT8 state.
                    Account acctX;
                    try
                    {
                        // posKey format is "acct::inst[::strat]".
                        string acctName = posKey.Split(new string[] { "::" }, System.StringSplitOptions.None)[0];
                        // The catch below also covers a null posKey or a failure while enumerating
                        // the account list; in that case acctX stays null and nothing is
                        // reconciled.
                        acctX = System.Linq.Enumerable.FirstOrDefault(NinjaTrader.Cbi.Account.All, a => a != null && a.Name == acctName);
                    }
                    catch { acctX = null; }
                    if (acctX != null)
                    {
                        Nt8PositionSnap nt8x;
                        // No snapshot entry is treated as a flat position with quantity 0, so the
                        // lifecycle is reconciled toward closed.
                        if (!snap.Nt8Positions.TryGetValue(posKey, out nt8x))
                        {
                            ReconcileLifecycleEdgeAtomic(posKey, acctX, MarketPosition.Flat, 0, "IntegrityRepair");
                        }
                        else
                        {
                            ReconcileLifecycleEdgeAtomic(posKey, acctX, nt8x.Direction, nt8x.Quantity, "IntegrityRepair");
                        }
                        // Reported as repaired once the account is found, whatever the reconcile
                        // call did.
                        repaired = true;
                    }
                    break;

                case IntegrityRepairKind.TryRecordRetiringLifecycle:
                    // Recover a missed Remove event: move the lifecycle to retiring and attempt to record it.
                    PositionLifecycle lcStuck, lcRetStuck;
                    if (_lifecycles.TryGetValue(posKey, out lcStuck) && lcStuck != null)
                    {
                        // The lifecycle is marked removed and stored in the retiring map before it
                        // leaves the active map, so it is in at least one of the two maps at every
                        // step.
                        lcStuck.IsRemoved = true;
                        _retiringLifecycles[posKey] = lcStuck;
                        PositionLifecycle removedLc;
                        _lifecycles.TryRemove(posKey, out removedLc);
                        NinjaScript.Log(string.Format("[INTEGRITY-B1] Missed Remove recovered — set IsRemoved, moved to retiring. posKey={0}", posKey), NinjaTrader.Cbi.LogLevel.Warning);
                    }
                    // Runs even when no active lifecycle was found, so a lifecycle that was
                    // already retiring also gets another record attempt.
                    if (_retiringLifecycles.TryGetValue(posKey, out lcRetStuck) && lcRetStuck != null)
                    {
                        TryRecordTrade(lcRetStuck);
                    }
                    // Always true for this kind, whether or not a lifecycle existed or the record
                    // attempt succeeded.
                    repaired = true;
                    break;

                case IntegrityRepairKind.ForceCompleteRetiringLifecycle:
                    // Last-resort close for a stuck retiring lifecycle.
                    PositionLifecycle lcForceRet;
                    // Without a non-null retiring lifecycle there is nothing to force, and the
                    // result stays false.
                    if (!_retiringLifecycles.TryGetValue(posKey, out lcForceRet) || lcForceRet == null)
                    {
                        break;
                    }
                    TryRecordTrade(lcForceRet);  // First try.
                    if (lcForceRet.Recorded)
                    {
                        repaired = true;
                        break;  // Normal path recovered it — no further forcing.
                    }
                    // Force-complete: set expected qty = close qty then retry.
                    NinjaScript.Log(string.Format(
                        "[INTEGRITY-B3] Force-completing stuck lifecycle posKey={0} " +
                        "closeQty={1} expected={2} pnl={3:F2}",
                        posKey,
                        lcForceRet.PostLastScaleInCloseQty,
                        lcForceRet.QtyAtLastScaleIn,
                        lcForceRet.AccumulatedPnl),
                        NinjaTrader.Cbi.LogLevel.Warning);
                    // Makes the expected quantity equal to the quantity closed since the last
                    // scale-in. For example, with closeQty 2 and expected 3, expected becomes 2,
                    // so the second TryRecordTrade sees the close as complete.
                    lcForceRet.QtyAtLastScaleIn = lcForceRet.PostLastScaleInCloseQty;
                    TryRecordTrade(lcForceRet);
                    // The result depends only on whether the retry set Recorded.
                    repaired = lcForceRet.Recorded;
                    break;

                case IntegrityRepairKind.SetOriginObservedAndRetry:
                    // Sets OriginObserved on the active lifecycle if present, then on the retiring lifecycle if it is not yet recorded.
                    PositionLifecycle lcActiveOrigin, lcRetOriginRepair;
                    // Only an active lifecycle that lacks the flag is changed. No record attempt
                    // is made for it, since it has not been removed yet.
                    if (_lifecycles.TryGetValue(posKey, out lcActiveOrigin) && lcActiveOrigin != null && !lcActiveOrigin.OriginObserved)
                    {
                        lcActiveOrigin.OriginObserved = true;
                        NinjaScript.Log(string.Format(
                            "[INTEGRITY-C2a] Set OriginObserved=true on active lifecycle " +
                            "posKey={0} life={1:N}", posKey, lcActiveOrigin.LifecycleId),
                            NinjaTrader.Cbi.LogLevel.Warning);
                        repaired = true;
                    }
                    // A retiring lifecycle that is already recorded is skipped, so this case never
                    // causes a second recording.
                    if (_retiringLifecycles.TryGetValue(posKey, out lcRetOriginRepair) && lcRetOriginRepair != null && !lcRetOriginRepair.OriginObserved && !lcRetOriginRepair.Recorded)
                    {
                        lcRetOriginRepair.OriginObserved = true;
                        NinjaScript.Log(string.Format(
                            "[INTEGRITY-C2b] Set OriginObserved=true on retiring lifecycle " +
                            "posKey={0} life={1:N}; retrying TryRecordTrade.",
                            posKey, lcRetOriginRepair.LifecycleId),
                            NinjaTrader.Cbi.LogLevel.Warning);
                        // Recording is retried right away, because the missing flag may be what
                        // held it back.
                        TryRecordTrade(lcRetOriginRepair);
                        repaired = true;
                    }
                    break;

                default:
                    break;
            }

            // Callers get false for the diagnostic kinds, for unknown kinds and when the target
            // entry was absent.
            return repaired;
        }

        private void FireNakedPositionAlert()
        {
            // While the gate reports active, repeat calls return before the voice, the counter or
            // the toast, so one alert fires per gate period.
            if (_nakedAlertGate.IsActive()) return;
            _nakedAlertGate.Set();
            // Counted in the session before the voice and the toast are attempted, so it counts
            // even when the UI part is skipped.
            _currentSession.IncrementAlertsFired();

            TryPlayVoiceAlert("Warning. No stop-loss on your position. Add one now.");

            // Dispatch toast to UI to respect WPF Dispatcher threading constraints (lifecycle-guarded).
            System.Windows.Threading.Dispatcher _dispatcher = _uiDispatcher;
            if (_dispatcher != null && !_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
            {
                try
                {
                    // BeginInvoke queues the toast and returns at once; the window is built on the
                    // UI thread, as WPF requires.
                    _dispatcher.BeginInvoke((System.Delegate)(System.Action)(() =>
                    {
                        AlertToastWindow toast = new AlertToastWindow(
                            "⚠ No stop-loss on your position — add one now",
                            true, null, 7);
                        toast.Show();
                    }));
                }
                catch (System.InvalidOperationException) { }
                catch (System.Threading.Tasks.TaskCanceledException) { }
            }
        }

        // ─────────────────────── Guard Engine ───────────────────────

        /// <summary>
        /// Saves a trader journal entry with a context snapshot. Returns true on success.
        /// </summary>
        internal bool RecordJournalEntry(JournalKind kind, JournalEmotion emotion, string note)
        {
            try
            {
                // With no engine, psi is recorded as 100.0; with no session, PnL is 0 and the
                // session date is today.
                double psi = _engine != null ? _engine.CurrentPsi : 100.0;
                double pnl = _currentSession != null ? _currentSession.TotalPnl : 0;
                string domLabel = GetDominantDimLabel();
                var entry = new JournalEntry
                {
                    Timestamp = System.DateTime.Now,
                    SessionDate = _currentSession != null ? _currentSession.Date : System.DateTime.Today,
                    Kind = kind.ToStored(),
                    Emotion = emotion,
                    Psi = psi,
                    DominantDim = domLabel,
                    SessionPnl = pnl,
                    Note = note ?? string.Empty
                };
                // Append gets LogWarning as a callback for its own warnings; any exception from it
                // is caught below and returns false.
                NinjaTrader.NinjaScript.AddOns.JournalStore.Append(entry, msg => LogWarning(msg));
                // Newlines in the note are replaced with spaces, so the log line stays on one
                // line.
                NinjaScript.Log(string.Format("[Journal] {0} ({1}) psi={2:F1} dom={3} pnl={4:F2} note='{5}'", kind, emotion, psi, domLabel ?? "-", pnl,
                    (note ?? "").Replace("\n", " ")), NinjaTrader.Cbi.LogLevel.Information);
                return true;
            }
            catch (System.Exception ex)
            {
                LogWarning("[Journal] RecordJournalEntry failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Dimension with the highest cumulative score, formatted as a short label.</summary>
        internal string GetDominantDimLabel()
        {
            if (_currentSession == null) return null;
            double[] scores = _currentSession.DimCumScore;
            if (scores == null || scores.Length == 0) return null;
            int maxIdx = -1;
            // Starting at 0 means only a strictly positive score can win; all-zero or negative
            // scores leave maxIdx at -1 and the method returns null.
            double maxVal = 0;
            for (int i = 0; i < scores.Length; i++)
            {
                // The comparison is strict, so on a tie the lowest index wins. For example, {0,
                // 3.5, 3.5, 1} gives index 1, "D2 StopMgmt".
                if (scores[i] > maxVal) { maxVal = scores[i]; maxIdx = i; }
            }
            // Scores at or below 1e-9 count as no dominant dimension.
            if (maxIdx < 0 || maxVal <= 1e-9) return null;
            string[] labels = { "D1 Revenge", "D2 StopMgmt", "D3 Oversize", "D4 Hold", "D5 Overstay", "D6 RuleViol", "D7 Overtrade" };
            // An index beyond the seven labels falls back to a generic name; index 7 becomes "D8".
            return maxIdx < labels.Length ? labels[maxIdx] : ("D" + (maxIdx + 1));
        }

        /// <summary>
        /// Manually clears all Guard state, closes any open Guard dialog and clears the Risk Alert banner.
        /// Use sparingly: this defeats the guardrail.
        /// </summary>
        internal void ForceResetGuard()
        {
            // The engine is reset first, so later pause and acknowledge checks see a cleared
            // state.
            _guardEngine?.ForceReset();
            _activeGuardDialog?.Close();
            _activeGuardDialog = null;
            // Clears the flag that tracks an open acknowledge dialog, along with the closed dialog
            // reference above.
            _guardAcknowledgeOpen = false;
            LogWarning(string.Format("[GUARD OVERRIDE] {0:yyyy-MM-dd HH:mm:ss} — User manually cleared all Guard states via Emergency Override.", System.DateTime.Now));

            // Only the banner update is posted to the UI dispatcher; if the dispatcher is gone,
            // the banner keeps its old text.
            System.Windows.Threading.Dispatcher _dispatcher = _uiDispatcher;
            if (_dispatcher != null && !_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
            {
                try
                {
                    _dispatcher.BeginInvoke((System.Delegate)(System.Action)(() =>
                    {
                        _overlayWindow?.UpdateRiskAlertBanner(null);
                    }));
                }
                catch (System.InvalidOperationException) { }
                catch (System.Threading.Tasks.TaskCanceledException) { }
            }
        }


        private void OnGuardTriggered(GuardTrigger trigger)
        {
            System.Windows.Threading.Dispatcher _dispatcher = _uiDispatcher;
            if (_dispatcher != null && !_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
            {
                try
                {
                    // The trigger is handled later on the UI thread. If the dispatcher is missing
                    // or shutting down, the trigger is dropped without a log entry.
                    _dispatcher.BeginInvoke((System.Delegate)(System.Action)(() => HandleGuardAction(trigger)));
                }
                catch (System.InvalidOperationException) { }
                catch (System.Threading.Tasks.TaskCanceledException) { }
            }
        }

        private void HandleGuardAction(GuardTrigger trigger)
        {
            switch (trigger.Action)
            {
                case GuardActionType.Toast:
                {
                    AlertToastWindow toast = new AlertToastWindow(trigger.Message, false, "Guard: " + trigger.Rule.Name,
                        trigger.Rule.ToastDurationSeconds > 0 ? trigger.Rule.ToastDurationSeconds : 8);
                    toast.Show();
                } break;
                case GuardActionType.Acknowledge:
                    ShowGuardAcknowledge(trigger);
                    break;
                case GuardActionType.Countdown:
                    ShowGuardCountdown(trigger);
                    break;
                case GuardActionType.RiskAlert:
                {
                    AlertToastWindow toast = new AlertToastWindow(
                        string.Format("⚠ Risk Alert active: {0}", trigger.Rule.Name),
                        false, null,
                        7);
                    toast.Show();
                } break;
                // Action values not listed here fall through the switch and do nothing.
                case GuardActionType.TradingPause:   // No immediate popup; handled by the pause activation path.
                    break;
                case GuardActionType.Disconnect:
                    // Disconnect-action triggers get their dialog here; DoActivatePause below does
                    // not open one for them.
                    ShowGuardDisconnectPreflight(trigger);
                    break;
            }
        }

        // ─────────────────────── Guard Pause ───────────────────────

        /// <summary>Invoked when a Guard pause activates; marshals activation to the UI thread.</summary>
        private void OnGuardPauseActivated(GuardRule rule)
        {
            System.Windows.Threading.Dispatcher _dispatcher = _uiDispatcher;
            if (_dispatcher != null && !_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
            {
                // Activation runs on the UI thread because DoActivatePause builds windows and
                // timers.
                try { _dispatcher.BeginInvoke((System.Delegate)(System.Action)(() => DoActivatePause(rule))); }
                catch (System.InvalidOperationException) { }
                catch (System.Threading.Tasks.TaskCanceledException) { }
            }
        }

        private void OnGuardPauseExpired()
        {
            // Unsubscribing first stops the reconnect guard from disconnecting again once the
            // pause is over.
            UnsubscribeReconnectGuard();
            // The banner is cleared directly here, with no dispatcher post.
            _overlayWindow?.UpdateRiskAlertBanner(null);
            LogWarning(string.Format("[Guard] Trading pause expired — resuming normal operation. {0:HH:mm:ss}", System.DateTime.Now));
        }

        /// <summary>
        /// Called on UI thread when a Guard pause activates.
        /// Disconnect mode: flatten (with countdown if needed) → disconnect broker.
        /// CancelEntries mode: update banner.
        /// </summary>
        private void DoActivatePause(GuardRule rule)
        {
            // Two rule shapes count as a disconnect pause: a Disconnect action, or a TradingPause
            // whose mode is Disconnect.
            bool isDisconnect = rule.Action == GuardActionType.Disconnect
                || (rule.Action == GuardActionType.TradingPause && rule.PauseMode == PauseModeType.Disconnect);
            int pauseMin = rule.EffectivePauseDurationMinutes;
            // A pause length of 0 minutes means the rest of the day, for example "rest of day"
            // rather than "0 min".
            string durationStr = pauseMin == 0 ? "rest of day" : string.Format("{0} min", pauseMin);
            LogWarning(string.Format("[Guard] Trading pause activated — rule: {0} | mode: {1} | duration: {2} | {3:HH:mm:ss}",
                rule.Name, isDisconnect ? "Disconnect" : "Cancel entries", durationStr, System.DateTime.Now));

            // Count open positions across all subscribed accounts
            int openContracts = 0;
            System.Collections.Generic.List<NinjaTrader.Cbi.Account> acctSnap;
            // The account list is copied under the lock, so broker calls below run without holding
            // it and later changes to the list cannot break the loops.
            lock (_accountsLock) { acctSnap = new System.Collections.Generic.List<NinjaTrader.Cbi.Account>(_subscribedAccounts); }
            foreach (NinjaTrader.Cbi.Account acct in acctSnap)
            {
                try
                {
                    // Contracts are summed over all non-flat positions; two accounts with 1 and 2
                    // contracts give openContracts 3.
                    foreach (NinjaTrader.Cbi.Position pos in acct.Positions)
                        if (pos != null && pos.MarketPosition != NinjaTrader.Cbi.MarketPosition.Flat)
                            openContracts += pos.Quantity;
                }
                catch { /* snapshot race */ }
            }

            // Auto Flatten all positions at pause activation, before deciding disconnect vs cancel path.
            // This is intentionally applied regardless of Disconnect or CancelEntries mode so the trader
            // is never left holding an unchecked position after a Guard rule fires.
            if (rule.AutoFlattenOnPause && openContracts > 0)
            {
                try
                {
                    foreach (NinjaTrader.Cbi.Account acct in acctSnap)
                    {
                        System.Collections.Generic.List<NinjaTrader.Cbi.Instrument> insts = new System.Collections.Generic.List<NinjaTrader.Cbi.Instrument>();
                        try
                        {
                            foreach (NinjaTrader.Cbi.Position pos in acct.Positions)
                                if (pos != null && pos.MarketPosition != NinjaTrader.Cbi.MarketPosition.Flat && pos.Instrument != null)
                                    insts.Add(pos.Instrument);
                        }
                        catch { /* snapshot race */ }
                        // Flatten is called only with instruments that are actually open, and
                        // accounts with none are skipped.
                        if (insts.Count > 0)
                            acct.Flatten(insts.ToArray());
                    }
                    LogWarning("[Guard] Auto-flatten executed on pause activation.");
                }
                catch (System.Exception flatEx)
                {
                    // A failure stops the remaining accounts from being flattened; the pause still
                    // goes on to the disconnect or banner step.
                    LogWarning("[Guard] Auto-flatten failed: " + flatEx.Message);
                }
                // Flatten is asynchronous, so positions may still show as open: the count is kept,
                // and a disconnect pause with contracts still open shows the countdown dialog,
                // which disconnects once they are flat.
            }

            if (isDisconnect)
            {
                // With nothing open, the disconnect happens at once. With contracts open, only
                // TradingPause rules get the countdown; a Disconnect-action rule takes neither
                // branch here.
                if (openContracts == 0)
                    ExecuteDisconnectForPause(rule);
                else if (rule.Action == GuardActionType.TradingPause)
                    ShowTradingPauseDisconnectPreflight(rule, acctSnap, openContracts);
            }
            else
            {
                // A cancel-entries pause only updates the banner; no connection is touched.
                RefreshPauseBanner();
            }
        }

        private void ExecuteDisconnectForPause(GuardRule rule)
        {
            try
            {
                // Disconnects every connection NinjaTrader knows, not only the subscribed
                // accounts.
                foreach (NinjaTrader.Cbi.Connection conn in NinjaTrader.Cbi.Connection.Connections)
                    conn.Disconnect();
                LogWarning("[Guard] Broker connection disconnected (TradingPause).");
            }
            catch (System.Exception dcEx)
            {
                LogWarning("[Guard] Disconnect failed: " + dcEx.Message);
            }

            // The reconnect guard is subscribed even if the disconnect threw, so a later reconnect
            // is still pushed back.
            if (rule.BlockReconnectDuringPause)
                SubscribeReconnectGuard();

            // Runs last, so the banner reflects the pause state after the disconnect attempt.
            RefreshPauseBanner();
        }

        /// <summary>
        /// Shows a countdown overlay for TradingPause-type Disconnect rules.
        /// Countdown ends once all positions are flat or it times out, then fires the disconnect.
        /// Offers a Flatten All option.
        /// </summary>
        private void ShowTradingPauseDisconnectPreflight(GuardRule rule, System.Collections.Generic.List<NinjaTrader.Cbi.Account> acctSnap, int openContracts)
        {
            int pauseMin = rule.EffectivePauseDurationMinutes;
            string durationStr = pauseMin == 0 ? "rest of day" : string.Format("{0} min", pauseMin);

            System.Windows.Controls.StackPanel panel;
            System.Windows.Window win = BuildGuardCard("Guard — Disconnect Pending", 500, true, out panel);

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = string.Format("Guard rule \"{0}\" triggered a {1} broker disconnect.", rule.Name, durationStr),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 230, 230)),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 13.0,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            });

            // The countdown length in seconds; each timer tick takes one off, so the dialog waits
            // at most about 60 ticks before disconnecting.
            int countdownSeconds = 60;

            System.Windows.Controls.TextBlock posWarning = new System.Windows.Controls.TextBlock
            {
                Text = string.Format("You have {0} open contract{1}. Disconnecting in:", openContracts, openContracts == 1 ? "" : "s"),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 140, 60)),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 12.0,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new System.Windows.Thickness(0, 0, 0, 4)
            };
            panel.Children.Add(posWarning);

            System.Windows.Controls.TextBlock countdownLbl = new System.Windows.Controls.TextBlock
            {
                Text = countdownSeconds.ToString(),
                FontSize = 40,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 100, 60)),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 2, 0, 10)
            };
            panel.Children.Add(countdownLbl);

            System.Windows.Controls.StackPanel btnRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            System.Windows.Controls.Button flattenBtn = new System.Windows.Controls.Button
            {
                Content = "Flatten All",
                Padding = new System.Windows.Thickness(16, 9, 16, 9),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 50, 30)),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                BorderThickness = new System.Windows.Thickness(0),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 13.0,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            System.Windows.Controls.Button manualBtn = BuildGuardButton("I'll manage manually", false, true);

            btnRow.Children.Add(flattenBtn);
            btnRow.Children.Add(manualBtn);
            panel.Children.Add(btnRow);

            // Shared by the Flatten button and the timer, so whichever fires first closes the
            // window and disconnects, and any later call returns at once.
            bool disconnectFired = false;
            System.Action fireDisconnect = () =>
            {
                if (disconnectFired) return;
                disconnectFired = true;
                win.Close();
                ExecuteDisconnectForPause(rule);
            };

            // Sends flatten requests for open instruments on the snapshot accounts, then
            // disconnects at once without waiting for the next tick's flat check.
            flattenBtn.Click += (_, __) =>
            {
                try
                {
                    foreach (NinjaTrader.Cbi.Account acct in acctSnap)
                    {
                        System.Collections.Generic.List<NinjaTrader.Cbi.Instrument> insts = new System.Collections.Generic.List<NinjaTrader.Cbi.Instrument>();
                        try
                        {
                            foreach (NinjaTrader.Cbi.Position pos in acct.Positions)
                                if (pos != null && pos.MarketPosition != NinjaTrader.Cbi.MarketPosition.Flat && pos.Instrument != null)
                                    insts.Add(pos.Instrument);
                        }
                        catch { /* snapshot race */ }
                        if (insts.Count > 0)
                            acct.Flatten(insts.ToArray());
                    }
                }
                catch (System.Exception fle) { LogWarning("[Guard] Flatten failed: " + fle.Message); }
                fireDisconnect();
            };

            // This button only disables itself and changes its text; the timer keeps running and
            // decides when to disconnect.
            manualBtn.Click += (_, __) =>
            {
                manualBtn.IsEnabled = false;
                manualBtn.Content = "Managing manually...";
                // Countdown continues; fires when flat or timer expires.
            };

            // The window is shown before the timer starts, so the first tick updates a visible
            // label.
            win.Show();

            int remaining = countdownSeconds;
            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = System.TimeSpan.FromSeconds(1);
            timer.Tick += (_, __) =>
            {
                // Stops the timer when the Flatten button has already disconnected.
                if (disconnectFired) { timer.Stop(); return; }

                // Recompute open contracts each tick
                int nowOpen = 0;
                // Uses the account snapshot taken at activation, so accounts subscribed later are
                // not counted.
                foreach (NinjaTrader.Cbi.Account acct in acctSnap)
                {
                    try
                    {
                        foreach (NinjaTrader.Cbi.Position pos in acct.Positions)
                            if (pos != null && pos.MarketPosition != NinjaTrader.Cbi.MarketPosition.Flat)
                                nowOpen += pos.Quantity;
                    }
                    catch { /* snapshot race */ }
                }

                // Checked before the counter drops, so a flat account disconnects on the next tick
                // instead of waiting for the countdown to end.
                if (nowOpen == 0)
                {
                    // All closed while countdown was running — proceed with disconnect.
                    timer.Stop();
                    fireDisconnect();
                    return;
                }

                // The remaining seconds and the live contract count are shown; at 0 the disconnect
                // fires even with contracts still open.
                remaining--;
                countdownLbl.Text = remaining.ToString();
                posWarning.Text = string.Format("You have {0} open contract{1}. Guard will disconnect in:", nowOpen, nowOpen == 1 ? "" : "s");
                if (remaining <= 0)
                {
                    timer.Stop();
                    fireDisconnect();
                }
            };
            timer.Start();
        }

        /// <summary>True when the current Guard pause is a Disconnect-type pause (both legacy and TradingPause+Disconnect variants).</summary>
        private bool IsDisconnectPauseActive()
        {
            // No engine or no active pause means false, whatever rule is stored.
            if (_guardEngine == null || !_guardEngine.IsPauseActive) return false;
            // The engine's own disconnect flag decides first; the rule is inspected only when it
            // is false.
            if (_guardEngine.IsDisconnectActive) return true;
            GuardRule rule = _guardEngine.ActivePauseRule;
            // An active pause with no rule is not treated as a disconnect pause here.
            if (rule == null) return false;
            return rule.Action == GuardActionType.Disconnect
                || (rule.Action == GuardActionType.TradingPause && rule.PauseMode == PauseModeType.Disconnect);
        }

        // ─────────────────────── SubscribeReconnectGuard / UnsubscribeReconnectGuard ───────────────────────
        // BlockReconnectDuringPause — monitor ConnectionStatusUpdate during Disconnect pauses.
        // If the broker reconnects while a disconnect pause is active, re-disconnect immediately.

        private void SubscribeReconnectGuard()
        {
            // Removing any earlier handler first means at most one handler is attached, even if
            // this is called twice.
            UnsubscribeReconnectGuard();
            // The delegate is kept in a field so the unsubscribe can remove this same instance.
            _onConnectionStatusDuringPause = new System.EventHandler<NinjaTrader.Cbi.ConnectionStatusEventArgs>(OnConnectionStatusDuringPause);
            NinjaTrader.Cbi.Connection.ConnectionStatusUpdate += _onConnectionStatusDuringPause;
            LogWarning("[Guard] Reconnect guard subscribed.");
        }

        private void UnsubscribeReconnectGuard()
        {
            // Safe to call when nothing is subscribed; the null check makes a second call do
            // nothing.
            if (_onConnectionStatusDuringPause != null)
            {
                NinjaTrader.Cbi.Connection.ConnectionStatusUpdate -= _onConnectionStatusDuringPause;
                _onConnectionStatusDuringPause = null;
            }
        }

        private void OnConnectionStatusDuringPause(object sender, NinjaTrader.Cbi.ConnectionStatusEventArgs e)
        {
            // The handler removes itself as soon as the pause is over, so no status event after
            // expiry triggers a disconnect.
            if (_guardEngine == null || !_guardEngine.IsPauseActive)
            {
                UnsubscribeReconnectGuard();
                return;
            }
            GuardRule rule = _guardEngine.ActivePauseRule;
            // A null rule counts as a disconnect rule here, but the check below still unsubscribes
            // because its block flag cannot be read as true.
            bool isDisconnectRule = rule == null
                || rule.Action == GuardActionType.Disconnect
                || (rule.Action == GuardActionType.TradingPause && rule.PauseMode == PauseModeType.Disconnect);
            if (!isDisconnectRule || rule?.BlockReconnectDuringPause != true)
            {
                UnsubscribeReconnectGuard();
                return;
            }

            // Both Connecting and Connected count as a reconnect, so a connection is pushed back
            // as early as its first status change.
            if (e.Status == NinjaTrader.Cbi.ConnectionStatus.Connected
                || e.Status == NinjaTrader.Cbi.ConnectionStatus.Connecting)
            {
                try
                {
                    foreach (NinjaTrader.Cbi.Connection conn in NinjaTrader.Cbi.Connection.Connections)
                        conn.Disconnect();
                    LogWarning("[Guard] Re-disconnected — TradingPause still active.");
                    // Notify user via toast
                    System.Windows.Threading.Dispatcher _rd = _uiDispatcher;
                    if (_rd != null && !_rd.HasShutdownStarted && !_rd.HasShutdownFinished)
                    {
                        System.TimeSpan remaining = _guardEngine.PauseRemaining;
                        // The remaining time is turned into a DateTime only to format minutes and
                        // seconds; 5 minutes 7 seconds shows as "05:07" and hours are not shown.
                        string remStr = string.Format("{0:mm\\:ss}", new System.DateTime(remaining.Ticks));
                        string toastMsg = string.Format("Re-locked — {0} remaining", remStr);
                        // The toast is posted to the UI thread; any failure to post is ignored,
                        // because the disconnect has already been done.
                        try { _rd.BeginInvoke((System.Delegate)(System.Action)(() =>
                            new AlertToastWindow(toastMsg, true, "Guard — Still Paused", 8).Show()));
                        } catch { }
                    }
                }
                catch (System.Exception reDcEx)
                {
                    LogWarning("[Guard] Re-disconnect failed: " + reDcEx.Message);
                }
            }
        }

        // ─────────────────────── RefreshPauseBanner ───────────────────────

        /// <summary>Refreshes the Risk Alert banner with the current pause countdown state.</summary>
        private void RefreshPauseBanner()
        {
            if (_guardEngine == null) return;
            // An acknowledge block takes priority over any pause banner and returns before the
            // pause state is read.
            if (_guardEngine.IsAcknowledgeBlockActive)
            {
                _overlayWindow?.UpdateRiskAlertBanner("🟡 ACKNOWLEDGE REQUIRED — new entries blocked");
                return;
            }
            // With no pause active the banner is left unchanged, not cleared.
            if (!_guardEngine.IsPauseActive) return;

            GuardRule rule = _guardEngine.ActivePauseRule;
            System.TimeSpan remaining = _guardEngine.PauseRemaining;
            // At one hour or more the hours are shown, for example "1:05:09"; below that only
            // minutes and seconds, for example "04:30".
            string remStr = remaining.TotalHours >= 1
                ? string.Format("{0:h\\:mm\\:ss}", remaining)
                : string.Format("{0:mm\\:ss}", remaining);

            // A missing rule is shown as a locked, disconnect-style banner.
            bool isDisconnect = rule == null
                || rule.Action == GuardActionType.Disconnect
                || (rule.Action == GuardActionType.TradingPause && rule.PauseMode == PauseModeType.Disconnect);

            string banner;
            // The day lock text comes before the disconnect and pause texts, whatever the rule
            // says.
            if (_guardEngine.IsDayLockActive)
                banner = string.Format("🔒 DAY LOCK — resumes at 17:00");
            else if (isDisconnect)
                banner = string.Format("🔴 TRADING LOCKED — {0} remaining", remStr);
            else
                banner = string.Format("🟡 TRADING PAUSED — new entries blocked · {0}", remStr);

            _overlayWindow?.UpdateRiskAlertBanner(banner);
        }

        /// <summary>True if the order is a fresh entry (Buy/SellShort) with no OCO link — not part of a bracket.</summary>
        private static bool IsNewEntryOrder(NinjaTrader.Cbi.Order order)
        {
            if (order == null) return false;
            // Only Buy and SellShort count as entries; Sell and BuyToCover never do.
            bool isEntry = order.OrderAction == NinjaTrader.Cbi.OrderAction.Buy
                        || order.OrderAction == NinjaTrader.Cbi.OrderAction.SellShort;
            // Any OCO id, even on a Buy, marks the order as part of a bracket, so it is not a new
            // entry.
            bool hasOco  = !string.IsNullOrEmpty(order.Oco);
            return isEntry && !hasOco;
        }

        /// <summary>
        /// Returns the minimum MinLossUsdForStreak across all enabled streak rules,
        /// used to decide whether a trade qualifies for streak progression.
        /// </summary>
        private double GetMinQualifiedLossThreshold()
        {
            if (_guardEngine == null) return 0;
            double min = 0;
            foreach (GuardRule r in _guardEngine.Rules)
            {
                // Disabled rules and rules with a threshold of 0 or less are skipped.
                if (!r.Enabled || r.MinLossUsdForStreak <= 0) continue;
                // Keeps the smallest positive threshold; thresholds 200, 0 and 150 give 150, and
                // no qualifying rule leaves 0.
                if (min <= 0 || r.MinLossUsdForStreak < min)
                    min = r.MinLossUsdForStreak;
            }
            return min;
        }
    }
}
