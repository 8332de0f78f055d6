using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>How readily the PSI engine calls a behaviour a breach.</summary>
    public enum Sensitivity
    {
        Low,
        Medium,
        High
    }

    /// <summary>
    /// The trader's own rules and limits, the accounts to monitor and test mode, saved as
    /// StrategyProfile.xml in the data folder. The PSI engine measures behaviour against these
    /// limits; the baseline learns what is normal for the trader.
    /// </summary>
    [XmlRoot("StrategyProfile")]
    public class StrategyProfile
    {
        public const string FileName = "StrategyProfile.xml";

        private static string _dataDir;

        /// <summary>Binds the profile file to the add-on's data folder.</summary>
        public static void SetDataDir(string dataDir)
        {
            _dataDir = dataDir;
        }

        /// <summary>The profile file; null until SetDataDir has run.</summary>
        public static string ProfilePath
        {
            get { return string.IsNullOrEmpty(_dataDir) ? null : Path.Combine(_dataDir, FileName); }
        }

        // ── Detection ──────────────────────────────────────────────────────
        [XmlAttribute] public Sensitivity Sensitivity { get; set; } = Sensitivity.Medium;
        /// <summary>How fast PSI recovers; 1 is the engine's normal pace.</summary>
        [XmlAttribute] public double RecoverySpeedMultiplier { get; set; } = 1.0;
        /// <summary>Share of breaches the trader accepts as false alarms (0..1).</summary>
        [XmlAttribute] public double FalsePositiveRate { get; set; } = 0.05;
        /// <summary>Gap between trades assumed until the baseline has learned its own.</summary>
        [XmlAttribute] public double ColdStartInterTradeGapPriorSec { get; set; } = 300.0;
        /// <summary>Weight of a reversal (closing and opening the other side in one fill).</summary>
        [XmlAttribute] public double ReversalPenaltyFactor { get; set; } = 1.5;

        // ── Limits ─────────────────────────────────────────────────────────
        /// <summary>Daily loss in USD that counts as a breach; 0 = none.</summary>
        [XmlAttribute] public double MaxDailyLossUsd { get; set; }
        [XmlAttribute] public int PauseAfterNLosses { get; set; } = 3;
        [XmlAttribute] public int TradesPerSessionMin { get; set; } = 1;
        [XmlAttribute] public int TradesPerSessionMax { get; set; } = 10;
        /// <summary>Contracts per entry.</summary>
        [XmlAttribute] public int SizeMin { get; set; } = 1;
        [XmlAttribute] public int SizeMax { get; set; } = 2;
        [XmlAttribute] public int MaxHoldMinutes { get; set; } = 30;
        /// <summary>Widest stop-loss, in ticks from the entry.</summary>
        [XmlAttribute] public int SlTicksMax { get; set; } = 20;
        /// <summary>Seconds a position may stand without a stop before it counts as naked.</summary>
        [XmlAttribute] public int NoStopGraceSeconds { get; set; } = 20;
        /// <summary>The trader works without stop orders, so a missing stop is no breach.</summary>
        [XmlAttribute] public bool NoStopLossTrader { get; set; }

        // ── Session window (platform time) ─────────────────────────────────
        [XmlAttribute] public bool SessionWindowEnabled { get; set; }
        [XmlAttribute] public int SessionStartHour { get; set; } = 9;
        [XmlAttribute] public int SessionStartMinute { get; set; } = 30;
        [XmlAttribute] public int SessionEndHour { get; set; } = 16;
        [XmlAttribute] public int SessionEndMinute { get; set; }

        /// <summary>Start of the session window as a time of day.</summary>
        [XmlIgnore] public TimeSpan SessionStart => TimeOfDay(SessionStartHour, SessionStartMinute);

        /// <summary>End of the session window as a time of day.</summary>
        [XmlIgnore] public TimeSpan SessionEnd => TimeOfDay(SessionEndHour, SessionEndMinute);

        // ── Accounts and orders ────────────────────────────────────────────
        /// <summary>What the trader trades on, e.g. "personal", "prop" or "unspecified".</summary>
        [XmlAttribute] public string AccountType { get; set; } = "unspecified";
        /// <summary>Fills of orders placed by a NinjaScript strategy are left out of the PSI.</summary>
        [XmlAttribute] public bool ExcludeStrategyOrders { get; set; }
        /// <summary>The accounts to monitor; empty = every account.</summary>
        [XmlArray("MonitoredAccounts"), XmlArrayItem("Account")]
        public List<string> MonitoredAccounts { get; set; } = new List<string>();

        // ── Alerts and test mode ───────────────────────────────────────────
        [XmlAttribute] public bool VoiceAlertsEnabled { get; set; } = true;
        /// <summary>Stored test-mode flag; read it through IsTestModeActive.</summary>
        [XmlAttribute] public bool TestMode { get; set; }

        /// <summary>While on, trading goes on being scored but the baseline learns nothing.</summary>
        [XmlIgnore] public bool IsTestModeActive => TestMode;

        public void ActivateTestMode()
        {
            TestMode = true;
        }

        public void DeactivateTestMode()
        {
            TestMode = false;
        }

        /// <summary>
        /// Whether the add-on follows this account: every named account while no account is
        /// chosen, otherwise only the chosen ones (exact name). A null or empty name never.
        /// </summary>
        public bool ShouldMonitor(string accountName)
        {
            if (string.IsNullOrEmpty(accountName)) return false;
            if (MonitoredAccounts == null || MonitoredAccounts.Count == 0) return true;
            return MonitoredAccounts.Contains(accountName);
        }

        /// <summary>
        /// The saved profile, or the defaults when there is none yet or it cannot be read (the
        /// reason goes to log). Values out of range are brought back into range.
        /// </summary>
        public static StrategyProfile LoadFromFile(Action<string> log)
        {
            var profile = XmlDataFile.Load<StrategyProfile>(ProfilePath, log) ?? new StrategyProfile();
            profile.Normalize();
            return profile;
        }

        /// <summary>Writes the profile to ProfilePath; a failure is reported through log.</summary>
        public void SaveToFile(Action<string> log)
        {
            XmlDataFile.TrySave(ProfilePath, this, log);
        }

        // Hand-edited or older files may hold values the rest of the add-on cannot use.
        private void Normalize()
        {
            SessionStartHour = Clamp(SessionStartHour, 0, 23);
            SessionEndHour = Clamp(SessionEndHour, 0, 23);
            SessionStartMinute = Clamp(SessionStartMinute, 0, 59);
            SessionEndMinute = Clamp(SessionEndMinute, 0, 59);
            SizeMin = Math.Max(1, SizeMin);
            SizeMax = Math.Max(SizeMin, SizeMax);
            TradesPerSessionMin = Math.Max(0, TradesPerSessionMin);
            TradesPerSessionMax = Math.Max(TradesPerSessionMin, TradesPerSessionMax);
            NoStopGraceSeconds = Math.Max(0, NoStopGraceSeconds);
            if (double.IsNaN(MaxDailyLossUsd) || MaxDailyLossUsd < 0) MaxDailyLossUsd = 0;
            if (double.IsNaN(RecoverySpeedMultiplier) || RecoverySpeedMultiplier <= 0) RecoverySpeedMultiplier = 1.0;
            if (MonitoredAccounts == null) MonitoredAccounts = new List<string>();
            MonitoredAccounts.RemoveAll(string.IsNullOrEmpty);
        }

        private static TimeSpan TimeOfDay(int hour, int minute)
        {
            return new TimeSpan(Clamp(hour, 0, 23), Clamp(minute, 0, 59), 0);
        }

        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}
