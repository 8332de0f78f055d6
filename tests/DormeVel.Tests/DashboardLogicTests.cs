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
        readonly string _dir = Path.Combine(Path.GetTempPath(), "dv-setup-" + Guid.NewGuid().ToString("N"));
        readonly List<string> _log = new List<string>();

        public DashboardLogicTests()
        {
            Directory.CreateDirectory(_dir);
            StrategyProfile.SetDataDir(_dir);
            GuardEngine.SetDataDir(_dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch { }
        }

        [Fact]
        public void QuickSetupSavesThePlanAndTheGuardLimits()
        {
            var profile = StrategyProfile.LoadFromFile(_log.Add);
            profile.TradesPerSessionMin = 5;
            var guard = GuardEngine.LoadFromFile(_log.Add);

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
            answers.Apply(profile, guard, _log.Add);

            // Both files were written: a restart reads the answers back, and the first-run
            // check (no profile file) no longer holds.
            Assert.True(File.Exists(StrategyProfile.ProfilePath));
            var saved = StrategyProfile.LoadFromFile(_log.Add);
            Assert.Equal(400, saved.MaxDailyLossUsd);
            Assert.Equal(3, saved.TradesPerSessionMax);
            Assert.Equal(3, saved.TradesPerSessionMin);   // the planned minimum came down to the new maximum
            Assert.Equal(Sensitivity.High, saved.Sensitivity);
            Assert.Equal(new TimeSpan(8, 45, 0), saved.SessionStart);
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
            QuickSetup answers = QuickSetup.From(profile, null);
            answers.SessionEndHour = 24;
            Assert.Equal("Session times are hours 0-23 and minutes 0-59.", answers.Check());
            Assert.Throws<ArgumentException>(() => answers.Apply(profile, null, _log.Add));

            answers = QuickSetup.From(profile, null);
            answers.TradesPerSessionMax = 0;
            Assert.NotNull(answers.Check());
            answers.TradesPerSessionMax = 2;
            answers.DailyTradeLimit = -1;
            Assert.NotNull(answers.Check());
            Assert.False(File.Exists(StrategyProfile.ProfilePath));
        }
    }
}
