/*
 * These tests check GuardOrderPolicy's pure decision functions and the DirectionCloseRun state
 * machine. The policy facts feed in action, OCO id, position and state, and assert which orders
 * count as entries, which are cancelled or rejected, and what corrective quantities result. The
 * run facts call Tick repeatedly against an in-memory Broker whose Net moves only when a submitted
 * close fills. That lets them observe each submit and cancel, and the point where the run finishes
 * or gives up.
 */
using System.Collections.Generic;
using NinjaTrader.Cbi;
using Xunit;

namespace NinjaTrader.NinjaScript.AddOns.Tests
{
    public class OrderPolicyTests
    {
        [Fact]
        public void EntryIsAnOrderThatOpensOrAddsAndIsNoBracketLeg()
        {
            // Buy from flat and Sell while short count as entries. Sell while long 3 reduces the
            // position, BuyToCover is never an entry, and a non-empty OCO id marks a bracket leg.
            Assert.True(GuardOrderPolicy.IsNewEntryOrder(OrderAction.Buy, null, 0));
            Assert.True(GuardOrderPolicy.IsNewEntryOrder(OrderAction.Sell, "", -2));
            Assert.False(GuardOrderPolicy.IsNewEntryOrder(OrderAction.Sell, null, 3));
            Assert.False(GuardOrderPolicy.IsNewEntryOrder(OrderAction.BuyToCover, null, 0));
            Assert.False(GuardOrderPolicy.IsNewEntryOrder(OrderAction.Buy, "oco-1", 0));
            Assert.False(GuardOrderPolicy.IsNewEntryOrder(OrderAction.Sell, null));
            Assert.Equal(1, GuardOrderPolicy.SideOf(OrderAction.BuyToCover));
            Assert.Equal(-1, GuardOrderPolicy.SideOf(OrderAction.SellShort));
        }

        [Fact]
        public void PausedEntriesAreCancelledOnlyWhileLiveAndEnforced()
        {
            // Cancelling needs an entry in a working or submitted state with one of the two flags
            // set. A filled order, both flags off, or a Sell that reduces a long 2 is left alone.
            Assert.True(GuardOrderPolicy.ShouldCancelEntry(OrderAction.Buy, null, OrderState.Working, true, false, 0));
            Assert.True(GuardOrderPolicy.ShouldCancelEntry(OrderAction.SellShort, null, OrderState.Submitted, false, true, 0));
            Assert.False(GuardOrderPolicy.ShouldCancelEntry(OrderAction.Buy, null, OrderState.Filled, true, false, 0));
            Assert.False(GuardOrderPolicy.ShouldCancelEntry(OrderAction.Buy, null, OrderState.Working, false, false, 0));
            Assert.False(GuardOrderPolicy.ShouldCancelEntry(OrderAction.Sell, null, OrderState.Working, true, false, 2));

            var blocked = new List<string> { " StopMarket " };
            // Blocked type names match after trimming and ignoring case. An unlisted type is still
            // rejected when the last argument is 3 and the quantity is 4. A Sell that reduces a
            // long 4 passes despite a blocked type and 9 against 3.
            Assert.True(GuardOrderPolicy.ShouldRejectByPolicy(OrderAction.Buy, null, OrderState.Working, 0, "stopmarket", 1, blocked, 0));
            Assert.True(GuardOrderPolicy.ShouldRejectByPolicy(OrderAction.Buy, null, OrderState.Working, 0, "Market", 4, blocked, 3));
            Assert.False(GuardOrderPolicy.ShouldRejectByPolicy(OrderAction.Sell, null, OrderState.Working, 4, "StopMarket", 9, blocked, 3));
        }

        [Fact]
        public void CorrectiveQuantitiesTrimToBaselineAndCap()
        {
            // From long 5, a slip of -2 closes all 5 and a slip of 2 trims 3. From short 4, a slip
            // of -1 buys 3. If either flag is false the result is 0.
            Assert.Equal(-5, GuardOrderPolicy.SlippedReduceQty(5, -2, true, true));
            Assert.Equal(-3, GuardOrderPolicy.SlippedReduceQty(5, 2, true, true));
            Assert.Equal(3, GuardOrderPolicy.SlippedReduceQty(-4, -1, true, true));
            Assert.Equal(0, GuardOrderPolicy.SlippedReduceQty(5, 0, false, true));
            Assert.Equal(0, GuardOrderPolicy.SlippedReduceQty(5, 0, true, false));
            // The result is the second value clamped into 0 to the first: 2 stays 2, 5 drops to 3,
            // -1 rises to 0.
            Assert.Equal(2, GuardOrderPolicy.RatchetToward(3, 2));
            Assert.Equal(3, GuardOrderPolicy.RatchetToward(3, 5));
            Assert.Equal(0, GuardOrderPolicy.RatchetToward(3, -1));
            // Only the excess over the cap is returned as a positive size: 7 against 5 gives 2,
            // and 4 within 5 gives 0.
            Assert.Equal(2, GuardOrderPolicy.SizeCapReduceQty(-7, 5));
            Assert.Equal(0, GuardOrderPolicy.SizeCapReduceQty(4, 5));
            // 3 plus 4 exceeds 6, while 9 with a zero quantity and zero cap is not flagged.
            Assert.True(GuardOrderPolicy.WouldExceedCap(3, 4, 6));
            Assert.False(GuardOrderPolicy.WouldExceedCap(9, 0, 0));
            Assert.True(GuardOrderPolicy.SlippedFlattenToFlat(true, true, 0));
        }

