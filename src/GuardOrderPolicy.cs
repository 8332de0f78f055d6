using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns
{
    // The remembered view of one direction-close order.
    public sealed class DirCloseOrderView
    {
        public int Qty;
        public int Filled;
        public bool Working;
        public bool CancelSent;
        public int SubmittedAtPoll;
        // Opaque back-reference; never read by DirectionCloseRun itself.
        public object Tag;
    }

    // OrderState classification for reading an order's status.
    public static class DirCloseOrderState
    {
        // Statuses the broker can still act on.
        public static bool CanStillFill(OrderState st)
        {
            // Any state other than these three counts as still able to fill.
            return st != OrderState.Cancelled && st != OrderState.Rejected && st != OrderState.Filled;
        }
    }

    // The per-direction-close decision, advanced one poll at a time.
    public sealed class DirectionCloseRun
    {
        public readonly List<DirCloseOrderView> Orders = new List<DirCloseOrderView>();
        public int Forbidden;          // the direction's side
        public int Owed;               // never recomputed
        public int Polls;
        public int Attempts;
        public const int MaxAttempts = 3;
        public const int EmptyPolls = 6;    // consecutive polls with nothing to close before Done
        public const int StuckPolls = 20;   // a child working this long is cancelled
        public const int MaxPolls = 200;
        public const int CancelWaitPolls = 10;  // grace between the give-up decision and GaveUp
        private int _emptyPolls;
        private int _giveUpAt = -1;
        public bool GivingUp { get { return _giveUpAt >= 0; } }

        public int FilledTotal { get { int n = 0; foreach (DirCloseOrderView o in Orders) n += o.Filled; return n; } }
        public int WorkingCount { get { int n = 0; foreach (DirCloseOrderView o in Orders) if (o.Working) n++; return n; } }

        public DirCloseStatus Tick(IDirCloseBroker b)
        {
            Polls++;
            DirCloseOrderView working = null;
            foreach (DirCloseOrderView o in Orders)
            {
                // Every child is refreshed before any decision, so the filled total and working
                // flags reflect this poll.
                b.Refresh(o);
                // Only the first working child is tracked for the stuck check; any child working
                // blocks a new submit.
                if (o.Working && working == null) working = o;
            }

            if (GivingUp)
            {
                // Keep cancelling children the broker still holds. GaveUp waits until no children
                // work or the grace elapses.
                foreach (DirCloseOrderView o in Orders)
                    if (o.Working && !o.CancelSent) b.Cancel(o);
                // GaveUp comes once nothing works, or at the latest CancelWaitPolls after the
                // decision, e.g. decided at poll 200 gives GaveUp by poll 210.
                if (working == null || Polls - _giveUpAt >= CancelWaitPolls)
                    return DirCloseStatus.GaveUp;
                return DirCloseStatus.Running;
            }

            if (working != null)
            {
                // A child working past the stuck window is cancelled.
                if (!working.CancelSent && Polls - working.SubmittedAtPoll >= StuckPolls)
                    b.Cancel(working);
                // The poll limit is checked here only while a child works; the next Tick enters
                // the giving-up branch above.
                if (Polls >= MaxPolls)
                {
                    _giveUpAt = Polls;
                    foreach (DirCloseOrderView o in Orders)
                        if (o.Working && !o.CancelSent) b.Cancel(o);
                }
                return DirCloseStatus.Running;
            }

            // Remaining need is Owed less every child's fills, e.g. Owed 5 with fills 2 and 1
            // gives 2. Overfills make it negative, which also counts as Done.
            int need = Owed - FilledTotal;
            if (need <= 0) return DirCloseStatus.Done;

            // The close is capped by the live net on the forbidden side: need 2, forbidden +1,
            // live net +5 gives -2 (sell 2); live net -3 gives 0.
            int n = GuardOrderPolicy.DirectionCloseQty(need, Forbidden, b.LiveNet());
            if (n == 0)
            {
                _emptyPolls++;
                // Six consecutive polls with nothing live on the forbidden side end the run as
                // Done even while fills fall short of Owed; any nonzero close resets the count.
                return _emptyPolls >= EmptyPolls ? DirCloseStatus.Done : DirCloseStatus.Running;
            }
            _emptyPolls = 0;
            // Running out of attempts or polls here returns GaveUp directly, with no cancel grace,
            // because no child is working at this point.
            if (Attempts >= MaxAttempts || Polls >= MaxPolls) return DirCloseStatus.GaveUp;

            DirCloseOrderView sub = b.Submit(n);
            if (sub != null)
            {
                sub.SubmittedAtPoll = Polls;
                Orders.Add(sub);
            }
            // A submit that returns null still uses up an attempt, so a failing broker ends the
            // run after MaxAttempts tries.
            Attempts++;
            return DirCloseStatus.Running;
        }
    }

    /// <summary>
    /// Pure order-enforcement policy, testable without NinjaTrader objects.
    /// </summary>
    public static class GuardOrderPolicy
    {
        // A close/flatten order: NinjaTrader names a side exit "Close"; names starting with "Exit"
        // count as well.
        public static bool IsCloseOrder(string orderName)
        {
            if (string.IsNullOrEmpty(orderName)) return false;
            // The prefix test also matches longer names such as "ExitLong".
            string n = orderName.Trim();
            return n.Equals("Close", StringComparison.OrdinalIgnoreCase)   // NinjaTrader side exit: "Close"
                || n.StartsWith("Exit", StringComparison.OrdinalIgnoreCase);
        }

        // Is this order a new entry — not a closer — to be declined while trading is paused or
        // ackBlocked? An order carrying an OCO id is a bracket sibling and is exempt.
        public static bool IsNewEntryOrder(OrderAction action, string oco)
        {
            // Sell and BuyToCover are never entries in this overload, whatever the position.
            bool isBuyOrSell = action == OrderAction.Buy || action == OrderAction.SellShort;
            bool isBracketSibling = !string.IsNullOrEmpty(oco);
            return isBuyOrSell && !isBracketSibling;
        }

        // Pause / ackBlock enforcement predicate, composed from the functions above.
        public static bool ShouldCancelEntry(OrderAction action, string oco, OrderState state,
            bool pauseActiveCancelMode, bool ackBlockActive)
        {
            bool liveEntry = (state == OrderState.Working || state == OrderState.Submitted);
            bool enforcing = pauseActiveCancelMode || ackBlockActive;
            return liveEntry && enforcing && IsNewEntryOrder(action, oco);
        }

        // ---- size-aware admission ----

        // An enforcement cancel must only ever decline a position-OPENING order. netPosition is the
        // account's net position at submit time: an order that adds to it (buy while >= 0, sell
        // while <= 0, going flat included) is a new entry and declinable; an order that reduces it
        // is kept.
        public static bool IsNewEntryOrder(OrderAction action, string oco, int netPosition)
        {
            // BuyToCover closes a short, so it is never a new entry.
            if (action == OrderAction.BuyToCover)
                return false;

            // Sell counts as a sell side here, unlike the two-argument overload. It is a new entry
            // while net <= 0. Actions other than Buy, Sell and SellShort map to 0, which is never
            // an entry.
            int side = action == OrderAction.Buy ? 1
                     : (action == OrderAction.SellShort || action == OrderAction.Sell) ? -1 : 0;
            return IsNewEntryOrder(side, !string.IsNullOrEmpty(oco), netPosition);
        }

        // Side-sense form (+1 buy / -1 sell, bracket-leg flag, signed net).
        public static bool IsNewEntryOrder(int side, bool isBracketLeg, int netPosition)
        {
            if (isBracketLeg)
                return false;
            // Going from flat counts as an entry on either side.
            return side > 0 ? netPosition >= 0
                 : side < 0 ? netPosition <= 0
                 : false;
        }

        // ---- close-preservation, slippage guard, size cap ----
        // All PURE so they are unit-testable without NinjaTrader objects.

        // Size-cap check for a CONSTRUCTION order (entry). Non-positive cap means the gate
        // is disabled, so pass the order untouched.
        public static bool WouldExceedCap(int orderQty, int netSameSide, int cap)
        {
            if (cap <= 0)
                return false;
            // Only a same-side net adds to the order size, e.g. qty 3 on net 4 with cap 6 exceeds
            // the cap (7 > 6). A negative netSameSide counts as 0.
            return System.Math.Abs(orderQty) + (netSameSide > 0 ? netSameSide : 0) > cap;
        }

        // True when an entry fill lands during an enforcing cancel-pause whose baseline is flat.
        public static bool SlippedFlattenToFlat(bool enforcingCancelPause, bool isEntryFill, int baselineNet)
        {
            return enforcingCancelPause && isEntryFill && baselineNet == 0;
        }

        // ---- size-aware slippage guard ----
        // Corrective qty for an entry fill that slipped through an enforcing cancel-pause, measured
        // against the ratcheted per-instrument baseline: a position on the other side of the
        // baseline is flattened; a same-side position is trimmed back to the baseline. Signed:
        // negative sells, positive buys.
        public static int SlippedReduceQty(int currentSignedNet, int ratchetedBaselineNet,
            bool enforcing, bool isEntryFill)
        {
            if (!enforcing)
                return 0;
            if (!isEntryFill)
                return 0;
            // Example: net +5 against baseline -2 gives -5, a full flatten. Net +5 against
            // baseline +2 gives -3, a trim back to the baseline. Net -4 against baseline -1 gives
            // +3.
            if (currentSignedNet > 0 && ratchetedBaselineNet < 0)
                return -currentSignedNet;                                            // full corrective flatten
            if (currentSignedNet < 0 && ratchetedBaselineNet > 0)
                return -currentSignedNet;                                            // symmetric: flatten the new-side accumulation
            if (currentSignedNet > 0)
            {
                int stayed = ratchetedBaselineNet > 0 ? ratchetedBaselineNet : 0;
                int extra = currentSignedNet - stayed;                               // delta only above the baseline
                return extra > 0 ? -extra : 0;
            }
            if (currentSignedNet < 0)
            {
                int stayed = ratchetedBaselineNet < 0 ? ratchetedBaselineNet : 0;
                int extra = currentSignedNet - stayed;                               // negative overshoot below baseline
                return extra < 0 ? -extra : 0;
            }
            return 0;
        }

        // RATCHET invariant for the episode baseline: a flat or other-side readback clears it; a
        // smaller same-side readback ratchets toward zero; anything else keeps the old baseline.
        public static int RatchetToward(int oldBaseline, int live)
        {
            // Example: old +3 with live +2 gives +2; live +5 keeps +3; live -1 gives 0. A zero
            // baseline stays zero because the signs never match.
            if (live == 0)
                return 0;
            if (System.Math.Sign(live) != System.Math.Sign(oldBaseline))
                return 0;
            return System.Math.Abs(live) >= System.Math.Abs(oldBaseline) ? oldBaseline : live;
        }

        // Size cap as a corrective order — the overshoot beyond cap, signed to reduce.
        // Non-positive cap or a position within the cap returns 0.
        public static int SizeCapReduceQty(int currentSignedNet, int cap)
        {
            if (cap <= 0)
                return 0;
            int abs = System.Math.Abs(currentSignedNet);
            if (abs <= cap)
                return 0;
            // Example: net -7 with cap 5 gives +2, a buy of 2.
            int overshoot = abs - cap;
            return currentSignedNet > 0 ? -overshoot : overshoot;  // long ⇒ sell; short ⇒ buy
        }

        // Size-aware form of the pause / ackBlock enforcement predicate.
        public static bool ShouldCancelEntry(OrderAction action, string oco, OrderState state,
            bool pauseActiveCancelMode, bool ackBlockActive, int netPosition)
        {
            bool liveEntry = (state == OrderState.Working || state == OrderState.Submitted);
            bool enforcing = pauseActiveCancelMode || ackBlockActive;
            return liveEntry && enforcing && IsNewEntryOrder(action, oco, netPosition);
        }

        // Admission gate. Returns true when a live new-entry order must
        // be declined by policy: its order type is blocked, or its qty exceeds the per-order size
        // cap (a non-positive cap disables that check).
        public static bool ShouldRejectByPolicy(OrderAction action, string oco, OrderState state,
            int netPosition, string orderTypeName, int orderQty,
            IEnumerable<string> blockedEntryTypeNames, int perOrderSizeCap)
        {
            if (state != OrderState.Working && state != OrderState.Submitted)
                return false;
            if (!IsNewEntryOrder(action, oco, netPosition))
                return false;
            bool typeBlocked = NameMatches(blockedEntryTypeNames, orderTypeName);
            // orderQty is compared as given here, not by its absolute value as in WouldExceedCap.
            bool sizeBreach = perOrderSizeCap > 0 && orderQty > perOrderSizeCap;
            return typeBlocked || sizeBreach;
        }

        private static bool NameMatches(IEnumerable<string> names, string candidate)
        {
            if (names == null || string.IsNullOrEmpty(candidate))
                return false;
            foreach (string n in names)
            {
                // List entries are trimmed but the candidate is not.
                if (!string.IsNullOrEmpty(n) && n.Trim().Equals(candidate, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // A close/flatten order (see IsCloseOrder) holds back a flatten retry.
        public static bool BlocksFlattenRetry(string orderName)
        {
            return IsCloseOrder(orderName);
        }

        // +1 buy / -1 sell from NT's order action.
        public static int SideOf(OrderAction action)
        {
            // Every action other than Buy and BuyToCover counts as a sell, including Sell and
            // SellShort.
            return action == OrderAction.Buy || action == OrderAction.BuyToCover ? 1 : -1;
        }

        // How much of THIS order's qty is new size in the forbidden direction: none when the order
        // is not on that side; otherwise the qty less whatever the opposite net position absorbs.
        public static int DirectionBudget(int side, int qty, int netAtSubmit, int forbiddenSide)
        {
            // Example: forbidden short (-1), sell 5 while net is +3. The long 3 absorbs part of
            // the sell, so the budget is 2.
            if (forbiddenSide == 0 || Math.Sign(side) != Math.Sign(forbiddenSide)) return 0;
            int absorbed = Math.Max(0, -Math.Sign(forbiddenSide) * netAtSubmit);
            return Math.Max(0, Math.Abs(qty) - absorbed);
        }

        // The signed close qty for the forbidden direction, bounded by what is still owed
        // and by the live net on that side.
        public static int DirectionCloseQty(int remaining, int forbiddenSide, int liveNet)
        {
            int k = Math.Sign(forbiddenSide);
            if (k == 0 || remaining <= 0) return 0;
            int avail = Math.Max(0, k * liveNet);
            int n = Math.Min(remaining, avail);
            if (n <= 0) return 0;                  // nothing on that side to close
            return k > 0 ? -n : n;                 // Long live ⇒ Sell; Short live ⇒ Buy
        }

        // Orders other than close/flatten orders are cancelled before a flatten.
        public static bool CancelBeforeFlatten(string orderName)
        {
            // Unnamed orders are not close orders, so they are cancelled before a flatten.
            return !IsCloseOrder(orderName);
        }
    }
}
