using System;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The PSI engine's constants, derived from the trader's StrategyProfile (FromProfile): how
    /// hard a breach hits PSI, how fast PSI recovers, how far from the learned baseline a value
    /// must lie to count, and the overnight gap. The plain limits (SlTicksMax, SizeMax, …) are read
    /// from the profile itself, so an edited limit applies at once.
    /// </summary>
    public sealed class PsiEngineV2Config
    {
        /// <summary>PSI points a breach of severity 1 takes from each dimension, index 1..7 (slot 0 unused).</summary>
        public static readonly double[] BaseDimWeights = { 0, 15, 12, 10, 10, 8, 20, 8 };

        /// <summary>PSI points recovered per minute at RecoverySpeedMultiplier 1.</summary>
        public const double BaseRecoveryPerMinute = 0.25;
        /// <summary>PSI points a winning trade gives back at RecoverySpeedMultiplier 1.</summary>
        public const double BaseWinRecoveryPoints = 2.0;
        /// <summary>Hours in which an overnight gap halves the PSI deficit at RecoverySpeedMultiplier 1.</summary>
        public const double BaseOvernightHalfLifeHours = 8.0;

        /// <summary>Multiplies every breach's PSI points: Low 0.7, Medium 1, High 1.4.</summary>
        public double SensitivityFactor { get; set; } = 1.0;
        /// <summary>PSI points of a breach of severity 1, per dimension, index 1..7.</summary>
        public double[] DimWeights { get; set; } = (double[])BaseDimWeights.Clone();
        /// <summary>PSI points recovered per minute without breaches.</summary>
        public double RecoveryPerMinute { get; set; } = BaseRecoveryPerMinute;
        /// <summary>PSI points a winning trade gives back.</summary>
        public double WinRecoveryPoints { get; set; } = BaseWinRecoveryPoints;
        /// <summary>Minutes in which a dimension's current score halves.</summary>
        public double ScoreHalfLifeMinutes { get; set; } = 15.0;
        /// <summary>Hours in which an overnight gap halves the PSI deficit.</summary>
        public double OvernightHalfLifeHours { get; set; } = BaseOvernightHalfLifeHours;
        /// <summary>
        /// The overnight gap assumed when the last fill time is unknown: from the session end to
        /// the next session start (16:00 → 09:30 gives 17.5 hours).
        /// </summary>
        public double OvernightEstimatedHours { get; set; } = 17.5;
        /// <summary>
        /// Standard deviations above the learned mean where a value starts to count as a breach,
        /// so that about FalsePositiveRate of normal values are flagged (0.05 gives 1.645).
        /// </summary>
        public double BaselineZ { get; set; } = 1.645;
        /// <summary>Minimum samples a baseline statistic needs before the engine uses it.</summary>
        public int BaselineMinSamples { get; set; } = 5;
        /// <summary>Gap between trades assumed until the baseline has learned the trader's own.</summary>
        public double RevengeGapPriorSec { get; set; } = 300.0;
        /// <summary>Multiplies a revenge re-entry that turns to the other side of the losing trade.</summary>
        public double ReversalPenaltyFactor { get; set; } = 1.5;
        /// <summary>PSI a max daily loss breach brings PSI down to at least (inside Critical).</summary>
        public double DailyLossBreachPsi { get; set; } = 25.0;

        /// <summary>The constants for this profile.</summary>
        public static PsiEngineV2Config FromProfile(StrategyProfile profile)
        {
            double speed = profile.RecoverySpeedMultiplier > 0 ? profile.RecoverySpeedMultiplier : 1.0;
            double sensitivity = profile.Sensitivity == Sensitivity.Low ? 0.7
                               : profile.Sensitivity == Sensitivity.High ? 1.4 : 1.0;
            // Session end to the next session start; an empty or zero window counts a whole day.
            double overnight = (profile.SessionStart - profile.SessionEnd).TotalHours;
            if (overnight <= 0) overnight += 24.0;
            return new PsiEngineV2Config
            {
                SensitivityFactor = sensitivity,
                RecoveryPerMinute = BaseRecoveryPerMinute * speed,
                WinRecoveryPoints = BaseWinRecoveryPoints * speed,
                OvernightHalfLifeHours = BaseOvernightHalfLifeHours / speed,
                OvernightEstimatedHours = overnight,
                BaselineZ = UpperTailZ(profile.FalsePositiveRate),
                RevengeGapPriorSec = profile.ColdStartInterTradeGapPriorSec > 0 ? profile.ColdStartInterTradeGapPriorSec : 300.0,
                ReversalPenaltyFactor = profile.ReversalPenaltyFactor > 0 ? profile.ReversalPenaltyFactor : 1.0
            };
        }

        /// <summary>
        /// The z with an upper normal tail of the given share (rate kept within 0.001..0.5),
        /// by the rational approximation of Abramowitz and Stegun 26.2.23 (error under 4.5e-4).
        /// </summary>
        internal static double UpperTailZ(double rate)
        {
            if (double.IsNaN(rate)) rate = 0.05;
            double p = Math.Max(0.001, Math.Min(0.5, rate));
            double t = Math.Sqrt(-2.0 * Math.Log(p));
            return Math.Max(0.0, t - (2.515517 + 0.802853 * t + 0.010328 * t * t)
                     / (1.0 + 1.432788 * t + 0.189269 * t * t + 0.001308 * t * t * t));
        }
    }
}
