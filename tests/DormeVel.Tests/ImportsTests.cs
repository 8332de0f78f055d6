/*
 * These tests fix the expected output of four small helpers. They cover extracting an instrument
 * root from a contract name and reading a master order id out of a copier order name. They also
 * cover the snapshot factory that derives hold time and clamps the low-water P&L, and a running
 * mean and variance accumulator. Each fact stands alone and shares no state with the others.
 */
using System;
using Xunit;

namespace NinjaTrader.NinjaScript.AddOns.Tests
{
    public class ImportsTests
    {
        [Fact]
        public void InstrumentRootOfStripsExpiryPrefixAndSuffix()
        {
            // Expiry, exchange prefix, month code, year digit and trailing account tag are all
            // dropped, and lower case comes back upper case, as "mes.PRACTICE" gives "MES".
            Assert.Equal("MES", InstrumentRoot.Of("MES 06-29"));
            Assert.Equal("MES", InstrumentRoot.Of("mes.PRACTICE"));
            Assert.Equal("NQ", InstrumentRoot.Of("CME:NQ 12-26"));
            Assert.Equal("MES", InstrumentRoot.Of("MESM26"));
            Assert.Equal("MES", InstrumentRoot.Of("MESM6.PRACTICE"));
            Assert.Equal("", InstrumentRoot.Of(null));
        }

        [Fact]
        public void CopyLinkReadsTheMasterOrderIdOfACopierName()
        {
            Assert.True(CopyLink.TryParse("Entry-12345-0a1b2c3d", out var id));
            Assert.Equal("12345", id);
            Assert.True(CopyLink.TryParse("a-b-77-DEADBEEF ", out id));
            Assert.Equal("77", id);
            // With seven hex digits instead of eight in the last segment the parse fails and the
            // out value is reset to null.
            Assert.False(CopyLink.TryParse("Entry-12345-0a1b2c3", out id));
            Assert.Null(id);
            Assert.False(CopyLink.TryParse(null, out id));
        }

        [Fact]
        public void PositionSnapshotFixesHoldAndClampsTheLowWater()
        {
            var now = new DateTime(2026, 1, 14, 15, 0, 0);
            // Hold is now minus entry, 90 seconds here, and the low-water value comes out as 0 for
            // these arguments. A negative minPnl of -60 passes through unchanged.
            var s = PositionSnapshot.Create("A::MES", -40, now.AddSeconds(-90), now, false, -2, 25);
            Assert.Equal(90, s.HoldSeconds);
            Assert.Equal(0, s.MinUnrealizedPnl);
            Assert.False(s.HasStopOrder);
            // An unset entry time and an entry time after now both give a hold of 0, never a huge
            // or negative count.
            Assert.Equal(0, PositionSnapshot.Create("k", 0, DateTime.MinValue, now).HoldSeconds);
            Assert.Equal(0, PositionSnapshot.Create("k", 0, now.AddSeconds(5), now).HoldSeconds);
            Assert.Equal(-60, PositionSnapshot.Create("k", 0, now, now, minPnl: -60).MinUnrealizedPnl);
        }

        [Fact]
        public void WelfordTracksMeanAndSampleVariance()
        {
            var w = new WelfordStat();
            w.Update(2);
            Assert.Equal(0, w.Variance);
            w.Update(4);
            Assert.Equal(3, w.Mean);
            // Sample variance divides by n-1: after 2 and 4 the mean is 3 and ((2-3)² + (4-3)²) /
            // 1 = 2.
            Assert.Equal(2, w.Variance, 10);
            Assert.False(w.HasEnoughData());
            for (int i = 0; i < 3; i++) w.Update(3);
            Assert.True(w.HasEnoughData());
            // After 2, 4, 3, 3, 3 the mean stays 3 and the squared deviations still sum to 2. Over
            // n-1 = 4 that gives 0.5, so StdDev is √0.5, and five samples are enough where two
            // were not.
            Assert.Equal(Math.Sqrt(0.5), w.StdDev, 10);
        }
    }
}
