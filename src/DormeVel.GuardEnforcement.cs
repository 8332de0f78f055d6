/*
 * Enforces trading-guard decisions against live accounts: it judges new entry orders, trims
 * positions that slip in during a pause or grow past the size cap, flattens and disconnects when a
 * lock fires, and restores connections when the lock ends. A pause-start baseline is captured per
 * account and instrument and ratcheted on later fills; the slipped-entry seal reduces back toward
 * that baseline. Reduces and flattens share one pattern: submit once, then a 900 ms UI timer polls
 * a FlattenVerifier until it confirms or gives up, and then an alert is shown. The
 * `_reduceInFlight` map is a per-position single-flight gate that the entry points claim and the
 * reduce driver or direction close releases.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.Core;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class DormeVel : AddOnBase
    {
        private void EndDirectionClose(string posKey, DirClose c, bool ok, IDirCloseBroker broker)
        {
            // The timer is stopped first so no further ticks drive this close while it is being
            // torn down; a failure to stop is swallowed because teardown must still finish.
            try { if (c.Timer != null) c.Timer.Stop(); } catch { }
            // Counts our own close orders that were still live when we gave up; it feeds both the
            // log line and which manual-close toast text is chosen.
            int stillWorking = 0;
            // On success nothing is cancelled. On give-up each order is refreshed from the broker
            // before its Working flag is trusted, and cancels are not re-sent for orders that
            // already have one pending.
            if (!ok)
            {
                foreach (var order in c.Run.Orders)
                {
                    try
                    {
                        broker.Refresh(order);
                        // Only orders still working are counted. An order that filled or died
                        // since the last check is skipped, so the count reflects what the trader
                        // must still look at.
                        if (!order.Working) continue;
                        if (!order.CancelSent) broker.Cancel(order);
                        stillWorking++;
                    }
                    catch { }
                }
            }
            // Unregistering before the size-cap call below lets that call run against a position
            // with no direction close attached.
            _dirCloses.Remove(posKey);
            // The in-flight key is released only when this close claimed it. Releasing it here,
            // before MaybeEnforceSizeCap, matters because the cap enforcer's TryAdd on the same
            // key would otherwise fail and the cap would be skipped.
            if (c.HoldsKey) { _reduceInFlight.TryRemove(posKey, out _); }
            // Example: owed 3 and filled 1 on a give-up gives the "could not close the 2
            // contract(s)" toast. A give-up with all 3 filled falls through to the LegsLeft check
            // instead.
            int done = c.Run.FilledTotal, owed = c.Run.Owed;
            LogWarning(String.Format(
                "[Guard] Direction close {0} on {1}: closed {2} of {3}; our closes still working {4}.",
                ok ? "done" : "GAVE UP", posKey, done, owed, stillWorking));
            // The manual-close toast appears only when contracts opened against the day's
            // direction remain. The bracket-size warning is used only when the close counts as
            // complete and protective legs were left in place.
            if (!ok && done < owed)
                ToastDirection(
                    "Guard could not close the " + (owed - done) + " contract(s) opened against today's direction on "
                    + (c.Instr.MasterInstrument.Name) + (stillWorking > 0
                        ? ". Its close order is still working and a cancel was sent - check your orders, then close what is left yourself."
                        : " - close them yourself.")
                    , "Meridian Guard - Close It Manually");
            else if (c.LegsLeft)
                ToastDirection("Closed what went against today's direction on " + c.Instr.MasterInstrument.Name
                    + ". Your stop / target orders were left working for the position you still hold - check their size."
                    , "Meridian Guard - Check Orders");
            // Close landed: run the max-size cap now.
            if (c.LastFill != null) MaybeEnforceSizeCap(c.LastFill, posKey);
        }

        // Entry Order Shield - every account order update routes here; only live orders that are
        // not buy-to-cover are judged. Returns the cancel reason for the account handler to log as
        // blocked; everything else returns null untouched.
        private string JudgeEntryOrder(Order order, Account acct, DateTime atUtc)
        {
            // Any exception is logged and turned into null, so a fault in judging never blocks an
            // order by accident.
            try
            {
                if (order == null || acct == null || order.Instrument == null || _guardEngine == null) return null;
                // The runtime is chosen by the account's inferred trading mode; when none exists
                // for that mode the order is left alone.
                var mode = TradingClock.InferMode(acct);
                var rt = RuntimeFor(mode);
                if (rt == null) return null;
                string id = NtOrderId(order, null);
                // Side is taken from the order action through GuardOrderPolicy and reused both for
                // the engine's intent and for the long/short toast wording (positive means long).
                int side = GuardOrderPolicy.SideOf(order.OrderAction);
                // Only Submitted and Working count as live; accepted, filled, cancelled and other
                // states are only reported as observed.
                bool live = order.OrderState == OrderState.Submitted || order.OrderState == OrderState.Working;
                // A terminal/observed order is only reported as observed.
                if (!live || order.OrderAction == OrderAction.BuyToCover || !_licenseManager.HasGuard) { rt.OnOrderObserved(acct.Name, id, order.Name, order.Instrument.FullName, side); return null; }
                // The intent carries the current net position and flags OCO-linked orders as
                // bracket legs, so the engine can tell a new entry from a protective leg or a
                // reduce.
                var v = rt.OnEntryOrder(new EntryIntent
                {
                    Account = acct.Name, Contract = order.Instrument.FullName, OrderId = id, OrderName = order.Name,
                    OrderType = order.OrderType.ToString(), Side = side, Qty = order.Quantity,
                    IsBracketLeg = !string.IsNullOrEmpty(order.Oco), NetPosition = NetPositionFor(acct, order.Instrument), At = atUtc,
                    Root = order.Instrument.MasterInstrument == null ? null : order.Instrument.MasterInstrument.Name
                });
                // A null verdict or one without Cancel lets the order through unchanged.
                if (v == null || !v.Cancel) return null;
                // Only direction-lock cancels get a toast here; other reasons are only logged. The
                // lock's side and end time are read from the engine at this moment.
                if (v.Reason == "direction")
                {
                    var dl = _guardEngine.DirectionLock;
                    ToastDirection("Cancelled " + (side > 0 ? "a long" : "a short") + " entry on " + (order.Instrument.MasterInstrument == null ? "" : order.Instrument.MasterInstrument.Name)
                        + " - today is " + (dl.Side == DayDirection.LongOnly ? "Long only" : "Short only") + " (until " + LockWording.When(dl.UntilUtc, null) + "). Closing and reducing are never blocked.", "Meridian Guard - Today's Direction");
                }
                // A failed cancel is logged, but the method still returns the reason below, so the
                // caller records the order as blocked even if the broker rejected the cancel.
                try { acct.Cancel(new[] { order }); } catch (Exception cx) { LogWarning("[Guard] Failed to cancel blocked entry order: " + cx.Message); }
                // The same order id is logged only once, since later state updates for it route
                // back here. A null id gets a fresh random key, so such orders are logged on every
                // call.
                if (_guardCancelLogged.TryAdd(id ?? System.Guid.NewGuid().ToString("N"), 0))
                {
                    // RuleById is looked up once for the null check and again for the name; when
                    // the rule is not found, the raw rule id is shown in brackets.
                    string ruleSuffix = string.IsNullOrEmpty(v.RuleId) ? "" : " (" + (RuleById(v.RuleId) == null ? v.RuleId : RuleById(v.RuleId).Name) + ")";
                    LogWarning(string.Format("[Guard] Cancelled new entry order {0} — {1} {2} {3} {4} on {5} — {6}{7}",
                        order.Name, order.OrderAction, order.Quantity, order.OrderType, order.Instrument.FullName, acct.Name, v.Reason ?? "blocked", ruleSuffix));
                }
                // A verdict with no reason still counts as blocked, and the caller receives the
                // literal "blocked".
                return v.Reason ?? "blocked";
            }
            catch (Exception ex) { LogMonitorException("JudgeEntryOrder", ex); return null; }
        }

        // Snapshot every monitored account's current net position at pause start, so the
        // slipped-entry protector can tell a fresh entry that slipped in while paused from
        // the position carried into the pause.
        private void CapturePauseBaseline()
        {
            // The ready flag is cleared before the snapshot clears and refills the maps, so the
            // seal and ratchet paths, which check this flag first, skip fills while the data is
            // only half built.
            _pauseBaselineReady = false;
            CaptureBaselineSnapshot();
            // The flag is set once the snapshot returns, including when its own catch swallowed an
            // error partway through.
            _pauseBaselineReady = true;
        }

        private void CaptureBaselineSnapshot()
        {
            try
            {
                // All three maps are rebuilt together, so a baseline never mixes accounts or
                // positions from an earlier pause.
                _pauseBaselineNetQty.Clear();
                _pauseBaselineAccounts.Clear();
                _pauseBaselineRatchet.Clear();
                List<Account> snapshot;
                // The subscribed list is copied under the lock and then enumerated outside it, so
                // slow position reads do not hold `_accountsLock`.
                lock (_accountsLock)
                {
                    snapshot = new List<Account>(_subscribedAccounts);
                }
                foreach (var acct in snapshot)
                {
                    if (acct == null || String.IsNullOrEmpty(acct.Name)) continue;
                    // An account is recorded as monitored even when it has no open positions. A
                    // later slipped entry on it then finds no ratchet entry and reads a baseline
                    // of 0, meaning flat.
                    _pauseBaselineAccounts[acct.Name] = (byte)1;
                    try
                    {
                        foreach (Position pos in acct.Positions)
                        {
                            if (pos == null || pos.MarketPosition == MarketPosition.Flat) continue;
                            MasterInstrument mi = pos.Instrument == null ? null : pos.Instrument.MasterInstrument;
                            if (mi == null) continue;
                            // The sign encodes direction: long 2 is stored as +2 and short 2 as
                            // -2. The reduce formulas compare against these signed values.
                            int signedQty = pos.MarketPosition == MarketPosition.Long ? pos.Quantity : -pos.Quantity;
                            // The key pairs the account with the master instrument name, not the
                            // full contract name, so two expiries of one root share a single
                            // baseline.
                            string key = PositionKey(acct.Name, mi.Name);
                            _pauseBaselineNetQty[key] = signedQty;
                            // The fixed net map and the ratchet map start equal; only the ratchet
                            // is moved afterwards by MaybeRatchetBaseline, and the seal reads the
                            // ratchet.
                            _pauseBaselineRatchet[key] = signedQty; // seed of the re-reduce ratchet
                        }
                    }
                    catch { /* skip this account if its position enumeration throws */ }
                }
            }
            catch (Exception ex)
            {
                LogMonitorException("CaptureBaselineSnapshot", ex);
            }
        }

        // Called on every Execution. If a cancel-all Guard hold is active and the position
        // moved past the pre-pause baseline, submit a reducing Market order on the offending
        // account to bring the position back toward the baseline.
        private void MaybeSealSlippedEntry(Execution fill, string posKey)
        {
            try
            {
                if (_guardEngine == null || fill == null) return;

                // The holds are copied once so the ack-block check and the cancel-all check see
                // the same set, and the log describes that same set.
                var sealHolds = new List<GuardHold>(CurrentHolds());
                bool ackBlockActive = sealHolds.Any(h => h.Source == HoldSource.AckBlock);
                // Sealing happens only under a cancel-all hold; other hold kinds leave fills
                // alone.
                if (!sealHolds.Any(IsCancelAllHold)) return;

                // Need a pre-pause baseline to know where we should seal back to.
                if (!_pauseBaselineReady) return;

                Account acct = fill.Account;
                string acctName = acct == null ? null : acct.Name;
                Instrument instr = fill.Instrument;
                if (String.IsNullOrEmpty(acctName) || instr == null || instr.MasterInstrument == null) return;

                // A fill on an account that was not subscribed when the baseline was taken cannot
                // be compared with anything, so it is only logged.
                if (!_pauseBaselineAccounts.ContainsKey(acctName))
                {
                    LogWarning(String.Format("[Guard] Slipped entry on {0} but account {1} was not monitored at start — no baseline; not reduced.", posKey, acctName));
                    return;
                }

                int baseline;
                // The result of TryGetValue is ignored, so an instrument that was flat at pause
                // start keeps the default baseline of 0.
                _pauseBaselineRatchet.TryGetValue(posKey, out baseline);
                int netAfterFill = NetPositionFor(acct, instr);
                // A zero result means the live net is not past the baseline, so no reduce is
                // needed.
                int reduceBy = GuardOrderPolicy.SlippedReduceQty(netAfterFill, baseline, true, true);
                if (reduceBy == 0) return;

                // Single-flight per position: never queue a second reduce while one is still working.
                if (!_reduceInFlight.TryAdd(posKey, (byte)1)) return;
                LogWarning(String.Format("[Guard] Slipped entry during {0} — reducing {1} by {2} back to baseline {3} (live {4}; locks: {5})",
                    ackBlockActive ? "ack-block" : "pause", posKey, Math.Abs(reduceBy), baseline, netAfterFill, DescribeHolds(sealHolds)));
                // The baseline value is captured here, so the verifier keeps measuring against the
                // ratchet as it stood at this fill. The reduce stops being enforced as soon as no
                // cancel-all hold remains.
                RunReduceWithVerify(acct, instr, posKey,
                    () => _guardEngine != null && CurrentHolds().Any(IsCancelAllHold),
                    live => GuardOrderPolicy.SlippedReduceQty(live, baseline, true, true),
                    "slipped-entry during " + (ackBlockActive ? "ack-block" : "pause"));

                // One toast per wall-clock burst so the trader sees what's happening.
                if (!_slippedSealGate.IsActive())
                {
                    _slippedSealGate.Set();
                    int units = Math.Abs(reduceBy);
                    int held = Math.Abs(baseline);
                    // Example: baseline -2 with reduceBy 1 reads "trimming 1 contract back to 2
                    // contracts"; a baseline of 0 reads "back to flat".
                    string baselineText = held == 0
                        ? "flat"
                        : held.ToString() + (held == 1 ? " contract" : " contracts");
                    string slipMsg = "A trade slipped in during your pause — trimming "
                        + units.ToString() + (units == 1 ? " contract" : " contracts")
                        + " back to " + baselineText + ".";
                    // The dispatcher is read into a local once, so the shutdown checks and
                    // BeginInvoke all use the same instance. A window may only be created on the
                    // UI thread.
                    System.Windows.Threading.Dispatcher d = _uiDispatcher;
                    if (d != null && !d.HasShutdownStarted && !d.HasShutdownFinished)
                    {
                        try
                        {
                            d.BeginInvoke(new Action(() =>
                            {
                                new AlertToastWindow(slipMsg, true, "Meridian Guard — Trade Reduced", 10).Show();
                            }));
                        }
                        catch (InvalidOperationException) { /* dispatcher shutting down */ }
                        catch (TaskCanceledException) { /* dispatcher shutting down */ }
                    }
                }
            }
            catch (Exception ex) { LogMonitorException("MaybeSealSlippedEntry", ex); }
        }

        // Enforces the configured Max Position Size on every account. If a fill pushes the
        // position over the cap, queues a reducing Market order on the offending account.
        private void MaybeEnforceSizeCap(Execution fill, string posKey)
        {
            try
            {
                // Every switch is checked up front: a Guard license, the engine's order-limit
                // enforcement flag, and a positive cap. A cap of 0 or less means no cap.
                if (fill == null || _guardEngine == null || !_licenseManager.HasGuard || !_guardEngine.EnforceOrderLimits) return;
                int hardCap = _guardEngine.HardMaxContracts;
                if (hardCap <= 0) return;
                // Never reduce our own guard-driven reduce orders (would ping-pong).
                if (fill.Order != null && fill.Order.Name == "Guard reduce") return;
                Account acct = fill.Account;
                Instrument instr = fill.Instrument;
                if (acct == null || instr == null || instr.MasterInstrument == null) return;
                int netAfterFill = NetPositionFor(acct, instr);
                // A zero reduce size means the live net is within the cap. Only positions that
                // actually exceed it go on to claim the gate.
                if (GuardOrderPolicy.SizeCapReduceQty(netAfterFill, hardCap) == 0) return;
                if (!_reduceInFlight.TryAdd(posKey, (byte)1)) return; // a reduce is already in flight
                LogWarning(String.Format("[Guard] Position over max size on {0} — trimming live {1} back to {2}.",
                    posKey, netAfterFill, hardCap));
                // The enforcing check and the reduce size re-read the engine's current cap on each
                // verifier pass, so a cap change or a disabled limit during the run takes effect
                // at once.
                RunReduceWithVerify(acct, instr, posKey,
                    () => _licenseManager.HasGuard && _guardEngine != null && _guardEngine.EnforceOrderLimits && _guardEngine.HardMaxContracts > 0,
                    liveNet => GuardOrderPolicy.SizeCapReduceQty(liveNet, _guardEngine.HardMaxContracts),
                    "over max position size");

                if (!_sizeCapReduceGate.IsActive())
                {
                    _sizeCapReduceGate.Set();
                    // The toast size comes from the fill-time net, while the order itself is sized
                    // from the live net when it is submitted; the two can differ.
                    int units = Math.Abs(GuardOrderPolicy.SizeCapReduceQty(netAfterFill, hardCap));
                    string capMsg = "A fill pushed you over your " + hardCap.ToString() + "-contract max — trimming "
                        + units.ToString() + (units == 1 ? " contract" : " contracts")
                        + " back to your " + hardCap.ToString() + " limit.";
                    System.Windows.Threading.Dispatcher d = _uiDispatcher;
                    if (d != null && !d.HasShutdownStarted && !d.HasShutdownFinished)
                    {
                        try
                        {
                            d.BeginInvoke(new Action(() =>
                            {
                                new AlertToastWindow(capMsg, true, "Meridian Guard — Position Trimmed", 10).Show();
                            }));
                        }
                        catch (InvalidOperationException) { /* dispatcher shutting down */ }
                        catch (TaskCanceledException) { /* dispatcher shutting down */ }
                    }
                }
            }
            catch (Exception ex) { LogMonitorException("MaybeEnforceSizeCap", ex); }
        }

        // Shared reduce driver for the slipped-entry seal and the max-position-cap enforcer.
        // Reads the LIVE net off the account on each check, cancels the account's own working
        // bracket/entry legs on the instrument, submits one Market reduce, and verifies on a
        // 900 ms timer. If the excess cannot be confirmed cleared it alerts - it never escalates
        // to a full flatten. The caller's in-flight gate is released when the driver ends.
        private void RunReduceWithVerify(Account acct, Instrument instr, string posKey,
            Func<bool> stillEnforcing, Func<int, int> reduceSignedFor, string reason)
        {
            // Re-run on the UI thread; a dispatcher that is gone frees the gate.
            if (_uiDispatcher != null && !_uiDispatcher.CheckAccess())
            {
                // If the UI dispatcher is shutting down, the method cannot run on it. The gate is
                // freed here so the position is not locked out of later reduces.
                if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
                {
                    _reduceInFlight.TryRemove(posKey, out _);
                    return;
                }
                try
                {
                    // The whole call is queued again on the UI thread. On that second entry
                    // CheckAccess passes, and the timer and order calls then run where the
                    // DispatcherTimer requires them.
                    _uiDispatcher.BeginInvoke(new Action(() =>
                        RunReduceWithVerify(acct, instr, posKey, stillEnforcing, reduceSignedFor, reason)));
                }
                catch
                {
                    _reduceInFlight.TryRemove(posKey, out _); // never leak on dispatcher failure
                }
                return;
            }

            // `armed` records whether the verify timer took over ownership of the gate. Every
            // other exit is covered by the finally below.
            bool armed = false;
            try
            {
                // Bad inputs return here, and the finally still releases the gate.
                if (acct == null || instr == null || instr.MasterInstrument == null) return;
                // The verifier sees 0 remaining as soon as enforcement lapses, so it can finish as
                // confirmed instead of fighting a cleared lock.
                Func<int> remaining = () => !stillEnforcing() ? 0
                    : Math.Abs(reduceSignedFor(NetPositionFor(acct, instr)));

                // The reduce closer: side from the LIVE net, cancel working legs, then submit.
                Action submitReduce = () =>
                {
                    try
                    {
                        // Each submit re-checks enforcement, so a lock that ended between ticks
                        // causes no new order.
                        if (!stillEnforcing()) return; // a lock cleared mid-flight stays cleared
                        int net = NetPositionFor(acct, instr);
                        // The excess is capped at the live position size, so a reduce never
                        // crosses through flat. Example: net +3 with a formula result of 5 sells
                        // 3.
                        int excess = Math.Min(Math.Abs(reduceSignedFor(net)), Math.Abs(net));
                        if (excess <= 0 || net == 0) return;
                        // Long positions are sold and short positions are bought back; the side
                        // always follows the live net, not the original fill.
                        OrderAction action = net > 0 ? OrderAction.Sell : OrderAction.BuyToCover;
                        // Cancel the account's own working bracket/entry legs on this instrument
                        // first, then submit one reduce sized by the seal/cap formula.
                        try
                        {
                            var legs = new List<Order>();
                            foreach (Order o in acct.Orders)
                            {
                                if (o == null || o.Instrument == null) continue;
                                // Only orders in the four active states, on the same full
                                // contract, and whose names GuardOrderPolicy marks as cancel-first
                                // are removed before the reduce.
                                if ((o.OrderState == OrderState.Working || o.OrderState == OrderState.Accepted
                                     || o.OrderState == OrderState.TriggerPending
                                     || o.OrderState == OrderState.ChangePending)
                                    && GuardOrderPolicy.CancelBeforeFlatten(o.Name)
                                    && o.Instrument.FullName == instr.FullName)
                                    legs.Add(o);
                            }
                            if (legs.Count > 0)
                            {
                                LogWarning(
                                    "[Guard] Reduce — cancelling " + legs.Count.ToString() + " working bracket/entry leg(s) on "
                                    + instr.MasterInstrument.Name + " first.");
                                acct.Cancel(legs);
                            }
                        }
                        catch (Exception px) { LogWarning("[Guard] Reduce pre-cancel failed (" + reason + "): " + px.Message); }
                        // The order name "Guard reduce" is the marker that the size-cap enforcer,
                        // the ratchet and reduceWorking all use to recognise our own reduce
                        // orders.
                        Order order = acct.CreateOrder(instr, action, OrderType.Market, OrderEntry.Automated, TimeInForce.Day,
                            excess, 0, 0, "", "Guard reduce", Globals.MaxDate, null);
                        // A failed pre-cancel is logged above, but the reduce is still submitted.
                        acct.Submit(new[] { order });
                        LogWarning(String.Format("[Guard] Reduce submitted: {0} {1} {2} (reason: {3})",
                            action, excess, instr.MasterInstrument.Name, reason));
                    }
                    catch (Exception ex) { LogWarning("[Guard] Reduce submit failed (" + reason + "): " + ex.Message); }
                };

                // While a "Guard reduce" order is still live, the verifier can hold off instead of
                // stacking another reduce; an error reading orders is treated as nothing working.
                Func<bool> reduceWorking = () =>
                {
                    try
                    {
                        foreach (Order o in acct.Orders)
                        {
                            if (o == null) continue;
                            if (o.Name != "Guard reduce") continue;
                            if (o.OrderState == OrderState.Working || o.OrderState == OrderState.Accepted
                                || o.OrderState == OrderState.TriggerPending || o.OrderState == OrderState.ChangePending)
                                return true;
                        }
                    }
                    catch { }
                    return false;
                };

                // The verifier receives the remaining-excess probe, the submit action and the
                // working-order probe. The numeric arguments are its own settings and match those
                // used by RunFlattenWithVerify.
                FlattenVerifier v = new FlattenVerifier(remaining, submitReduce, 3, 3, 18, reduceWorking, 2);
                LogWarning("[Guard] ReduceWithVerify START (" + reason + ") — excess=" + remaining().ToString());
                // If Start reports ConfirmedFlat, no timer is armed, and the finally releases the
                // gate.
                FlattenStatus reduceStatus = v.Start();
                if (reduceStatus == FlattenStatus.ConfirmedFlat)
                {
                    LogWarning("[Guard] ReduceWithVerify — already at baseline.");
                    return;
                }
                System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer {
                    Interval = TimeSpan.FromMilliseconds(900)
                };
                timer.Tick += (s, e) =>
                {
                    FlattenStatus st;
                    // An exception from Tick counts as GaveUp, so the timer stops and the gate is
                    // released instead of ticking forever.
                    try { st = v.Tick(); }
                    catch (Exception ex) { LogMonitorException("ReduceWithVerify.Tick", ex); st = FlattenStatus.GaveUp; }
                    if (st == FlattenStatus.Pending) return;
                    timer.Stop();
                    { _reduceInFlight.TryRemove(posKey, out _); }
                    if (st == FlattenStatus.ConfirmedFlat)
                    {
                        LogWarning("[Guard] ReduceWithVerify CONFIRMED at baseline after " + v.Attempts.ToString() + " attempt(s).");
                        return;
                    }
                    // On give-up the remaining excess is re-read once for the log and the alert.
                    // The alert fires even if that value is 0 at this point.
                    int left = remaining();
                    LogWarning("[Guard] ReduceWithVerify COULD NOT CONFIRM — ~" + left.ToString() + " excess contract(s) may remain. Alerting; NOT escalating to a full flatten (would close the legit baseline).");
                    ShowFlattenFailedAlert(left, reason + " (reduce)");
                };
                timer.Start(); armed = true;
                return;
            }
            catch (Exception ex) { LogMonitorException("RunReduceWithVerify", ex); }
            finally { if (!armed) { _reduceInFlight.TryRemove(posKey, out _); } } // never leak the in-flight gate past a non-arming exit
        }

        // Ratchet the pause-start baseline on every position-changing fill. Skipped while a
        // reduce is in flight on the position (the reduce's own fill must never move the
        // baseline) and for our own guard reduce orders.
        private void MaybeRatchetBaseline(string posKey, Order fillOrder, Account acct, Instrument instr)
        {
            try
            {
                // The ratchet moves only while a baseline exists; between pauses fills are
                // ignored.
                if (!_pauseBaselineReady) return;
                // While a reduce is in flight, fills are skipped so the reduce's own fill cannot
                // shift the level it is reducing toward.
                if (_reduceInFlight.ContainsKey(posKey)) return;
                if (fillOrder != null && fillOrder.Name == "Guard reduce") return;
                if (acct == null || instr == null || instr.MasterInstrument == null) return;
                int liveNet = NetPositionFor(acct, instr);
                // A position first seen after the pause started begins from 0, matching the flat
                // default the seal uses. The rule for moving the level is
                // GuardOrderPolicy.RatchetToward.
                _pauseBaselineRatchet.AddOrUpdate(posKey,
                    GuardOrderPolicy.RatchetToward(0, liveNet),
                    (k, old) => GuardOrderPolicy.RatchetToward(old, liveNet));
            }
            catch (Exception ex) { LogMonitorException("MaybeRatchetBaseline", ex); }
        }

        // Fires when the last Guard entry lock ends. Resets the pause-slip baseline so a
        // fresh capture owns the next pause session.
        private void OnAllEntryLocksEnded()
        {
            // The ready flag is cleared before the maps, so concurrent fills stop using the
            // baseline before its contents disappear.
            _pauseBaselineReady = false;
            _pauseBaselineNetQty.Clear();
            _pauseBaselineAccounts.Clear();
            _pauseBaselineRatchet.Clear();
            // Passing null clears the risk banner on the overlay, if one exists.
            if (_overlayWindow != null) _overlayWindow.UpdateRiskAlertBanner(null);
            LogWarning(String.Format("[Guard] Trading pause ended — new entries allowed again (unless a standing limit says otherwise). {0:HH:mm:ss}", DateTime.Now));
        }

        // A disconnect-kind Guard lock ended. A timed disconnect reconnects exactly the
        // connections it dropped; otherwise the trader is told to reconnect by hand.
        private void OnDisconnectLockEnded(bool entriesStillBlocked)
        {
            // Read before unsubscribing, so the non-timed branch knows whether a reconnect watch
            // had been running and the trader needs the reconnect prompt.
            bool wasWatching = _onConnectionStatusDuringPause != null;
            UnsubscribeReconnectGuard();
            // Only a timed disconnect with saved connections reconnects on its own; any other end
            // just resets the saved state.
            if (_pausedWasTimed && _pausedConnections != null && _pausedConnections.Count > 0)
            {
                // The saved list is taken into a local and the fields are cleared before any
                // Connect call, so a second end event cannot reconnect the same list.
                List<ConnectOptions> toReconnect = _pausedConnections;
                _pausedConnections = null;
                _pausedWasTimed = false;
                int reconnected = 0;
                int failed = 0;
                foreach (ConnectOptions options in toReconnect)
                {
                    if (options == null) continue;
                    try
                    {
                        // Each connection is tried on its own, so one failed login does not stop
                        // the rest. Null entries are skipped and are not counted.
                        Connection.Connect(options);
                        reconnected++;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        LogWarning("[Guard] Auto-reconnect of one connection failed: " + ex.Message);
                    }
                }
                try
                {
                    string stillBlocked = entriesStillBlocked ? " New entries are still blocked by another Guard lock." : "";
                    // Example: 2 reconnected and 1 failed gives "reconnected 2 of 3" with the
                    // longer, warning-style toast.
                    if (failed == 0)
                        new AlertToastWindow("Disconnect ended — order tools back online." + stillBlocked,
                            false, "Meridian Guard — Reconnected", 8).Show();
                    else
                        new AlertToastWindow(String.Format("Disconnect ended — reconnected {0} of {1}; reconnect the rest manually.{2}",
                            reconnected, reconnected + failed, stillBlocked), true, "Meridian Guard — Reconnect", 12).Show();
                }
                catch { /* overlay may not be ready yet */ }
            }
            else
            {
                _pausedConnections = null;
                _pausedWasTimed = false;
                // Without a reconnect watch there is nothing to report, so no toast is shown.
                if (wasWatching)
                {
                    try
                    {
                        new AlertToastWindow("Disconnect ended — reconnect to resume trading.", true, "Meridian Guard — Reconnect", 12).Show();
                    }
                    catch { /* overlay may not be ready yet */ }
                }
            }
        }

        // Applies a Guard lock's flatten and/or disconnect effects.
        private void ActivateLockEffects(GuardRule rule, bool flattenNow, bool disconnectNow, GuardHold discHold)
        {
            string ruleName = rule == null ? "Guard" : rule.Name;
            LogWarning(String.Format("[Guard] Lock effects — rule: {0} | flatten: {1} | disconnect: {2} | {3}",
                ruleName, flattenNow, disconnectNow, DescribeHolds(CurrentHolds())));
            // Open count up-front so the immediate-disconnect path can skip the flatten phase.
            int totalOpenQty = 0;
            // Set when an account's positions cannot be read. Such an account is then treated as
            // possibly open, never as flat.
            bool unread = false;
            List<Account> activeAccounts;
            // The subscribed accounts are copied under the lock once, and the same list is used
            // for counting, flattening and the preflight dialog.
            lock (_accountsLock)
            {
                activeAccounts = new List<Account>(_subscribedAccounts);
            }
            foreach (Account acc in activeAccounts)
            {
                try
                {
                    foreach (NinjaTrader.Cbi.Position pos in acc.Positions)
                    {
                        if (pos != null && pos.MarketPosition != MarketPosition.Flat)
                            totalOpenQty += pos.Quantity;
                    }
                }
                catch { unread = true; /* counts nothing, but the accounts are not taken as flat */ }
            }

            // The flatten runs when anything is open or unknown. The disconnect is passed in as
            // the on-confirmed step, so it happens only after the verifier confirms flat; if flat
            // cannot be confirmed, there is no disconnect.
            if (flattenNow && (totalOpenQty > 0 || unread))
            {
                RefreshPauseBanner();
                RunFlattenWithVerify(activeAccounts, "auto-flatten on Guard lock: " + ruleName,
                    () =>
                    {
                        if (disconnectNow)
                            ExecuteDisconnectForPause(rule, discHold);
                    });
            }
            else if (disconnectNow)
            {
                // With everything known to be flat, the disconnect runs at once. A flatten request
                // with nothing open also reaches here.
                if (totalOpenQty == 0 && !unread)
                {
                    ExecuteDisconnectForPause(rule, discHold);
                }
                else if (rule == null || rule.Action == GuardActionType.TradingPause)
                {
                    // A pause disconnect with a position still open and no force-flatten:
                    // ask the trader before disconnecting underneath the live position.
                    ShowTradingPauseDisconnectPreflight(rule, discHold, activeAccounts, totalOpenQty);
                }
            }
            else
            {
                RefreshPauseBanner();
            }
        }

        private void ExecuteDisconnectForPause(GuardRule rule, GuardHold discHold)
        {
            DateTime pauseEnd;
            if (discHold == null)
            {
                DateTime pauseStartUtc = DateTime.UtcNow;
                // Without a hold, the end is now plus the rule's pause length, at least 1 minute
                // and 15 minutes when there is no rule. Example: a rule with 0 minutes gives 1
                // minute. The value is used only for the toast text.
                pauseEnd = pauseStartUtc.AddMinutes(Math.Max(1, rule == null ? 15 : rule.EffectivePauseDurationMinutes));
            }
            else
            {
                pauseEnd = discHold.UntilUtc;
            }

            // Snapshot live connections BEFORE disconnecting, so a timed pause can reopen the
            // connections it dropped (incl. the Playback / Sim connection a replay runs on).
            DateTime nowUtc = DateTime.UtcNow;
            // Whether this disconnect reconnects by itself is decided from the holds active now.
            // OnDisconnectLockEnded reads it back through `_pausedWasTimed`.
            bool pauseReconnects = DisconnectEnd.Reconnects(HoldsAt(nowUtc), nowUtc);
            // A hold's own setting wins. Without a hold, a missing rule defaults to blocking
            // reconnects.
            bool blockReconnect = discHold != null ? discHold.BlockReconnect : (rule == null || rule.BlockReconnectDuringPause);
            try
            {
                // A fresh list replaces any earlier one, so a later lock end reconnects only what
                // this disconnect dropped.
                _pausedConnections = new List<ConnectOptions>();
                _pausedWasTimed = pauseReconnects;
                foreach (Connection conn in Connection.Connections)
                {
                    try
                    {
                        // Only online / connecting connections are worth saving - reconnecting a
                        // never-connected profile would pop login prompts.
                        ConnectionStatus status = conn.Status;
                        if (status == ConnectionStatus.Connected || status == ConnectionStatus.Connecting)
                            _pausedConnections.Add(conn.Options);
                    }
                    catch { }
                    // Disconnect sits outside the inner try, so each connection is disconnected
                    // whether or not its status read worked; an exception from Disconnect itself
                    // jumps to the outer catch.
                    conn.Disconnect();
                }
                LogWarning("[Guard] Broker connection disconnected (Guard lock" + (rule == null ? "" : ": " + rule.Name) + ").");
                try
                {
                    new AlertToastWindow(
                        "Every order tool is offline until " + LocalHm(pauseEnd) + " — Guard disconnected the broker.",
                        true, "Meridian Guard — Disconnected", 12).Show();
                }
                catch { /* overlay may not be ready yet */ }
            }
            catch (Exception ex) { LogWarning("[Guard] Disconnect failed: " + ex.Message); }

            // Watch for reconnects while the lock blocks reconnecting.
            if (blockReconnect)
                SubscribeReconnectGuard();

            // The banner is refreshed on every path, including after a failed disconnect.
            RefreshPauseBanner();
        }

        private void RunFlattenWithVerify(List<Account> accts, string reason, Action onConfirmedFlat, int skipFlattens = 0)
        {
            // Re-run on the UI thread when called from another context.
            if (_uiDispatcher != null && !_uiDispatcher.CheckAccess())
            {
                // This re-dispatch happens without the shutdown check that the reduce driver
                // makes; there is no gate here to release.
                _uiDispatcher.BeginInvoke(new Action(() => RunFlattenWithVerify(accts, reason, onConfirmedFlat, skipFlattens)));
                return;
            }
            // skipFlattens = test fault injection: skips the first N real flattens so the
            // unverifiable-flatten path can be exercised. 0 for every real caller.
            Func<int> open = () =>
            {
                // The open count sums position sizes across all the given accounts.
                int n = 0;
                bool unread = false;
                foreach (Account a in accts)
                {
                    try
                    {
                        foreach (NinjaTrader.Cbi.Position pos in a.Positions)
                        {
                            if (pos != null && pos.MarketPosition != MarketPosition.Flat)
                                n += pos.Quantity;
                        }
                    }
                    catch { unread = true; }
                }
                // An account that could not be read is not confirmed flat.
                return unread ? Math.Max(n, 1) : n;
            };
            // A one-element array lets the lambda change a counter that persists across verifier
            // retries.
            int[] skipsLeft = new int[] { Math.Max(0, skipFlattens) };
            Action doFlatten = () =>
            {
                if (skipsLeft[0] > 0)
                {
                    skipsLeft[0]--;
                    LogWarning("[Guard][TEST] Fault injection — skipping a real flatten (" + skipsLeft[0].ToString() + " more to skip).");
                    return;
                }
                foreach (Account a in accts)
                {
                    List<Instrument> instruments = new List<Instrument>();
                    try
                    {
                        foreach (NinjaTrader.Cbi.Position pos in a.Positions)
                        {
                            if (pos != null && pos.MarketPosition != MarketPosition.Flat && pos.Instrument != null)
                                instruments.Add(pos.Instrument);
                        }
                    }
                    catch { }
                    // Accounts with no open positions are skipped entirely, so they get no cancels
                    // and no flatten call.
                    if (instruments.Count == 0) continue;
                    // Cancel-first: cancel non-close working orders for the flattened
                    // instruments before the flatten, so a working bracket stop cannot open an
                    // unintended opposite position after the position reaches zero.
                    try
                    {
                        List<Order> toCancel = new List<Order>();
                        foreach (Order o in a.Orders)
                        {
                            if (o == null || o.Instrument == null) continue;
                            if ((o.OrderState == OrderState.Working || o.OrderState == OrderState.Accepted
                                 || o.OrderState == OrderState.TriggerPending || o.OrderState == OrderState.ChangePending)
                                && GuardOrderPolicy.CancelBeforeFlatten(o.Name))
                            {
                                foreach (Instrument ins in instruments)
                                {
                                    // An order is matched to a flattened instrument by full
                                    // contract name; the break stops it being added twice.
                                    if (ins != null && o.Instrument.FullName == ins.FullName) { toCancel.Add(o); break; }
                                }
                            }
                        }
                        if (toCancel.Count > 0)
                        {
                            LogWarning("[Guard] Flatten — cancelling " + toCancel.Count.ToString() + " non-close working order(s) first.");
                            a.Cancel(toCancel);
                        }
                    }
                    catch (Exception px) { LogWarning("[Guard] Pre-flatten cancel failed (" + reason + "): " + px.Message); }
                    // The flatten runs even if the pre-cancel failed, and a flatten error on one
                    // account does not stop the others.
                    try { a.Flatten(instruments.ToArray()); }
                    catch (Exception ex) { LogWarning("[Guard] Flatten call failed (" + reason + "): " + ex.Message); }
                }
            };
            Func<bool> workingClose = () =>
            {
                foreach (Account a in accts)
                {
                    try
                    {
                        foreach (Order o in a.Orders)
                        {
                            if (o == null) continue;
                            // ChangeSubmitted also counts as working here, unlike in the reduce
                            // driver's check. A close order caught mid-modify therefore also holds
                            // off another flatten attempt.
                            if (o.OrderState != OrderState.Working && o.OrderState != OrderState.Accepted
                                && o.OrderState != OrderState.TriggerPending && o.OrderState != OrderState.ChangePending
                                && o.OrderState != OrderState.ChangeSubmitted) continue;
                            // Whether an order's name blocks a retry is decided by
                            // GuardOrderPolicy.BlocksFlattenRetry.
                            if (!GuardOrderPolicy.BlocksFlattenRetry(o.Name)) continue;
                            return true;
                        }
                    }
                    catch { }
                }
                return false;
            };
            // workingClose lets the verifier defer while a close order is still working.
            FlattenVerifier verifier = new FlattenVerifier(open, doFlatten, 3, 3, 18, workingClose, 2);
            LogWarning("[Guard] FlattenWithVerify START (" + reason + ") — open=" + open().ToString());
            FlattenStatus flattenStatus = verifier.Start();
            // When the accounts are already flat, the callback runs at once; in
            // ActivateLockEffects that callback is the disconnect.
            if (flattenStatus == FlattenStatus.ConfirmedFlat)
            {
                LogWarning("[Guard] FlattenWithVerify — already flat.");
                try { if (onConfirmedFlat != null) onConfirmedFlat(); } catch (Exception ex) { LogMonitorException("FlattenWithVerify.onFlat", ex); }
                return;
            }
            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer {
                Interval = TimeSpan.FromMilliseconds(900)
            };
            timer.Tick += (s, e) =>
            {
                FlattenStatus st;
                try { st = verifier.Tick(); }
                catch (Exception ex) { LogMonitorException("FlattenWithVerify.Tick", ex); st = FlattenStatus.GaveUp; }
                if (st == FlattenStatus.Pending) return;
                // Any non-Pending status stops the timer, so each verifier run ends in exactly one
                // confirm or one alert.
                timer.Stop();
                if (st == FlattenStatus.ConfirmedFlat)
                {
                    LogWarning("[Guard] FlattenWithVerify CONFIRMED flat after " + verifier.Attempts.ToString() + " attempt(s).");
                    try { if (onConfirmedFlat != null) onConfirmedFlat(); } catch (Exception ex) { LogMonitorException("FlattenWithVerify.onFlat", ex); }
                }
                else
                {
                    // The open count is read again for the alert, and the callback is not run, so
                    // a lock's disconnect never happens on top of a position that was not
                    // confirmed flat.
                    int stillOpen = open();
                    LogWarning("[Guard] FlattenWithVerify COULD NOT CONFIRM flat after " + verifier.Attempts.ToString()
                        + " attempt(s) — " + stillOpen.ToString() + " contract(s) may still be open. NOT disconnecting; alerting user.");
                    ShowFlattenFailedAlert(stillOpen, reason);
                }
            };
            timer.Start();
        }
    }
}
