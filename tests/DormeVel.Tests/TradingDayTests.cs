/*
 * Checks that the trading day rolls at 17:00 Eastern (22:00 UTC in winter), how a lock's remaining
 * time and end are worded, and when a disconnect hold lets the account reconnect.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace NinjaTrader.NinjaScript.AddOns.Tests
{
    public class TradingDayTests
    {
        // Winter dates: EST (UTC-5) both where the zone resolves and in the fixed fallback.
        static DateTime Utc(int d, int h, int m = 0) => new DateTime(2026, 1, d, h, m, 0, DateTimeKind.Utc);

        [Fact]
        public void DayRollsAt1700Eastern()
        {
            // 21:59 UTC is still the 14th's day. At 22:00 the next day begins.
            Assert.Equal(new DateTime(2026, 1, 14), TradingDay.Of(Utc(14, 21, 59)));
            Assert.Equal(new DateTime(2026, 1, 15), TradingDay.Of(Utc(14, 22, 0)));
            // At 23:00 on the 14th the day is already the 15th's, so it ends at 22:00 on the 15th.
            Assert.Equal(Utc(15, 22), TradingDay.EndUtc(Utc(14, 23)));
            Assert.True(TradingDay.IsTheClose(Utc(14, 22), Utc(14, 15)));
            Assert.False(TradingDay.IsTheClose(DateTime.MaxValue, Utc(14, 15)));
            // Only the 22:00 roll counts as a close. 21:30 does not.
            Assert.True(TradingDay.IsAClose(Utc(20, 22)));
            Assert.False(TradingDay.IsAClose(Utc(20, 21, 30)));
        }

        [Fact]
        public void LockWordingCountsDownAndNamesTheEnd()
        {
            // Under an hour the wording is mm:ss, from an hour up it is h:mm:ss, and once the end
            // has passed it shows 00:00.
            Assert.Equal("05:00", LockWording.Left(Utc(14, 15, 5), Utc(14, 15)));
            Assert.Equal("1:30:00", LockWording.Left(Utc(14, 16, 30), Utc(14, 15)));
            Assert.Equal("00:00", LockWording.Left(Utc(14, 14), Utc(14, 15)));
            Assert.Equal("Wed 14 Jan 22:00", LockEndText.Of(Utc(14, 22), TimeZoneInfo.Utc));
        }

        [Fact]
        public void DisconnectEndsUnlessARuleHoldRunsToTheClose()
        {
            var toClose = new GuardHold { Source = HoldSource.Rule, Mode = PauseModeType.Disconnect, UntilUtc = Utc(14, 22) };
            var timed = new GuardHold { Source = HoldSource.Rule, Mode = PauseModeType.Disconnect, UntilUtc = Utc(14, 15, 30) };
            var ackToClose = new GuardHold { Source = HoldSource.AckBlock, Mode = PauseModeType.Disconnect, UntilUtc = Utc(14, 22) };
            var cancelToClose = new GuardHold { Source = HoldSource.Rule, Mode = PauseModeType.CancelOrders, UntilUtc = Utc(14, 22) };

            // A Rule hold in Disconnect mode that runs to the close blocks reconnecting. Timed
            // holds, acknowledgement holds, cancel-order holds, null entries and a null list do
            // not.
            Assert.False(DisconnectEnd.Reconnects(new[] { timed, toClose }, Utc(14, 15)));
            Assert.True(DisconnectEnd.Reconnects(new[] { timed }, Utc(14, 15)));
            Assert.True(DisconnectEnd.Reconnects(new[] { ackToClose, cancelToClose, null }, Utc(14, 15)));
            Assert.True(DisconnectEnd.Reconnects(null, Utc(14, 15)));
        }
    }
}
