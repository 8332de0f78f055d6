/*
 * Tracks Guard state against the broker and turns Guard engine steps into visible actions.
 * ReadLegMarks and ReconcileBookWithBroker compare broker positions with Guard's own book, and
 * close book legs the broker has left flat for too long. OnGuardStep can run off the UI thread: it
 * records telemetry, caches rule messages and may capture the pause baseline, then queues
 * ExecuteGuardStep on the UI dispatcher. ExecuteGuardStep shows toasts, disconnect preflights and
 * acknowledge dialogs, then calls ApplyHoldTransitions, which diffs the holds against _lastHolds.
 * SealSlippedLeg and the direction-close path both claim a position key in _reduceInFlight, so
 * only one of them reduces a given position at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.AddOns;

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class DormeVel : AddOnBase
    {
        // Splits the open positions of the given accounts into live and playback marks.
        // A single open position takes the account's own unrealized P&L; several take
        // each position's figure.
        private void ReadLegMarks(List<Account> accts, out List<LegMark> live, out List<LegMark> replay)
        {
            // Both lists are created before any early return, so callers always get empty lists
            // rather than null when there are no accounts.
            live = new List<LegMark>();
            replay = new List<LegMark>();
            if (accts == null)
                return;

            foreach (Account account in accts)
            {
                // Accounts without a name are skipped because every mark is keyed by the account
                // name.
                if (account == null || string.IsNullOrEmpty(account.Name))
                    continue;

                // TradingClock.InferMode decides the mode once per account, so all of an account's
                // marks land in the same list.
                List<LegMark> target = TradingClock.InferMode(account) == TradingMode.Playback ? replay : live;
                // An exception while reading one account is swallowed so the remaining accounts
                // are still read; marks already added for that account stay in the list.
                try
                {
                    List<Position> open = new List<Position>();
                    foreach (Position position in account.Positions)
                    {
                        // Flat positions and positions without an instrument stay in the broker
                        // collection but are not counted as open legs.
                        if (position != null && position.MarketPosition != MarketPosition.Flat && position.Instrument != null)
                            open.Add(position);
                    }

                    if (open.Count == 0)
                        continue;

                    if (open.Count == 1)
                    {
                        // NaN stands for an unknown P&L when the account read throws, so consumers
                        // of LegMark must expect NaN.
                        double accountPnl = double.NaN;
                        try
                        {
                            // With exactly one open leg, the account-wide unrealized figure in US
                            // dollars is used as that leg's figure.
                            accountPnl = account.Get(AccountItem.UnrealizedProfitLoss, Currency.UsDollar);
                        }
                        catch
                        {
                        }
                        target.Add(new LegMark { Account = account.Name, Contract = open[0].Instrument.FullName, UnrealizedPnl = accountPnl });
                        continue;
                    }

                    foreach (Position position in open)
                    {
                        // If the per-position read throws, this leg is still reported, with a NaN
                        // P&L.
                        double legPnl = double.NaN;
                        try
                        {
                            legPnl = position.GetUnrealizedProfitLoss(PerformanceUnit.Currency, double.MinValue);
                        }
                        catch
                        {
                        }
                        target.Add(new LegMark { Account = account.Name, Contract = position.Instrument.FullName, UnrealizedPnl = legPnl });
                    }
                }
                catch
                {
                }
            }
        }

        // Closes book legs that the broker has reported flat for longer than the grace period
        // without a closing fill reaching Guard.
        private void ReconcileBookWithBroker(GuardRuntime rt, bool replay)
        {
            // With no runtime there is no book to reconcile, so the call does nothing.
            if (rt == null)
                return;

            try
            {
                // The open legs are copied into a local list, so the loop below does not enumerate
                // the book's own collection while rt.OnBrokerFlat acts on it.
                List<Leg> legs = new List<Leg>();
                foreach (Leg leg in rt.Book.OpenLegs)
                {
                    if (leg != null)
                        legs.Add(leg);
                }

                DateTime nowUtc = DateTime.UtcNow;
                // The mode prefix keeps live and replay timers apart in the shared
                // _bookFlatSinceUtc dictionary, so a replay pass never touches or sweeps a live
                // key. A key looks like "l|" + account + "|" + contract.
                string prefix = replay ? "r|" : "l|";
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

                foreach (Leg leg in legs)
                {
                    string key = prefix + leg.Account + "|" + leg.Contract;
                    // A key is marked seen even if its account lookup fails below, so its timer
                    // survives the stale sweep at the end of this pass.
                    seen.Add(key);

                    Account account;
                    lock (_accountsLock)
                    {
                        // Only accounts registered in _activeAccountRefs can be checked. A leg
                        // whose account is missing is skipped and its timer is left as it was.
                        _activeAccountRefs.TryGetValue(leg.Account ?? "", out account);
                    }
                    if (account == null)
                        continue;

                    // A leg counts as open at the broker when any non-flat position's
                    // Instrument.FullName equals leg.Contract, the same string ReadLegMarks stores
                    // as Contract.
                    bool brokerOpen = false;
                    try
                    {
                        foreach (Position position in account.Positions)
                        {
                            if (position != null && position.MarketPosition != MarketPosition.Flat && position.Instrument != null && position.Instrument.FullName == leg.Contract)
                            {
                                brokerOpen = true;
                                break;
                            }
                        }
                    }
                    catch
                    {
                        // If the broker positions cannot be read, this leg is skipped for the pass
                        // with its timer unchanged, so a read error is never taken as flat.
                        continue;
                    }

                    DateTime flatSince;
                    // There are three states. Open at the broker clears the timer, the first flat
                    // sighting starts it, and being flat for at least BrokerFlatGrace closes the
                    // leg. For example, with a 10 s grace, a leg first seen flat at time t is
                    // closed on the first pass at or after t+10s.
                    if (brokerOpen)
                    {
                        _bookFlatSinceUtc.Remove(key);
                    }
                    else if (!_bookFlatSinceUtc.TryGetValue(key, out flatSince))
                    {
                        _bookFlatSinceUtc[key] = nowUtc;
                    }
                    else if (nowUtc - flatSince >= BrokerFlatGrace)
                    {
                        // The timer is removed before the close, so the next pass starts fresh if
                        // the leg is still in the book.
                        _bookFlatSinceUtc.Remove(key);
                        LogWarning(string.Format("[Guard] {0} {1}: NinjaTrader reports flat but no closing fill reached Guard — closing it from broker truth (P&L unknown).", leg.Account, leg.Contract));
                        // No fill reached Guard, so the P&L is passed as null (unknown).
                        rt.OnBrokerFlat(leg.Account, leg.Contract, default(double?));
                    }
                }

                // Timers of this mode whose legs are no longer in the book are dropped. ToList
                // collects the keys first, because the dictionary cannot be changed while it is
                // being enumerated.
                List<string> stale = _bookFlatSinceUtc.Keys
                    .Where(k => k.StartsWith(prefix, StringComparison.Ordinal) && !seen.Contains(k))
                    .ToList();
                foreach (string key in stale)
                    _bookFlatSinceUtc.Remove(key);
            }
            catch (Exception ex)
            {
                LogMonitorException("ReconcileBookWithBroker", ex);
            }
        }

        private List<GuardHold> CurrentHolds()
        {
            return HoldsAt(DateTime.UtcNow);
        }

        /// <summary>
        /// Returns an empty list when there is no engine or the engine throws, so callers can
        /// iterate without null checks.
        /// </summary>
        private List<GuardHold> HoldsAt(DateTime nowUtc)
        {
            try
            {
                return _guardEngine != null ? _guardEngine.HoldsAt(nowUtc) : new List<GuardHold>();
            }
            catch
            {
                return new List<GuardHold>();
            }
        }

        private static bool IsRuleHold(GuardHold h)
        {
            return h != null && h.Source == HoldSource.Rule;
        }

        private static bool IsDisconnectHold(GuardHold h)
        {
            // A disconnect hold must come from a rule; other sources with Disconnect mode do not
            // count.
            return h != null && h.Source == HoldSource.Rule && h.Mode == PauseModeType.Disconnect;
        }

        private static bool IsCancelAllHold(GuardHold h)
        {
            // A cancel-all hold is recognised by scope and mode alone, whatever its source.
            return h != null && h.Scope == HoldScope.AllEntries && h.Mode == PauseModeType.CancelOrders;
        }

        /// <summary>
        /// Two holds are the same when source, mode and rule ids match, with ids compared
        /// regardless of order. UntilUtc and scope are ignored, so a hold whose end time moves is
        /// not logged as a new lock.
        /// </summary>
        private static bool SameHold(GuardHold a, GuardHold b)
        {
            if (a == null || b == null || a.Source != b.Source || a.Mode != b.Mode)
                return false;

            List<string> idsA = a.RuleIds ?? new List<string>();
            List<string> idsB = b.RuleIds ?? new List<string>();
            // Null id lists count as empty, so two holds without ids compare equal.
            return idsA.Count == idsB.Count && !idsA.Except(idsB).Any();
        }

        /// <summary>
        /// Linear search over the engine's rules. Returns null for an empty id, when there is no
        /// engine, or when no rule has that id.
        /// </summary>
        private GuardRule RuleById(string id)
        {
            if (string.IsNullOrEmpty(id) || _guardEngine == null)
                return null;

            foreach (GuardRule rule in _guardEngine.Rules)
            {
                if (rule != null && rule.Id == id)
                    return rule;
            }
            return null;
        }

        /// <summary>
        /// Returns the first id that still resolves to a rule, skipping ids whose rules no longer
        /// exist.
        /// </summary>
        private GuardRule RuleOfHold(GuardHold h)
        {
            if (h == null || h.RuleIds == null)
                return null;

            foreach (string id in h.RuleIds)
            {
                GuardRule rule = RuleById(id);
                if (rule != null)
                    return rule;
            }
            return null;
        }

        private static bool EndsAtTheClose(GuardHold h)
        {
            // Whether the end time is the trading-day close is decided by TradingDay.IsTheClose
            // against the current time.
            return h != null && TradingDay.IsTheClose(h.UntilUtc, DateTime.UtcNow);
        }

        private static string LocalHm(DateTime utc)
        {
            return GuardPageView.LocalWhen(utc);
        }

        private string DescribeHold(GuardHold h)
        {
            if (h == null)
                return "";

            string what;
            switch (h.Source)
            {
                case HoldSource.Rule:
                    // An id whose rule no longer exists is shown as the raw id instead of a name.
                    IEnumerable<string> names = (h.RuleIds ?? new List<string>()).Select(id => RuleById(id)?.Name ?? id);
                    what = (h.Mode == PauseModeType.Disconnect ? "disconnect" : "pause") + " (" + string.Join(", ", names) + ")";
                    break;
                case HoldSource.AckBlock:
                    what = "acknowledge required";
                    break;
                case HoldSource.DailyTradeLimit:
                    what = "daily trade limit reached";
                    break;
                case HoldSource.WaitAfterTrade:
                    what = "wait after trade";
                    break;
                default:
                    what = h.Source.ToString();
                    break;
            }

            string until;
            // DateTime.MaxValue marks a hold with no end time, one that lasts until acknowledged.
            // For example, a disconnect hold for rule "A" ending at the close reads "disconnect
            // (A) until <local time> (end of trading day)".
            if (h.UntilUtc == DateTime.MaxValue)
                until = "until acknowledged";
            else if (EndsAtTheClose(h))
                until = "until " + LocalHm(h.UntilUtc) + " (end of trading day)";
            else
                until = "until " + LocalHm(h.UntilUtc);

            return what + " " + until;
        }

        private string DescribeHolds(List<GuardHold> holds)
        {
            if (holds == null || holds.Count == 0)
                return "none";
            // Each hold becomes one phrase, and the phrases are joined with "; ".
            return string.Join("; ", holds.Select(DescribeHold));
        }

        // Message for a fired rule: the engine's own text first, then the rule's custom
        // message, otherwise a summary built from the rule's conditions and action.
        private string GuardMessageFor(GuardRule rule)
        {
            if (rule == null)
                return "";

            string engineMessage;
            // Text cached by OnGuardStep in _ruleMessages wins over everything else, but only when
            // it is not blank.
            if (!string.IsNullOrEmpty(rule.Id) && _ruleMessages.TryGetValue(rule.Id, out engineMessage) && !string.IsNullOrWhiteSpace(engineMessage))
                return engineMessage;

            if (!string.IsNullOrWhiteSpace(rule.CustomMessage))
                return rule.CustomMessage;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Guard: " + rule.Name);
            sb.AppendLine();

            // Any failure while building the condition lines is swallowed. The message then keeps
            // its header and still gets the action line below.
            try
            {
                GuardRuntime runtime = ActiveRuntime();
                PersonBook book = runtime?.Book;
                GuardReadout readout = runtime == null ? null : runtime.Readout;

                foreach (GuardCondition condition in rule.Conditions ?? new List<GuardCondition>())
                {
                    switch (condition.Type)
                    {
                        case GuardConditionType.PsiBelow:
                            // The current PSI is shown with no decimals, or 0 when there is no
                            // engine.
                            sb.AppendLine(string.Format("• PSI {0:F0} dropped below your threshold of {1}", _engine?.CurrentPsi ?? 0d, condition.Threshold));
                            break;
                        case GuardConditionType.ConsecutiveLossesAtLeast:
                        {
                            // The streak counts only losses larger than MinLossUsdForStreak, and
                            // the note about the minimum appears only when that minimum is above
                            // zero.
                            int streak = book != null ? book.StreakAbove(rule.MinLossUsdForStreak) : 0;
                            string minLoss = rule.MinLossUsdForStreak > 0d ? string.Format(" (losses > ${0:F0})", rule.MinLossUsdForStreak) : "";
                            sb.AppendLine(string.Format("• {0} losses in a row{1} (your limit: {2})", streak, minLoss, condition.Threshold));
                            break;
                        }
                        case GuardConditionType.SessionPnlBelow:
                            // The realized figure is printed as a magnitude after a fixed "−$",
                            // and as 0 when there is no readout.
                            sb.AppendLine(string.Format("• Today's P&L −${0:F0} (your limit: −${1})", Math.Abs(readout != null ? readout.RealizedToday : 0d), condition.Threshold));
                            break;
                        case GuardConditionType.SessionMinutesOver:
                        {
                            DateTime? firstOpened = book?.FirstOpenedToday;
                            // Minutes since the first open today, clamped at zero, and 0 when
                            // nothing has opened. For example, a first open 95.6 minutes ago
                            // prints "96 min".
                            double minutes = firstOpened.HasValue ? Math.Max(0d, (DateTime.UtcNow - firstOpened.Value).TotalMinutes) : 0d;
                            sb.AppendLine(string.Format("• {0:F0} min trading (your limit: {1} min)", minutes, condition.Threshold));
                            break;
                        }
                        case GuardConditionType.UnrealizedPnlBelow:
                        {
                            double floating = readout != null ? readout.UnrealizedNow : double.NaN;
                            // NaN means there is no readout, so only the limit is stated.
                            sb.AppendLine(double.IsNaN(floating)
                                ? string.Format("• Floating loss over your limit of −${0}", condition.Threshold)
                                : string.Format("• Floating loss −${0:F0} (your limit: −${1})", Math.Abs(floating), condition.Threshold));
                            break;
                        }
                        case GuardConditionType.SingleTradeLossExceeds:
                        {
                            Decision lastClosed = book?.LastClosed;
                            // The P&L of the last closed decision is shown as a magnitude, and as
                            // 0 when nothing has closed.
                            double lastPnl = lastClosed != null ? DecisionOutcome.Pnl(lastClosed) : 0d;
                            sb.AppendLine(string.Format("• Your last trade lost ${0:F0} (your limit: ${1})", Math.Abs(lastPnl), condition.Threshold));
                            break;
                        }
                        case GuardConditionType.PriceBelow:
                        case GuardConditionType.PriceAbove:
                            sb.AppendLine(string.Format("• {0} reached your level {1}", InstrumentRoot.Of(condition.Instrument), GuardEngine.FormatPrice(condition.Threshold, 0d)));
                            break;
                    }
                }
            }
            catch
            {
            }

            sb.AppendLine();

            switch (rule.Action)
            {
                case GuardActionType.Disconnect:
                    // The lock length shown is never below 1 minute, even when LockMinutes is 0 or
                    // negative.
                    sb.Append("Disconnecting for " + Math.Max(1, rule.LockMinutes) + " min.");
                    break;
                case GuardActionType.TradingPause:
                {
                    int pauseMinutes = rule.EffectivePauseDurationMinutes;
                    // A pause of zero or fewer minutes is described as lasting to the end of the
                    // trading day. The pause mode chooses between blocked entries and a broker
                    // disconnect.
                    string span = pauseMinutes <= 0 ? "for the rest of the trading day (until 5 PM New York)" : "for " + pauseMinutes + " min";
                    sb.Append(rule.PauseMode == PauseModeType.CancelOrders ? "New entries blocked " + span + "." : "Broker disconnected " + span + ".");
                    break;
                }
                default:
                    sb.Append("This is a rule you set for yourself.");
                    break;
            }

            // TrimEnd drops the trailing newline left by the condition lines when no action text
            // follows.
            return sb.ToString().TrimEnd();
        }

        private void OnGuardStep(GuardStep step)
        {
            if (step == null)
                return;

            try
            {
                // Telemetry is forwarded only when the recorder is enabled. Null records are
                // skipped.
                if (CallbackRecorder.Enabled && step.Telemetry != null)
                {
                    foreach (GuardTriggerRecord record in step.Telemetry)
                    {
                        if (record != null)
                            CallbackRecorder.GuardTrigger(_clock.IsOnMainThread, _clock.Mode.ToString(), NinjaTrader.Core.Globals.Now, record.RuleId, record.RuleType, record.Action, record.Threshold, record.DecisionId, record.HoldUntilUtc, record.StrictLock, record.Outcome);
                    }
                }

                if (step.Messages != null)
                {
                    foreach (KeyValuePair<string, string> message in step.Messages)
                    {
                        // Messages are cached even when the checks below return early, so
                        // GuardMessageFor can use the engine's text later.
                        if (!string.IsNullOrEmpty(message.Key) && message.Value != null)
                            _ruleMessages[message.Key] = message.Value;
                    }
                }

                // Without an engine, a Guard licence, or active monitoring, nothing is shown or
                // enforced for this step.
                if (_guardEngine == null || !_licenseManager.HasGuard || !_monitoringEnabled)
                    return;

                // The pause baseline is captured here, before the UI work is queued, when a
                // cancel-all hold first appears. _pauseBaselineReady stops ApplyHoldTransitions
                // from capturing it a second time.
                bool wasCancelAll = step.HoldsBefore != null && step.HoldsBefore.Any(IsCancelAllHold);
                bool isCancelAll = step.HoldsAfter != null && step.HoldsAfter.Any(IsCancelAllHold);
                if (!wasCancelAll && isCancelAll && !_pauseBaselineReady)
                    CapturePauseBaseline();

                // The dispatcher is read into a local once, so the shutdown checks and BeginInvoke
                // all use the same instance.
                Dispatcher dispatcher = _uiDispatcher;
                if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                {
                    try
                    {
                        // BeginInvoke queues the step without waiting for it. Exceptions thrown
                        // while the dispatcher shuts down are swallowed, so that step is dropped.
                        dispatcher.BeginInvoke(new Action(() => ExecuteGuardStep(step)));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogMonitorException("OnGuardStep", ex);
            }
        }

        private void ExecuteGuardStep(GuardStep step)
        {
            try
            {
                // Runs on the UI thread. A null Fired list is treated as empty, so the pause
                // selection below still works.
                List<GuardRule> fired = step.Fired ?? new List<GuardRule>();

                foreach (GuardRule rule in fired)
                {
                    if (rule != null)
                        LogWarning(string.Format("[Guard] Rule fired — {0} → {1} ({2:HH:mm:ss})", rule.Name, rule.Action, DateTime.Now));
                }

                // All toast rules in a step share one window. The title joins their names, the
                // bodies are separated by blank lines, and the duration is the longest one. For
                // example, rules set to 5 s and 0 s give max(5, 8) = 8 s.
                List<GuardRule> toasts = (step.Notify ?? new List<GuardRule>())
                    .Where(r => r != null && r.Action == GuardActionType.Toast)
                    .ToList();
                if (toasts.Count > 0)
                {
                    string title = "Guard: " + string.Join(", ", toasts.Select(r => r.Name));
                    string body = string.Join("\n\n", toasts.Select(GuardMessageFor));
                    int seconds = toasts.Max(r => r.ToastDurationSeconds > 0 ? r.ToastDurationSeconds : 8);
                    try
                    {
                        new AlertToastWindow(body, false, title, seconds).Show();
                    }
                    catch
                    {
                    }
                }

                // Each fired disconnect rule gets its own preflight with its own message.
                foreach (GuardRule rule in fired.Where(r => r != null && r.Action == GuardActionType.Disconnect))
                    ShowGuardDisconnectPreflight(rule, GuardMessageFor(rule));

                List<GuardRule> acknowledge = (step.Acknowledge ?? new List<GuardRule>())
                    .Where(r => r != null)
                    .ToList();
                if (acknowledge.Count > 0)
                    ShowGuardAcknowledge(acknowledge);

                // OrderByDescending on a bool puts disconnecting rules first, meaning Disconnect
                // actions or pauses in Disconnect mode. The sort is stable, so ties keep their
                // fired order.
                GuardRule pauseRule = fired
                    .Where(r => r != null && (r.Action == GuardActionType.TradingPause || r.Action == GuardActionType.Disconnect))
                    .OrderByDescending(r => r.Action == GuardActionType.Disconnect || r.PauseMode == PauseModeType.Disconnect)
                    .FirstOrDefault();

                ApplyHoldTransitions(step.FlattenNow, pauseRule);
            }
            catch (Exception ex)
            {
                LogMonitorException("ExecuteGuardStep", ex);
            }
        }

        // Compares the current holds with the last seen set, logs starts and ends,
        // and runs the side effects of locks that began or ended.
        private void ApplyHoldTransitions(bool flattenNow, GuardRule firedPauseRule)
        {
            if (_guardEngine == null)
                return;

            // _lastHolds is replaced before the diff, so the next call compares against this
            // call's holds.
            DateTime nowUtc = DateTime.UtcNow;
            List<GuardHold> current = HoldsAt(nowUtc);
            List<GuardHold> previous = _lastHolds ?? new List<GuardHold>();
            _lastHolds = current;

            foreach (GuardHold hold in current)
            {
                // A hold is logged as started only when no hold in the previous set is the same by
                // SameHold.
                if (!previous.Any(p => SameHold(p, hold)))
                    LogWarning("[Guard] Lock started — " + DescribeHold(hold));
            }

            foreach (GuardHold hold in previous)
            {
                if (!current.Any(c => SameHold(hold, c)))
                    NinjaScript.Log("[Guard] Lock ended — " + DescribeHold(hold), LogLevel.Warning);
            }

            bool wasCancelAll = previous.Any(IsCancelAllHold);
            bool isCancelAll = current.Any(IsCancelAllHold);
            bool wasDisconnect = previous.Any(IsDisconnectHold);
            bool isDisconnect = current.Any(IsDisconnectHold);
            // Among several disconnect holds, the one that ends latest is used for the lock
            // effects.
            GuardHold disconnectHold = current.Where(IsDisconnectHold).OrderByDescending(h => h.UntilUtc).FirstOrDefault();

            // _pausedWasTimed is updated only while a disconnect hold exists, and keeps its last
            // value after the hold ends.
            if (isDisconnect)
                _pausedWasTimed = DisconnectEnd.Reconnects(current, nowUtc);

            // The fired rule is preferred. Otherwise the rule comes from the latest disconnect
            // hold, or failing that from the latest-ending rule hold.
            GuardRule pauseRule = firedPauseRule
                ?? RuleOfHold(disconnectHold ?? current.Where(IsRuleHold).OrderByDescending(h => h.UntilUtc).FirstOrDefault());

            if (isCancelAll && !wasCancelAll && !_pauseBaselineReady)
                CapturePauseBaseline();

            // Lock effects run only when a flatten is requested or a disconnect hold has just
            // appeared, not on every step while one lasts.
            bool disconnectStarted = isDisconnect && !wasDisconnect;
            if (flattenNow || disconnectStarted)
                ActivateLockEffects(pauseRule, flattenNow, disconnectStarted, disconnectHold);

            if (wasDisconnect && !isDisconnect)
                OnDisconnectLockEnded(current.Any(h => h.Scope == HoldScope.AllEntries));

            // This runs only when both kinds of all-entry lock are gone, once at least one of them
            // was active before.
            if ((wasCancelAll || wasDisconnect) && !isCancelAll && !isDisconnect)
                OnAllEntryLocksEnded();

            // The risk banner is cleared only when the last hold disappears and the engine reports
            // no active risk alert.
            if (previous.Count > 0 && current.Count == 0 && !_guardEngine.IsRiskAlertActive)
                _overlayWindow?.UpdateRiskAlertBanner(null);

            RefreshPauseBanner();
        }

        private void EnsureAcknowledgeDialog()
        {
            // The flag stops a second acknowledge dialog from opening while one is already
            // showing.
            if (_guardAcknowledgeOpen || _guardEngine == null)
                return;

            GuardHold ackHold = CurrentHolds().FirstOrDefault(h => h.Source == HoldSource.AckBlock);
            if (ackHold == null || ackHold.RuleIds == null || ackHold.RuleIds.Count == 0)
                return;

            List<GuardRule> rules = ackHold.RuleIds.Select(RuleById).Where(r => r != null).ToList();
            // If none of the hold's rule ids resolves, there is no rule to show, so the ids are
            // acknowledged directly to release the hold.
            if (rules.Count == 0)
            {
                try
                {
                    _guardRuntime?.OnAcknowledged(ackHold.RuleIds.ToList());
                }
                catch
                {
                }
                return;
            }

            ShowGuardAcknowledge(rules);
        }

        // Closes a position that opened while new trades were blocked.
        private void SealSlippedLeg(Execution fill, string posKey)
        {
            try
            {
                Account account = fill?.Account;
                Instrument instrument = fill?.Instrument;
                if (account == null || instrument?.MasterInstrument == null || _guardEngine == null)
                    return;

                // Fills from Guard's own reduce orders are ignored, so Guard does not try to close
                // its own closing trade.
                if (fill.Order != null && fill.Order.Name == "Guard reduce")
                    return;

                // The holds are read before the reduce starts, so the log and the toast give the
                // reason that applied at the fill.
                List<GuardHold> holds = CurrentHolds();
                // Only one reduce runs per position key. If another is in flight, including a
                // direction close, this fill is left to it.
                if (!_reduceInFlight.TryAdd(posKey, 1))
                    return;

                LogWarning(string.Format("[Guard] Seal — a new trade opened on {0} while new trades are blocked ({1}); closing it.", posKey, DescribeHolds(holds)));
                // The reduce keeps going while any hold remains, and its target is the full live
                // net position.
                RunReduceWithVerify(account, instrument, posKey,
                    () => _guardEngine != null && CurrentHolds().Count > 0,
                    liveNet => liveNet,
                    "seal: new trade while blocked");

                // The gate limits the toast only. The close above has already started.
                if (_slippedSealGate.IsActive())
                    return;

                _slippedSealGate.Set();
                string reason;
                // Reasons are checked in order: daily limit, then wait after trade, then
                // acknowledge, then the generic pause.
                if (holds.Any(h => h.Source == HoldSource.DailyTradeLimit))
                    reason = "your daily trade limit";
                else if (holds.Any(h => h.Source == HoldSource.WaitAfterTrade))
                    reason = "your wait after the last trade";
                else if (holds.Any(h => h.Source == HoldSource.AckBlock))
                    reason = "an acknowledge you still owe";
                else
                    reason = "your Guard pause";

                string msg = "A trade slipped past " + reason + " — closing it. (A market order can fill before NinjaTrader lets Guard cancel it; that round-trip is the cost.)";
                Dispatcher dispatcher = _uiDispatcher;
                if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                {
                    try
                    {
                        dispatcher.BeginInvoke(new Action(() => new AlertToastWindow(msg, true, "Meridian Guard — Trade Closed", 10).Show()));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogMonitorException("SealSlippedLeg", ex);
            }
        }

        private void ToastDirection(string msg, string title)
        {
            try
            {
                // The gate stops repeated direction toasts from stacking while it is active. It is
                // set before showing, so the next call returns early.
                if (_directionToastGate.IsActive())
                    return;

                _directionToastGate.Set();
                Dispatcher dispatcher = _uiDispatcher;
                if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                    dispatcher.BeginInvoke(new Action(() => new AlertToastWindow(msg, true, title, 10).Show()));
            }
            catch (InvalidOperationException)
            {
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogMonitorException("ToastDirection", ex);
            }
        }

        // Closes exactly the quantity that opened on the side the direction lock forbids.
        private void CloseDirectionExcess(Execution fill, string posKey, int qty)
        {
            try
            {
                Account account = fill?.Account;
                Instrument instrument = fill?.Instrument;
                if (account == null || instrument?.MasterInstrument == null || _guardEngine == null || qty <= 0)
                    return;

                // A ForbiddenSide of 0 means no side is forbidden. A negative value means the
                // short side is forbidden, so today is "Long only".
                int forbidden = _guardEngine.DirectionLock.ForbiddenSide;
                if (forbidden == 0)
                    return;

                Dispatcher dispatcher = _uiDispatcher;
                if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    return;

                LogWarning(string.Format("[Guard] Direction - {0} opened {1} on the forbidden side; closing exactly that.", posKey, qty));
                // The side and quantity are captured now and used later on the UI thread, where
                // StartDirectionClose runs.
                dispatcher.BeginInvoke(new Action(() => StartDirectionClose(account, instrument, posKey, forbidden, qty, fill)));
            }
            catch (Exception ex)
            {
                LogMonitorException("CloseDirectionExcess", ex);
            }
        }

        private void StartDirectionClose(Account acct, Instrument instr, string posKey, int forbidden, int qty, Execution fill)
        {
            DirClose close;
            // A close already running for this key absorbs the new quantity instead of starting a
            // second timer. For example, 2 owed plus a new fill of 1 gives 3 owed.
            if (_dirCloses.TryGetValue(posKey, out close))
            {
                close.Run.Owed += qty;
                close.LastFill = fill;
                return;
            }

            close = new DirClose
            {
                Acct = acct,
                Instr = instr,
                LastFill = fill,
                Run = new DirectionCloseRun { Forbidden = forbidden, Owed = qty }
            };
            // The close is registered before its timer starts, so later fills for this key find
            // it.
            _dirCloses[posKey] = close;

            Nt8DirCloseBroker broker = new Nt8DirCloseBroker(this, close);
            // The first tick comes after 400 ms, and DirectionCloseTick then slows the interval to
            // 900 ms.
            close.Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            close.Timer.Tick += (s, e) => DirectionCloseTick(posKey, close, broker);
            close.Timer.Start();

            // A negative forbidden side means shorts are forbidden, so "Long only" is allowed.
            string allowed = forbidden < 0 ? "Long only" : "Short only";
            ToastDirection("Today is " + allowed + ". An order opened " + qty + (qty == 1 ? " contract" : " contracts") + " the other way (a market order can fill before NinjaTrader lets Guard cancel it, or a reversal) - closing exactly that. Your earlier position is not touched.", "Meridian Guard - Trade Closed");
        }

        private static bool IsWorking(Order o)
        {
            // An order counts as working while it is pending, accepted, part filled, working, or
            // being changed.
            return o != null
                && (o.OrderState == OrderState.TriggerPending
                    || o.OrderState == OrderState.Accepted
                    || o.OrderState == OrderState.PartFilled
                    || o.OrderState == OrderState.Working
                    || o.OrderState == OrderState.ChangePending);
        }

        private void DirectionCloseTick(string posKey, DirClose c, IDirCloseBroker broker)
        {
            try
            {
                c.Timer.Interval = TimeSpan.FromMilliseconds(900);

                // The close must own the key in _reduceInFlight before it acts. It gives up after
                // 20 failed tries, about 0.4 s plus 19 × 0.9 s, which is roughly 17.5 s.
                if (!c.HoldsKey)
                {
                    if (_reduceInFlight.TryAdd(posKey, 1))
                    {
                        c.HoldsKey = true;
                    }
                    else
                    {
                        c.KeyWaits++;
                        if (c.KeyWaits >= 20)
                            EndDirectionClose(posKey, c, false, broker);
                        return;
                    }
                }

                // DirectionCloseRun.Tick moves the close forward. Any status other than Running
                // ends it, and only Done counts as success.
                DirCloseStatus status = c.Run.Tick(broker);
                if (status != DirCloseStatus.Running)
                    EndDirectionClose(posKey, c, status == DirCloseStatus.Done, broker);
            }
            catch (Exception ex)
            {
                LogMonitorException("DirectionCloseTick", ex);
                // On an exception the close is ended as failed, so its timer does not keep firing.
                EndDirectionClose(posKey, c, false, broker);
            }
        }
    }
}