        [Fact]
        public void FlattenKeepsCloseOrdersAndCancelsTheRest()
        {
            // Orders named Close or ExitLong survive a flatten even with stray spaces, an unnamed
            // order is cancelled, and a lowercase "exit" blocks a retry.
            Assert.False(GuardOrderPolicy.CancelBeforeFlatten("Close"));
            Assert.False(GuardOrderPolicy.CancelBeforeFlatten(" ExitLong"));
            Assert.True(GuardOrderPolicy.CancelBeforeFlatten(null));
            Assert.True(GuardOrderPolicy.BlocksFlattenRetry("exit"));
            // Working orders can still fill, and Rejected ones cannot.
            Assert.True(DirCloseOrderState.CanStillFill(OrderState.Working));
            Assert.False(DirCloseOrderState.CanStillFill(OrderState.Rejected));
        }

        [Fact]
        public void DirectionBudgetAndCloseQtyCountOnlyTheForbiddenSide()
        {
            Assert.Equal(2, GuardOrderPolicy.DirectionBudget(-1, 5, 3, -1));
            Assert.Equal(0, GuardOrderPolicy.DirectionBudget(1, 5, 3, -1));
            // The close is the smaller of owed and the net held on the forbidden side, signed to
            // reduce it. Owed 2 against long 5 sells 2, owed 4 against short 3 buys 3, and a short
            // net with long forbidden gives 0.
            Assert.Equal(-2, GuardOrderPolicy.DirectionCloseQty(2, 1, 5));
            Assert.Equal(3, GuardOrderPolicy.DirectionCloseQty(4, -1, -3));
            Assert.Equal(0, GuardOrderPolicy.DirectionCloseQty(2, 1, -3));
        }

        /// <summary>A broker whose live net moves by what each submitted close fills.</summary>
        sealed class Broker : IDirCloseBroker
        {
            public int Net;
            /// <summary>
            /// Setting this false leaves every child working with no fill, which is how the
            /// stuck-child test is built.
            /// </summary>
            public bool FillOnSubmit = true;
            public readonly List<int> Submitted = new List<int>();
            public int Cancels;
            public void Refresh(DirCloseOrderView o) { }
            /// <summary>
            /// Cancel marks the view as cancel-sent and no longer working, and counts the call so
            /// tests can match cancels to submits.
            /// </summary>
            public void Cancel(DirCloseOrderView o) { o.CancelSent = true; o.Working = false; Cancels++; }
            public int LiveNet() => Net;
            public DirCloseOrderView Submit(int signedQty)
            {
                Submitted.Add(signedQty);
                if (!FillOnSubmit) return new DirCloseOrderView { Qty = signedQty, Working = true };
                Net += signedQty;
                return new DirCloseOrderView { Qty = signedQty, Filled = System.Math.Abs(signedQty) };
            }
        }

        [Fact]
        public void DirectionCloseRunClosesWhatIsOwedThenStops()
        {
            // Long 5 with long forbidden and 3 owed: the first Tick sells 3, which fills at once
            // and leaves 2. The second Tick finds nothing owed and returns Done.
            var b = new Broker { Net = 5 };
            var run = new DirectionCloseRun { Forbidden = 1, Owed = 3 };
            Assert.Equal(DirCloseStatus.Running, run.Tick(b));
            Assert.Equal(new[] { -3 }, b.Submitted);
            Assert.Equal(DirCloseStatus.Done, run.Tick(b));
            Assert.Equal(2, b.Net);
        }

        [Fact]
        public void DirectionCloseRunCancelsAStuckChildAndGivesUpAfterItsAttempts()
        {
            // Children never fill, so the run keeps cancelling the stuck child and resubmitting
            // the full 4. It returns GaveUp after MaxAttempts submits and as many cancels, and the
            // 200 bound only stops a loop that never ends.
            var b = new Broker { Net = -4, FillOnSubmit = false };
            var run = new DirectionCloseRun { Forbidden = -1, Owed = 4 };
            var status = DirCloseStatus.Running;
            for (int i = 0; i < 200 && status == DirCloseStatus.Running; i++) status = run.Tick(b);
            Assert.Equal(DirCloseStatus.GaveUp, status);
            Assert.Equal(DirectionCloseRun.MaxAttempts, b.Submitted.Count);
            Assert.Equal(DirectionCloseRun.MaxAttempts, b.Cancels);
            Assert.All(b.Submitted, q => Assert.Equal(4, q));

            // With 2 owed but a flat net there is nothing to close. The run stays Running for
            // EmptyPolls - 1 ticks and reports Done on the next one.
            var empty = new DirectionCloseRun { Forbidden = 1, Owed = 2 };
            var flat = new Broker { Net = 0 };
            for (int i = 1; i < DirectionCloseRun.EmptyPolls; i++) Assert.Equal(DirCloseStatus.Running, empty.Tick(flat));
            Assert.Equal(DirCloseStatus.Done, empty.Tick(flat));
        }
    }
}
