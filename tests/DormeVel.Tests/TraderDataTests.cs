/*
 * Checks the trader's stored data by saving it, reading it back and inspecting the result, with
 * every test instance bound to its own empty temporary folder. The constructor points the profile,
 * baseline and history stores at that folder, and Dispose removes it. Each store reports problems
 * through the Log callback, so the size of _log shows how many failures were reported. The detail
 * and journal stores are never bound here. The tests that unbind SessionHistoryStore show that
 * these two stores take their folder from it.
 */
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
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a new folder and cannot see
        /// files left by another test.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "dv-data-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Tests that expect no failures assert that _log is empty. Tests for bad input assert the
        /// exact number of messages.
        /// </summary>
        readonly List<string> _log = new List<string>();

        public TraderDataTests()
        {
            Directory.CreateDirectory(_dir);
            // Binding is static, so it is redone on every construction. That also undoes any
            // SetDataDir(null) left by an earlier test.
            StrategyProfile.SetDataDir(_dir);
            TradeBaseline.SetDataDir(_dir);
            SessionHistoryStore.SetDataDir(_dir);
        }

        public void Dispose()
        {
            // A failed cleanup is ignored, so it cannot fail a test whose assertions already
            // passed.
            try { Directory.Delete(_dir, true); } catch { }
        }

        void Log(string msg) => _log.Add(msg);

        [Fact]
        public void ProfileIsSavedAndReadBack()
        {
            // The folder is new, so no profile exists yet and loading returns the defaults.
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
            // SessionEnd was never set. The default 16:00 survives the save and load unchanged.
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
            // A baseline that was never saved reports 100 as the last final PSI.
            var b = TradeBaseline.LoadFromFile(Log);
            Assert.Equal(100.0, b.LastSessionFinalPsi);
            // Three executions give MuSize an N of 3. Only the -120 fill is a loss, so MuLoss
            // holds its size (120) and MuHoldLossSec holds its 300 s hold.
            b.UpdateOnExecution(-120, 2, 300, false);
            b.UpdateOnExecution(80, 1, 60, true);
            b.UpdateOnExecution(0, 1, 10, false);            // scratch: size only
            b.UpdateInterTradeGap(90);
            // A negative gap is not stored as a sample.
            b.UpdateInterTradeGap(-5);                        // ignored
            b.TotalPositionPolls++;
            b.StartNewSession(62.5, Log);                     // saves

            var r = TradeBaseline.LoadFromFile(Log);
            Assert.Equal(1, r.SessionCount);
            Assert.Equal(62.5, r.LastSessionFinalPsi);
            Assert.Equal(3, r.MuSize.N);
            Assert.Equal(120, r.MuLoss.Mean);
            Assert.Equal(300, r.MuHoldLossSec.Mean);
            Assert.Equal(new[] { 90.0 }, r.InterTradeGapSamples);
            Assert.Equal(1, r.TotalPositionPolls);
            // A final PSI of 140 is read back as 100.
            r.StartNewSession(140, Log);
            Assert.Equal(100.0, r.LastSessionFinalPsi);
            // Together with the earlier 90, there are now 251 gap samples, and the running
            // statistic counts all of them. The list keeps only the newest, with 51 as the first
            // one left, so 200 remain.
            for (int i = 1; i <= 250; i++) r.UpdateInterTradeGap(i);
            Assert.Equal(TradeBaseline.MaxGapSamples, r.InterTradeGapSamples.Count);   // oldest dropped
            Assert.Equal(51, r.InterTradeGapSamples[0]);
            Assert.Equal(251, r.InterTradeGapSec.N);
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

            // A is chosen and not in the second list, so it is to be subscribed. B is not chosen,
            // so it is released. C is chosen and already in the second list, so it appears in
            // neither result.
            MonitoredAccounts.Diff(new[] { "A", "B" }, new[] { "B", "C" }, p, out var subscribe, out var release);
            Assert.Equal(new[] { "A" }, subscribe);
            Assert.Equal(new[] { "B" }, release);
        }

        [Fact]
        public void MissingOrCorruptFilesLoadDefaults()
        {
            // A truncated element and non-XML text both fail to load. Each one logs a single
            // message and falls back to defaults: 20 s grace and zero sessions.
            File.WriteAllText(StrategyProfile.ProfilePath, "<StrategyProfile SizeMin=");
            File.WriteAllText(TradeBaseline.BaselinePath, "not xml");
            var p = StrategyProfile.LoadFromFile(Log);
            var b = TradeBaseline.LoadFromFile(Log);
            Assert.Equal(20, p.NoStopGraceSeconds);
            Assert.Equal(0, b.SessionCount);
            Assert.Equal(2, _log.Count);
            // The unreadable files are kept aside, not overwritten by the next save.
            Assert.Equal(2, Directory.GetFiles(_dir, "*.bad-*").Length);

            // With no folder, the path is null and loading still gives defaults. Only the save
            // logs, which brings the count to 3.
            StrategyProfile.SetDataDir(null);
            Assert.Null(StrategyProfile.ProfilePath);
            Assert.Equal(Sensitivity.Medium, StrategyProfile.LoadFromFile(Log).Sensitivity);
            new StrategyProfile().SaveToFile(Log);           // no folder: reported, not thrown
            Assert.Equal(3, _log.Count);
        }

        [Fact]
        public void OutOfRangeProfileValuesAreBroughtIntoRange()
        {
            // Hour 27 is brought down to 23 and keeps the default 30 minutes. The end minute -4
            // leaves the end at 16:00. SizeMax is raised to match SizeMin. Negative grace and loss
            // limits become 0.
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
        /// <summary>
        /// Only the time of day varies. The tests compare timestamps with each other.
        /// </summary>
        static DateTime At(int h, int m) => new DateTime(2026, 1, 14, h, m, 0);

        /// <summary>
        /// Passes the PSI and the first and third dimension values, with zeros in every other slot.
        /// </summary>
        static void Entry(SessionData s, DateTime t, double psi, double d1 = 0, double d3 = 0) =>
            s.RecordEntry(t, psi, d1, 0, d3, 0, 0, 0, 0, "Sim101");

        /// <summary>
        /// The win flag comes from pnl &gt; 0, so a zero PnL counts as a loss. Every trade is size
        /// 2 with a 120 s hold.
        /// </summary>
        static void Trade(SessionData s, DateTime t, double pnl, double psi, double d1 = 0) =>
            s.RecordTrade(t, pnl > 0, pnl, 120, psi, d1, 0, 0, 0, 0, 0, 0, 2, "Long", "MES 03-26", "Sim101");

        [Fact]
        public void SessionIsArchivedInHistoryAndDetail()
        {
            var history = SessionHistoryStore.LoadFromFile(Log);
            // PrevFinalPsi seeds the session. Date stays MinValue until SetSessionDate is called.
            var s = new SessionData { Date = DateTime.MinValue, PrevFinalPsi = 80 };
            Assert.False(s.HasRecordedTrades());
            s.SetSessionDate(new DateTime(2026, 1, 14));
            Entry(s, At(9, 30), 75, d1: 0.5);
            Trade(s, At(9, 40), -200, 60, d1: 2);             // Caution from 9:40
            Entry(s, At(9, 50), 45, d3: 1);                   // Warning from 9:50
            Trade(s, At(10, 0), 50, 25);                      // Critical from 10:00
            s.IncrementAlertsFired();
            s.IncrementNakedPositionDetections();
            // A snapshot is saved under the same date before the session ends, so the test can
            // show that the final save replaces it.
            SessionDetailStore.SaveDetail(s.Date, SessionDetailStore.BuildSnapshot(s), Log);   // mid-session
            // Flushing at 10:30 closes the open Critical span at 30 minutes. Caution ran from 9:40
            // to 9:50 and Warning from 9:50 to 10:00, 10 minutes each.
            s.Flush(At(10, 30));
            history.Append(s.ToHistoryEntry(), Log);
            SessionDetailStore.Save(s, Log);

            Assert.True(s.HasRecordedTrades());
            Assert.Equal(25, s.LastFillPsi);
            Assert.Equal(At(10, 30), s.SessionEndTime);
            // Dimension scores add up across entries and trades: D1 is 0.5 + 2 = 2.5, and the
            // third slot holds D3's 1.
            Assert.Equal(new[] { 2.5, 0, 1, 0, 0, 0, 0 }, s.DimCumScore);

            var h = Assert.Single(SessionHistoryStore.LoadFromFile(Log).Sessions);
            Assert.Equal(new DateTime(2026, 1, 14), h.Date);
            // StartPsi is the first reading (75). FinalPsi and MinPsi are the last reading (25).
            // PrevFinalPsi keeps the seeded 80.
            Assert.Equal((75, 25, 25, 80), (h.StartPsi, h.FinalPsi, h.MinPsi, h.PrevFinalPsi));
            // Total PnL is -200 + 50 = -150, and only the second trade counts as a win.
            Assert.Equal((2, 1, -150.0, 1, 1), (h.TotalTrades, h.WinTrades, h.TotalPnl, h.AlertsFired, h.NakedPositionDetections));
            Assert.Equal((10.0, 10.0, 30.0), (h.TimeInCautionMin, h.TimeInWarningMin, h.TimeInCriticalMin));

            var d = XmlDataFile.Load<SessionDetail>(SessionDetailStore.DetailPath(new DateTime(2026, 1, 14)), Log);
            Assert.Equal(30.0, d.Summary.TimeInCriticalMin);  // the later save replaced the mid-session one
            Assert.Equal(2, d.Trades.Count);
            Assert.Equal("MES 03-26", d.Trades[0].Instrument);
            Assert.Equal(2, d.Trades[0].D1);
            Assert.Equal(2, d.Entries.Count);
            // The PSI history keeps entries and trades in the order they were recorded.
            Assert.Equal(new[] { 75.0, 60, 45, 25 }, d.PsiHistory.ConvertAll(p => p.Psi));
            Assert.Equal(2.5, d.DimCumScore[0]);
            Assert.Empty(_log);

            // Saving an empty list replaces the file instead of leaving the old entries.
            history.Sessions.Clear();
            history.SaveToFile(Log);
            Assert.Empty(SessionHistoryStore.LoadFromFile(Log).Sessions);
        }

        [Fact]
        public void ZonesChangeAt70_50_30()
        {
            // Each zone includes its lower bound. NaN falls into Stable.
            Assert.Equal(PsiZone.Stable, SessionData.ZoneOf(100));
            Assert.Equal(PsiZone.Stable, SessionData.ZoneOf(70));
            Assert.Equal(PsiZone.Caution, SessionData.ZoneOf(69.99));
            Assert.Equal(PsiZone.Caution, SessionData.ZoneOf(50));
            Assert.Equal(PsiZone.Warning, SessionData.ZoneOf(49.99));
            Assert.Equal(PsiZone.Warning, SessionData.ZoneOf(30));
            Assert.Equal(PsiZone.Critical, SessionData.ZoneOf(29.99));
            Assert.Equal(PsiZone.Critical, SessionData.ZoneOf(0));
            Assert.Equal(PsiZone.Stable, SessionData.ZoneOf(double.NaN));
        }

        [Fact]
        public void ZoneTimeCountsOnceAndIgnoresOutOfOrderReadings()
        {
            // Until a reading arrives, start, minimum and last fill all take PrevFinalPsi.
            var s = new SessionData { PrevFinalPsi = 90 };
            Assert.Equal((90.0, 90.0, 90.0), (s.StartPsi, s.MinPsi, s.LastFillPsi));   // no reading yet
            s.Flush(At(9, 0));                                 // nothing open: nothing counted
            Entry(s, At(10, 0), 40);
            // The 60 reading switches the zone to Caution, but its time starts at the later 10:00.
            // The Warning span from 10:00 to 10:00 therefore adds nothing, and Caution gets the 20
            // minutes up to the flush.
            Entry(s, At(9, 50), 60);                           // older fill: counts from 10:00 on
            s.Flush(At(10, 20));
            s.Flush(At(10, 20));                               // a second flush adds nothing
            Assert.Equal(0, s.ToHistoryEntry().TimeInWarningMin);
            Assert.Equal(TimeSpan.FromMinutes(20), s.TimeInCaution);
            // MinPsi stays at 40, so the NaN does not take part in the minimum either.
            Entry(s, At(10, 30), double.NaN);                  // a NaN reading is not kept
            Assert.Equal(2, s.PsiHistory.Count);
            Assert.Equal(40, s.MinPsi);
        }

        [Fact]
        public void UndatedOrUnboundDetailIsNotWritten()
        {
            var s = new SessionData();
            Trade(s, At(9, 40), 10, 95);
            SessionDetailStore.Save(s, Log);                   // Date MinValue
            Assert.Single(_log);
            // A refused save creates no detail folder.
            Assert.False(Directory.Exists(Path.Combine(_dir, SessionDetailStore.FolderName)));

            // With the history folder unbound, both the detail save and the history append log a
            // message, which brings the total to 3.
            SessionHistoryStore.SetDataDir(null);
            s.SetSessionDate(new DateTime(2026, 1, 14));
            SessionDetailStore.Save(s, Log);
            new SessionHistoryStore().Append(s.ToHistoryEntry(), Log);
            Assert.Equal(3, _log.Count);
        }

        [Fact]
        public void JournalEntriesAreAppendedWithTheStoredKind()
        {
            // The stored names follow the enum's declaration order.
            Assert.Equal(new[] { "note", "pre_trade", "post_trade", "mistake" },
                Array.ConvertAll((JournalKind[])Enum.GetValues(typeof(JournalKind)), k => k.ToStored()));
            // A newline in the note survives the XML round trip.
            JournalStore.Append(new JournalEntry { Kind = JournalKind.Mistake.ToStored(), Emotion = JournalEmotion.Angry,
                Psi = 41.5, DominantDim = "D1 Revenge", Note = "chased\nagain", SessionDate = new DateTime(2026, 1, 14) }, Log);
            JournalStore.Append(new JournalEntry { Kind = "note", Note = "" }, Log);
            var all = XmlDataFile.Load<List<JournalEntry>>(JournalStore.JournalPath, Log);
            Assert.Equal(2, all.Count);
            Assert.Equal(("mistake", JournalEmotion.Angry, 41.5, "D1 Revenge"), (all[0].Kind, all[0].Emotion, all[0].Psi, all[0].DominantDim));
            Assert.Equal("chased\nagain", all[0].Note);

            // The broken journal is set aside with one log message, and the append starts a new
            // list holding only the new entry.
            File.WriteAllText(JournalStore.JournalPath, "<broken");
            JournalStore.Append(new JournalEntry { Kind = "note" }, Log);   // set aside, new journal begun
            Assert.Single(XmlDataFile.Load<List<JournalEntry>>(JournalStore.JournalPath, Log));
            Assert.Single(_log);

            SessionHistoryStore.SetDataDir(null);                // no folder: the write fails loudly
            // Unlike the other stores, a journal append with no folder throws
            // InvalidOperationException instead of logging.
            Assert.Throws<InvalidOperationException>(() => JournalStore.Append(new JournalEntry(), Log));
        }

        [Fact]
        public void DisplaySettingsRoundTripAndClampTheScale()
        {
            // The AddOns subfolder does not exist yet, but the first Save still succeeds.
            string path = Path.Combine(_dir, "AddOns", "PsiMonitorDisplay.xml");
            Assert.Equal(1.0, DisplaySettings.Load(path).UiScale);      // missing file
            Assert.True(new DisplaySettings { UiScale = 1.25 }.Save(path));
            Assert.Equal(1.25, DisplaySettings.Load(path).UiScale);
            // A scale of 9 saves, but it is read back as MaxUiScale.
            Assert.True(new DisplaySettings { UiScale = 9 }.Save(path));
            Assert.Equal(DisplaySettings.MaxUiScale, DisplaySettings.Load(path).UiScale);
            File.WriteAllText(path, "garbage");
            Assert.Equal(1.0, DisplaySettings.Load(path).UiScale);
            // A null path makes Save return false rather than throw.
            Assert.False(new DisplaySettings().Save(null));
        }
    }
}
