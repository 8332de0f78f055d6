using System;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using Xunit;

namespace NinjaTrader.NinjaScript.AddOns.Tests
{
    /// <summary>
    /// The add-on class's static helpers, which need no window: the update check's version
    /// compare and JSON read, the platform-time conversion of fills, the practice-account rule
    /// and the session date a fill rolls to. Mono cannot load the class at all (its fields are
    /// WPF types), not even for a static call, so these run where WPF does (.NET Framework on
    /// Windows) and are reported skipped under Mono.
    /// </summary>
    public class AddOnTests
    {
        [AddOnFact]
        public void UpdateCheck_FindsANewerVersionInTheServersAnswer()
        {
            string latest = DormeVel.ExtractJsonField("{\"ok\":true, \"Version\":  \"1.10.0\",\"notes\":\"x\"}", "version");
            Assert.Equal("1.10.0", latest);
            Assert.True(DormeVel.IsNewerVersion(latest, DormeVel.ProductVersion));
        }

        [AddOnTheory]
        [InlineData("1.10.0", "1.9.5", true)]   // numeric per part, not text order
        [InlineData("2", "1.9.9", true)]        // missing parts count as 0
        [InlineData("1.7.0", "1.7.0", false)]   // equal is not newer
        [InlineData("1.6.9", "1.7.0", false)]
        [InlineData("1.8.0-beta", "1.7.0", false)] // a part that is not a number: not newer
        [InlineData("1.7.0.9", "1.7.0", false)] // parts past the third are ignored
        public void IsNewerVersion_ComparesThreeNumericParts(string candidate, string current, bool newer)
        {
            Assert.Equal(newer, DormeVel.IsNewerVersion(candidate, current));
        }

        [AddOnFact]
        public void ParseVersionParts_FillsMissingPartsAndRejectsText()
        {
            Assert.Equal(new[] { 1, 2, 0 }, DormeVel.ParseVersionParts("1.2"));
            Assert.Throws<FormatException>(() => DormeVel.ParseVersionParts("1.x"));
        }

        [AddOnTheory]
        [InlineData("{\"version\":2}", null)]               // only a quoted value
        [InlineData("{\"name\":\"a\"}", null)]              // no such field
        [InlineData("{\"version\":\"1.2", null)]            // unterminated
        [InlineData("", null)]
        [InlineData("{\"version\":\t\"3.0.1\"}", "3.0.1")]  // tabs and spaces after the colon
        public void ExtractJsonField_ReadsOnlyAQuotedValue(string json, string expected)
        {
            Assert.Equal(expected, DormeVel.ExtractJsonField(json, "version"));
        }

        [AddOnFact]
        public void PlatformTimeToUtc_UsesThePlatformTimeZone()
        {
            TimeZoneInfo saved = Globals.GeneralOptions.TimeZoneInfo;
            try
            {
                Globals.GeneralOptions.TimeZoneInfo = TimeZoneInfo.CreateCustomTimeZone("Platform-3", TimeSpan.FromHours(-3), "P", "P");
                Assert.Equal(new DateTime(2026, 1, 6, 13, 0, 0), DormeVel.PlatformTimeToUtc(new DateTime(2026, 1, 6, 10, 0, 0)));
                // A UTC time is already UTC, and an unset time stays unset.
                var utc = new DateTime(2026, 1, 6, 10, 0, 0, DateTimeKind.Utc);
                Assert.Equal(utc, DormeVel.PlatformTimeToUtc(utc));
                Assert.Equal(default(DateTime), DormeVel.PlatformTimeToUtc(default(DateTime)));
            }
            finally { Globals.GeneralOptions.TimeZoneInfo = saved; }
        }

        [AddOnFact]
        public void SessionAnchorDate_RollsAtFivePmNewYorkInPlatformTime()
        {
            TimeZoneInfo saved = Globals.GeneralOptions.TimeZoneInfo;
            try
            {
                // A platform in UTC: 21:59 UTC is 16:59 EST (same day), 22:00 UTC is 17:00 EST (next day).
                Globals.GeneralOptions.TimeZoneInfo = TimeZoneInfo.Utc;
                Assert.Equal(new DateTime(2026, 1, 6), DormeVel.GetSessionAnchorDate(new DateTime(2026, 1, 6, 21, 59, 0)));
                Assert.Equal(new DateTime(2026, 1, 7), DormeVel.GetSessionAnchorDate(new DateTime(2026, 1, 6, 22, 0, 0)));
                Assert.Equal(DateTime.MinValue, DormeVel.GetSessionAnchorDate(default(DateTime)));
            }
            finally { Globals.GeneralOptions.TimeZoneInfo = saved; }
        }

        [AddOnTheory]
        [InlineData("Sim101", Provider.Simulator, true)]
        [InlineData("Playback101", Provider.Playback, false)]   // a replay account is never practice
        [InlineData("APEX-1234", Provider.Simulator, false)]     // a prop-firm account is not practice
        [InlineData("Sim101", Provider.Rithmic, false)]          // practice also needs the simulator
        public void ClassifyPractice_NeedsASimulatorPracticeAccount(string name, Provider provider, bool practice)
        {
            var account = new Account(name) { Provider = provider };
            try { Assert.Equal(practice, DormeVel.ClassifyPractice(account)); }
            finally { Account.All.Remove(account); }
        }
    }

    /// <summary>A fact that needs the add-on class loaded; skipped where it cannot load (no WPF).</summary>
    public sealed class AddOnFactAttribute : FactAttribute
    {
        public AddOnFactAttribute() { if (AddOnClass.LoadError != null) Skip = AddOnClass.LoadError; }
    }

    /// <summary>A theory that needs the add-on class loaded; skipped where it cannot load (no WPF).</summary>
    public sealed class AddOnTheoryAttribute : TheoryAttribute
    {
        public AddOnTheoryAttribute() { if (AddOnClass.LoadError != null) Skip = AddOnClass.LoadError; }
    }

    internal static class AddOnClass
    {
        /// <summary>Why the class DormeVel does not load here, or null when it does.</summary>
        public static readonly string LoadError = Probe();

        private static string Probe()
        {
            try
            {
                typeof(DormeVel).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                return null;
            }
            catch (TypeLoadException ex)
            {
                return "The add-on class does not load without WPF: " + ex.Message;
            }
        }
    }
}
