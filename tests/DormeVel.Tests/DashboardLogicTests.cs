/*
 * Each test gets its own temporary folder, and both the profile and the Guard are pointed at it
 * before anything is loaded. Both read and write under that static folder, and Dispose deletes it
 * afterwards. The first test applies Quick Setup answers and then reloads both files to show the
 * answers were saved. The second gives answers the setup cannot use: Check must name the problem,
 * Apply must throw, and no profile file may appear. The third formats a filled diagnostics
 * snapshot, an empty snapshot and null, and checks the report text for each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace NinjaTrader.NinjaScript.AddOns.Tests
{
    /// <summary>
    /// The logic under the windows that runs without WPF: the first-run Quick Setup's answers
    /// written to the profile and the Guard, and the dashboard's diagnostics export text.
    /// The profile binds its folder statically, so these share the TraderData collection.
    /// </summary>
    [Collection("TraderData")]
    public class DashboardLogicTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix gives every test instance its own folder, so a file written by one test
        /// can never satisfy another test's File.Exists check.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "dv-setup-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects every message the profile, the Guard and Quick Setup pass to their log
        /// callback; the save test looks for the "[Setup] Quick Setup saved" line here.
        /// </summary>
        readonly List<string> _log = new List<string>();

        public DashboardLogicTests()
        {
            Directory.CreateDirectory(_dir);
            // These run before any LoadFromFile or ProfilePath read, so every file these tests
            // touch lands under _dir.
            StrategyProfile.SetDataDir(_dir);
            GuardEngine.SetDataDir(_dir);
        }

        public void Dispose()
        {
            // A failed delete is swallowed, so a file still held open cannot turn a passing test
            // into a failing one during cleanup.
            try { Directory.Delete(_dir, true); } catch { }
        }

        [Fact]
        public void QuickSetupSavesThePlanAndTheGuardLimits()
        {
            // The folder is empty, so this load finds no profile file. The minimum is then raised
            // to 5 so that the later cut to a maximum of 3 has something to change.
            var profile = StrategyProfile.LoadFromFile(_log.Add);
            profile.TradesPerSessionMin = 5;
            var guard = GuardEngine.LoadFromFile(_log.Add);

            // The answers start from the current profile and Guard values; only the fields set
            // below differ from them.
            QuickSetup answers = QuickSetup.From(profile, guard);
            answers.MaxDailyLossUsd = 400;
            answers.TradesPerSessionMax = 3;
            answers.Sensitivity = Sensitivity.High;
            answers.SessionWindowEnabled = true;
            answers.SessionStartHour = 8;
            answers.SessionStartMinute = 45;
            answers.EnforceOrderLimits = true;
            answers.DailyTradeLimit = 4;
            answers.HardMaxContracts = 2;
            // Apply writes both the profile and the Guard settings; the log callback receives its
            // messages.
            answers.Apply(profile, guard, _log.Add);

            // Both files were written: a restart reads the answers back, and the first-run
            // check (no profile file) no longer holds.
            Assert.True(File.Exists(StrategyProfile.ProfilePath));
            // Loading a fresh profile from disk, rather than reading the object in memory, shows
            // the values reached the file.
            var saved = StrategyProfile.LoadFromFile(_log.Add);
            Assert.Equal(400, saved.MaxDailyLossUsd);
            Assert.Equal(3, saved.TradesPerSessionMax);
            Assert.Equal(3, saved.TradesPerSessionMin);   // the planned minimum came down to the new maximum
            Assert.Equal(Sensitivity.High, saved.Sensitivity);
            // Hour 8 and minute 45 come back together as one SessionStart of 8:45.
            Assert.Equal(new TimeSpan(8, 45, 0), saved.SessionStart);
            // The Guard settings are checked the same way, through a fresh load from the same
            // folder.
            var reloaded = GuardEngine.LoadFromFile(_log.Add);
            Assert.True(reloaded.EnforceOrderLimits);
            Assert.Equal(4, reloaded.DailyTradeLimit);
            Assert.Equal(2, reloaded.HardMaxContracts);
            Assert.Contains(_log, m => m.StartsWith("[Setup] Quick Setup saved"));
        }

        [Fact]
        public void QuickSetupRefusesAnswersItCannotUseAndWritesNothing()
        {
            var profile = new StrategyProfile();
            // From and Check accept a null Guard; this test changes only fields they can judge
            // without one.
            QuickSetup answers = QuickSetup.From(profile, null);
            answers.SessionEndHour = 24;
            // Check reports the problem as text instead of throwing; hour 24 is one past the 0-23
            // range.
            Assert.Equal("Session times are hours 0-23 and minutes 0-59.", answers.Check());
            // Apply runs the same check and throws ArgumentException on answers Check refuses.
            Assert.Throws<ArgumentException>(() => answers.Apply(profile, null, _log.Add));

            // Fresh answers make each Check see one bad field only: first zero trades per session,
            // then a negative daily trade limit.
            answers = QuickSetup.From(profile, null);
            answers.TradesPerSessionMax = 0;
            Assert.NotNull(answers.Check());
            answers.TradesPerSessionMax = 2;
            answers.DailyTradeLimit = -1;
            Assert.NotNull(answers.Check());
            // The refused Apply and the Check calls left the new folder without a profile file.
            Assert.False(File.Exists(StrategyProfile.ProfilePath));
        }

        [Fact]
        public void DiagnosticsExportWritesEverySectionAndHidesNothingMissing()
        {
            // Each array has eight slots, one per row D0 to D7 of the report; slot 0 of
            // DimLastClass is left null.
            var s = new DiagnosticsSnapshot
            {
                ProductVersion = "1.7.0",
                ExportTimeUtc = new DateTime(2026, 1, 13, 15, 4, 5, DateTimeKind.Utc),
                ActiveAccounts = new[] { "Sim101", "Apex-1" },
                CurrentPsi = 64.3,
                Evidence = new double[8],
                SeverityPct = new double[8],
                PeakSeverityPct = new double[8],
                DimLastClass = new[] { null, "A", "-", "-", "-", "-", "-", "B" },
                RecentCommits = new[] { new CommitEventLine { TimeLocal = "10:02:03.004", Dim = 1, Class = "A", Amount = 0.5, Pressure = 1.25 } },
                GuardRules = new[] { new GuardRuleLine { Enabled = true, Name = "Three losses", Action = "TradingPause", LastTriggeredThisSession = true, Conditions = "[ALL] ConsecutiveLossesAtLeast >= 3" } },
                IntegrityStatus = "OK — no violations"
            };
            // Only D1's severity is set, so the D1 row shows 42.5% while D7 shows 0.0% from the
            // zero-filled array.
            s.SeverityPct[1] = 42.5;

            // The asserts pin the layout of each section and its number formats: three decimals
            // for evidence and for E+, and one decimal for PSI, severity and peak.
            string text = DiagnosticsReport.Format(s);
            Assert.Contains("1.7.0, exported 2026-01-13 15:04:05 UTC", text);
            Assert.Contains("Accounts: Sim101, Apex-1", text);
            Assert.Contains("PSI 64.3", text);
            Assert.Contains("D1: evidence 0.000 · severity 42.5% · peak 0.0 · last A", text);
            Assert.Contains("D7: evidence 0.000 · severity 0.0% · peak 0.0 · last B", text);
            Assert.Contains("commit 10:02:03.004 D1 [A] E+=0.500 P=1.25", text);
            Assert.Contains("[on]  Three losses — TradingPause (fired this session) — [ALL] ConsecutiveLossesAtLeast >= 3", text);
            Assert.Contains("OK — no violations", text);

            // A snapshot taken with no engine, session or Guard still exports.
            string bare = DiagnosticsReport.Format(new DiagnosticsSnapshot());
            // A section with no data prints a placeholder: (none) for accounts and for Guard
            // rules, and (not checked) when there is no integrity status.
            Assert.Contains("Accounts: (none)", bare);
            // The header and its placeholder are separated by CRLF, so the report uses Windows
            // line ends.
            Assert.Contains("[Guard rules]\r\n(none)", bare);
            Assert.Contains("(not checked)", bare);
            // A null snapshot gives an empty string rather than throwing.
            Assert.Equal("", DiagnosticsReport.Format(null));
        }
    }
}
