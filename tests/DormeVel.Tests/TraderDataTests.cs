using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace NinjaTrader.NinjaScript.AddOns.Tests
{
    /// <summary>
    /// The trader's data: profile, baseline, session record, session details, history, display
    /// settings and journal, each saved and read back in a temporary data folder.
    /// The stores bind their folder statically, so these tests run one at a time.
    /// </summary>
    [Collection("TraderData")]
    public class TraderDataTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "dv-data-" + Guid.NewGuid().ToString("N"));
        readonly List<string> _log = new List<string>();

        public TraderDataTests()
        {
            Directory.CreateDirectory(_dir);
            StrategyProfile.SetDataDir(_dir);
            TradeBaseline.SetDataDir(_dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch { }
        }

        void Log(string msg) => _log.Add(msg);

        [Fact]
        public void ProfileIsSavedAndReadBack()
        {
            Assert.False(File.Exists(StrategyProfile.ProfilePath));   // first run
            var p = StrategyProfile.LoadFromFile(Log);
            Assert.Equal(Sensitivity.Medium, p.Sensitivity);
            p.Sensitivity = Sensitivity.High;
            p.MaxDailyLossUsd = 750;
            p.SessionStartHour = 8; p.SessionStartMinute = 15;
            p.MonitoredAccounts.Add("Apex-1");
            p.ActivateTestMode();
            p.SaveToFile(Log);

            var q = StrategyProfile.LoadFromFile(Log);
            Assert.Equal(Sensitivity.High, q.Sensitivity);
            Assert.Equal(750, q.MaxDailyLossUsd);
            Assert.Equal(new TimeSpan(8, 15, 0), q.SessionStart);
            Assert.Equal(new TimeSpan(16, 0, 0), q.SessionEnd);
            Assert.True(q.IsTestModeActive);
            Assert.Equal(new[] { "Apex-1" }, q.MonitoredAccounts);
            q.DeactivateTestMode();
            Assert.False(q.IsTestModeActive);
            Assert.Empty(_log);
        }

        [Fact]
        public void BaselineIsSavedAndCarriesTheFinalPsi()
        {
            var b = TradeBaseline.LoadFromFile(Log);
            Assert.Equal(100.0, b.LastSessionFinalPsi);
            b.UpdateOnExecution(-120, 2, 300, false);
            b.UpdateOnExecution(80, 1, 60, true);
            b.UpdateOnExecution(0, 1, 10, false);            // scratch: size only
            b.UpdateInterTradeGap(90);
            b.UpdateInterTradeGap(-5);                        // ignored
            b.TotalPositionPolls++;
            b.StartNewSession(62.5, Log);                     // saves

            var r = TradeBaseline.LoadFromFile(Log);
            Assert.Equal(1, r.SessionCount);
            Assert.Equal(62.5, r.LastSessionFinalPsi);
            Assert.Equal(3, r.MuSize.N);
            Assert.Equal(120, r.MuLoss.Mean);
            Assert.Equal(1, r.MuWin.N);
            Assert.Equal(300, r.MuHoldLossSec.Mean);
            Assert.Equal(new[] { 90.0 }, r.InterTradeGapSamples);
            Assert.Equal(1, r.TotalPositionPolls);
            r.StartNewSession(140, Log);
            Assert.Equal(100.0, r.LastSessionFinalPsi);
            Assert.Empty(_log);
        }

        [Fact]
        public void ShouldMonitorFollowsTheChosenAccounts()
        {
            var p = new StrategyProfile();
            Assert.True(p.ShouldMonitor("Sim101"));           // none chosen: all
            Assert.False(p.ShouldMonitor(""));
            p.MonitoredAccounts.AddRange(new[] { "A", "C" });
            Assert.True(p.ShouldMonitor("A"));
            Assert.False(p.ShouldMonitor("B"));
            Assert.False(p.ShouldMonitor("a"));

            MonitoredAccounts.Diff(new[] { "A", "B" }, new[] { "B", "C" }, p, out var subscribe, out var release);
            Assert.Equal(new[] { "A" }, subscribe);
            Assert.Equal(new[] { "B" }, release);
        }

        [Fact]
        public void MissingOrCorruptFilesLoadDefaults()
        {
            File.WriteAllText(StrategyProfile.ProfilePath, "<StrategyProfile SizeMin=");
            File.WriteAllText(TradeBaseline.BaselinePath, "not xml");
            var p = StrategyProfile.LoadFromFile(Log);
            var b = TradeBaseline.LoadFromFile(Log);
            Assert.Equal(20, p.NoStopGraceSeconds);
            Assert.Equal(0, b.SessionCount);
            Assert.Equal(2, _log.Count);
            // The unreadable files are kept aside, not overwritten by the next save.
            Assert.Equal(2, Directory.GetFiles(_dir, "*.bad-*").Length);

            StrategyProfile.SetDataDir(null);
            Assert.Null(StrategyProfile.ProfilePath);
            Assert.Equal(Sensitivity.Medium, StrategyProfile.LoadFromFile(Log).Sensitivity);
            new StrategyProfile().SaveToFile(Log);           // no folder: reported, not thrown
            Assert.Equal(3, _log.Count);
        }

        [Fact]
        public void OutOfRangeProfileValuesAreBroughtIntoRange()
        {
            File.WriteAllText(StrategyProfile.ProfilePath,
                "<StrategyProfile SessionStartHour=\"27\" SessionEndMinute=\"-4\" SizeMin=\"3\" SizeMax=\"1\" "
                + "NoStopGraceSeconds=\"-9\" MaxDailyLossUsd=\"-50\" />");
            var p = StrategyProfile.LoadFromFile(Log);
            Assert.Equal(new TimeSpan(23, 30, 0), p.SessionStart);
            Assert.Equal(new TimeSpan(16, 0, 0), p.SessionEnd);
            Assert.Equal(3, p.SizeMax);
            Assert.Equal(0, p.NoStopGraceSeconds);
            Assert.Equal(0, p.MaxDailyLossUsd);
        }
    }
}
