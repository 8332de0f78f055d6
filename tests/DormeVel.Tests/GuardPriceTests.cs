/*
 * Tests price rules from instrument to hold. Futures are registered through the platform's
 * instrument types, price rules are added to a GuardTestWorld, and PriceSubscriptions picks from
 * the engine's rules which roots to watch. Ticks enter through MarketData.Push and reach the
 * shared GuardPriceBoard and GuardRuntime.OnPrices through those subscriptions. The tests cover
 * arming and crossing a level, a feed loss, releasing a subscription, an unknown root that appears
 * later, and LastTradeTracker re-publishing a standing print.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using Xunit;

namespace NinjaTrader.NinjaScript.AddOns.Tests
{
    /// <summary>
    /// Price rules as DormeVel wires them: one GuardPriceBoard shared by the runtime and the
    /// engine, PriceSubscriptions over NtPriceSource on the stand-in's market data, every print
    /// kicking GuardRuntime.OnPrices.
    /// </summary>
    [Collection("GuardEngine data folder")]
    public class GuardPriceTests : IDisposable
    {
        /// <summary>
        /// An eight-character slice of a GUID keeps each test's folder apart.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "dv-guard-px-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        /// <summary>
        /// Registers a master instrument named root, with one expiry 40 days from today, and
        /// returns that contract by its name (root, a space, then the expiry as MM-yy), creating it
        /// on first request. A new MasterInstrument replaces any earlier master of the same name.
        /// </summary>
        static Instrument Future(string root)
        {
            var m = new MasterInstrument(root, InstrumentType.Future, 0.25, 2.0);
            m.Expiries.Add(DateTime.Today.AddDays(40));
            return Instrument.GetInstrument(root + " " + DateTime.Today.AddDays(40).ToString("MM-yy"), true);
        }

        /// <summary>
        /// A rule with one price condition on root, pausing five minutes unless another action is
        /// given; the action can be changed to one that price rules refuse.
        /// </summary>
        static GuardRule PriceRule(string root, GuardConditionType t, double level, GuardActionType a = GuardActionType.TradingPause)
        {
            return new GuardRule
            {
                Name = root + " " + t, Action = a, PauseDurationMinutes = 5,
                Conditions = { new GuardCondition { Type = t, Threshold = level, Instrument = root } }
            };
        }

        [Fact]
        public void PriceRulesWatchExactlyTheirRootsAndFireWhenThePriceCrossesTheLevel()
        {
            // ZQY and ZQW are registered too, so their rules stay out of Subscribed for their own
            // reasons (one is disabled, one has a refused action) and not because the root is
            // unknown.
            Instrument zqx = Future("ZQX");
            Future("ZQY"); Future("ZQW");
            var w = new GuardTestWorld(_dir);
            w.Clock.UtcNow = DateTime.UtcNow;               // prints are stamped with the machine clock
            var below = w.Add(PriceRule("ZQX", GuardConditionType.PriceBelow, 100));
            var off = PriceRule("ZQY", GuardConditionType.PriceAbove, 10);
            off.Enabled = false;
            w.Add(off);
            w.Add(PriceRule("ZQW", GuardConditionType.PriceAbove, 10, GuardActionType.Toast));   // refused action

            // The same board goes to the runtime and to the subscriptions, so the prices the feed
            // writes are the prices the rules read.
            var board = new GuardPriceBoard();
            w.Rt.UsePrices(board);
            var logs = new List<string>();
            // w.Rt.OnPrices is the callback every print triggers, so the rules are judged during
            // the push itself.
            var subs = new PriceSubscriptions(new NtPriceSource(() => true, logs.Add), board, logs.Add, w.Rt.OnPrices);
            // Sync reads the engine's rules and subscribes only the roots of enabled price rules
            // whose action is accepted, which here is ZQX alone.
            subs.Sync(w.Engine);
            Assert.Equal(new[] { "ZQX" }, subs.Subscribed);

            MarketData.Push(zqx, MarketDataType.Last, 99.0);   // already past the level at first sight: not armed
            MarketData.Push(zqx, MarketDataType.Bid, 98.0);    // a quote is no price
            Assert.Equal(0, w.Fired(below));
            // The first Last print is stored on the board even though it did not arm the rule, and
            // the Bid of 98.0 did not replace it.
            Assert.Equal(99.0, board.Snapshot(w.Clock.UtcNow)["ZQX"].Last);
            MarketData.Push(zqx, MarketDataType.Last, 101.0);  // arms
            MarketData.Push(zqx, MarketDataType.Last, 99.75);  // crosses
            // 101.0 is above the level of 100, which arms the PriceBelow rule; 99.75 then falls
            // below the level, so the rule fires once and places a hold.
            Assert.Equal(1, w.Fired(below));
            Assert.NotNull(w.HoldOf(below));

            // MarkAllUnknown marks every watched price as not live, so the next print counts as a
            // first reading again.
            subs.MarkAllUnknown();                             // the feed went down
            Assert.False(board.Snapshot(w.Clock.UtcNow)["ZQX"].Live);
            MarketData.Push(zqx, MarketDataType.Last, 99.5);   // back, still below: a new reading, not armed
            Assert.Equal(1, w.Fired(below));
            MarketData.Push(zqx, MarketDataType.Last, 101.0);  // backs out past the dead band: re-arms
            MarketData.Push(zqx, MarketDataType.Last, 100.0);  // touching the level is reaching it
            Assert.Equal(2, w.Fired(below));
            // Read two minutes later with no new print, the price no longer counts as live; print
            // stamps use the machine clock set at the start.
            Assert.False(board.Snapshot(w.Clock.UtcNow.AddMinutes(2))["ZQX"].Live);

            below.Enabled = false;
            // Disabling the only price rule and syncing again drops both the subscription and its
            // board entry.
            subs.Sync(w.Engine);
            Assert.Empty(subs.Subscribed);
            Assert.Empty(board.Snapshot(w.Clock.UtcNow));
            MarketData.Push(zqx, MarketDataType.Last, 50.0);   // released: nothing reaches the board
            Assert.Empty(board.Snapshot(w.Clock.UtcNow));
        }

        [Fact]
        public void AnUnknownRootIsReportedOnceAndRetried()
        {
            var w = new GuardTestWorld(_dir);
            w.Add(PriceRule("ZQNONE", GuardConditionType.PriceBelow, 1));
            var logs = new List<string>();
            // No runtime callback is wired, because this test only checks which roots get watched
            // and what is logged.
            var subs = new PriceSubscriptions(new NtPriceSource(() => true, null), new GuardPriceBoard(), logs.Add, null);
            subs.Sync(w.Engine);
            // Two syncs run before the root exists, and the single log line asserted below shows
            // the miss is reported only once.
            subs.Sync(w.Engine);
            Assert.Empty(subs.Subscribed);
            Assert.Single(logs, l => l.Contains("cannot watch ZQNONE"));
            // Registering the root afterwards lets the next Sync subscribe it, so an unknown root
            // is tried again on every Sync.
            Future("ZQNONE");
            subs.Sync(w.Engine);
            Assert.Equal(new[] { "ZQNONE" }, subs.Subscribed);
            w.SetMaster(false);                                // the Guard off watches nothing
            subs.Sync(w.Engine);
            Assert.Empty(subs.Subscribed);
        }

        [Fact]
        public void QuotesOnlyKeepAStandingPrintFresh()
        {
            var prints = new List<double>();
            // Collects every print the tracker publishes, so re-publishes can be counted.
            var t = new LastTradeTracker(prints.Add);
            var t0 = new DateTime(2026, 1, 14, 15, 0, 0, DateTimeKind.Utc);
            t.OnQuote(t0);                                     // no print standing: nothing
            t.OnTrade(20000.25, t0);
            t.OnQuote(t0.AddSeconds(2));                       // too soon
            // A quote six seconds after the trade re-publishes the standing print; the quote at
            // two seconds was too soon.
            t.OnQuote(t0.AddSeconds(6));                       // re-published
            t.Reset();
            // After Reset no print stands, so a later quote publishes nothing, leaving two prints
            // in all.
            t.OnQuote(t0.AddSeconds(20));
            Assert.Equal(new[] { 20000.25, 20000.25 }, prints);
            // FormatPrice rounds to the tick size: 20000.3 to the nearest 0.25 is 20000.25, and a
            // tick size of 0 leaves the value as it is.
            Assert.Equal("20000.25", GuardEngine.FormatPrice(20000.3, 0.25));
            Assert.Equal("1.2345", GuardEngine.FormatPrice(1.2345, 0));
        }
    }
}
