using System;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The answers of the first-run Quick Setup (FirstRunSetupWindow): the trader's plan for the
    /// profile and the Guard's hard limits. From reads the current settings, Check finds the first
    /// answer that cannot be used, and Apply writes the answers and saves both files.
    /// </summary>
    public sealed class QuickSetup
    {
        // The plan (StrategyProfile)
        public double MaxDailyLossUsd;
        public int TradesPerSessionMax;
        public int SizeMax;
        public int SlTicksMax;
        public bool NoStopLossTrader;
        public Sensitivity Sensitivity;
        public bool SessionWindowEnabled;
        public int SessionStartHour;
        public int SessionStartMinute;
        public int SessionEndHour;
        public int SessionEndMinute;

        // The Guard's hard limits (GuardEngine)
        public bool EnforceOrderLimits;
        public int DailyTradeLimit;
        public int HardMaxContracts;

        /// <summary>The answers as the current settings stand; a null guard leaves its limits off.</summary>
        public static QuickSetup From(StrategyProfile profile, GuardEngine guard)
        {
            var p = profile ?? new StrategyProfile();
            return new QuickSetup
            {
                MaxDailyLossUsd = p.MaxDailyLossUsd,
                TradesPerSessionMax = p.TradesPerSessionMax,
                SizeMax = p.SizeMax,
                SlTicksMax = p.SlTicksMax,
                NoStopLossTrader = p.NoStopLossTrader,
                Sensitivity = p.Sensitivity,
                SessionWindowEnabled = p.SessionWindowEnabled,
                SessionStartHour = p.SessionStartHour,
                SessionStartMinute = p.SessionStartMinute,
                SessionEndHour = p.SessionEndHour,
                SessionEndMinute = p.SessionEndMinute,
                EnforceOrderLimits = guard != null && guard.EnforceOrderLimits,
                DailyTradeLimit = guard != null ? guard.DailyTradeLimit : 0,
                HardMaxContracts = guard != null ? guard.HardMaxContracts : 0
            };
        }

        /// <summary>The first answer that cannot be used, in words; null when all can.</summary>
        public string Check()
        {
            if (double.IsNaN(MaxDailyLossUsd) || MaxDailyLossUsd < 0)
                return "The daily loss limit must be 0 (none) or more.";
            if (TradesPerSessionMax < 1)
                return "Trades per session must be at least 1.";
            if (SizeMax < 1)
                return "Contracts per entry must be at least 1.";
            if (SlTicksMax < 1)
                return "The widest stop must be at least 1 tick.";
            if (!IsTime(SessionStartHour, SessionStartMinute) || !IsTime(SessionEndHour, SessionEndMinute))
                return "Session times are hours 0-23 and minutes 0-59.";
            if (DailyTradeLimit < 0 || HardMaxContracts < 0)
                return "Guard limits must be 0 (none) or more.";
            return null;
        }

        /// <summary>
        /// Writes the answers into the profile and the Guard and saves them. A planned minimum above
        /// the new maximum (trades or contracts) is brought down to it. The Guard itself refuses to
        /// loosen its limits while Strict Lock holds.
        /// </summary>
        /// <exception cref="ArgumentException">When Check finds an answer that cannot be used.</exception>
        public void Apply(StrategyProfile profile, GuardEngine guard, Action<string> log)
        {
            string problem = Check();
            if (problem != null)
                throw new ArgumentException(problem);

            if (profile != null)
            {
                profile.MaxDailyLossUsd = MaxDailyLossUsd;
                profile.TradesPerSessionMax = TradesPerSessionMax;
                profile.TradesPerSessionMin = Math.Min(profile.TradesPerSessionMin, TradesPerSessionMax);
                profile.SizeMax = SizeMax;
                profile.SizeMin = Math.Min(profile.SizeMin, SizeMax);
                profile.SlTicksMax = SlTicksMax;
                profile.NoStopLossTrader = NoStopLossTrader;
                profile.Sensitivity = Sensitivity;
                profile.SessionWindowEnabled = SessionWindowEnabled;
                profile.SessionStartHour = SessionStartHour;
                profile.SessionStartMinute = SessionStartMinute;
                profile.SessionEndHour = SessionEndHour;
                profile.SessionEndMinute = SessionEndMinute;
                profile.SaveToFile(log);
            }

            if (guard != null)
            {
                // Each setting saves the Guard's file; while Strict Lock holds the Guard refuses a
                // looser one, and that refusal is logged.
                guard.EnforceOrderLimits = EnforceOrderLimits;
                if (!guard.TrySetDailyTradeLimit(DailyTradeLimit))
                    log?.Invoke("[Setup] The Guard kept its daily trade limit of " + guard.DailyTradeLimit + " (Strict Lock is engaged).");
                if (!guard.TrySetHardMaxContracts(HardMaxContracts))
                    log?.Invoke("[Setup] The Guard kept its contract cap of " + guard.HardMaxContracts + " (Strict Lock is engaged).");
            }

            log?.Invoke(string.Format(
                "[Setup] Quick Setup saved: daily loss {0:F0}, trades ≤ {1}, contracts ≤ {2}, stop ≤ {3} ticks, {4} sensitivity; Guard limits {5} (trades/day {6}, contracts {7}).",
                MaxDailyLossUsd, TradesPerSessionMax, SizeMax, SlTicksMax, Sensitivity,
                EnforceOrderLimits ? "on" : "off", DailyTradeLimit, HardMaxContracts));
        }

        private static bool IsTime(int hour, int minute)
        {
            return hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59;
        }
    }
}
