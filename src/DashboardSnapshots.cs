using System;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The PSI engine's state for the dashboard's PSI section, taken by
    /// DormeVel.GetPsiInsightSnapshot. The per-dimension arrays are indexed by dimension number
    /// 1..7; slot 0 is unused.
    /// </summary>
    public struct PsiInsightSnapshot
    {
        public double CurrentPsi;
        public double CurrentPressure;
        public double PeakPressure;
        public int ClassACommitCount;
        /// <summary>The engine's own array (null when there is no engine).</summary>
        public double[] PeakSeverityPerDim;
        /// <summary>The engine's recent commits, oldest first (null when there is no engine).</summary>
        public CommitEvent[] RecentCommits;
        /// <summary>The class of each dimension's latest commit.</summary>
        public CommitClass[] DimLastClass;

        /// <param name="allocate">True gives a DimLastClass array ready to be filled (slots 0..7).</param>
        public PsiInsightSnapshot(bool allocate)
        {
            CurrentPsi = 0.0;
            CurrentPressure = 0.0;
            PeakPressure = 0.0;
            ClassACommitCount = 0;
            PeakSeverityPerDim = null;
            RecentCommits = null;
            DimLastClass = allocate ? new CommitClass[8] : null;
        }
    }

    /// <summary>
    /// Everything the dashboard's diagnostics export writes: versions and machine, the profile
    /// settings, the PSI engine, the session, the baseline, the Guard rules and the integrity
    /// check. Filled by DormeVel.GetDiagnosticsSnapshot; a section whose source is missing keeps
    /// its defaults. Per-dimension arrays are indexed 1..7.
    /// </summary>
    public class DiagnosticsSnapshot
    {
        // Product and machine
        public string ProductVersion;
        public DateTime ExportTimeUtc;
        public string MachineName;
        public string OsVersion;
        public string TradingMode;
        public string[] ActiveAccounts;

        // Profile settings
        public int SessionStartHour;
        public int SessionStartMinute;
        public int SessionEndHour;
        public int SessionEndMinute;
        public bool SessionWindowEnabled;
        public int SlTicksMax;
        public int SizeMin;
        public int SizeMax;
        public int TradesPerSessionMin;
        public int TradesPerSessionMax;
        public int MaxHoldMinutes;
        public bool NoStopLossTrader;
        public int NoStopGraceSeconds;
        public double MaxDailyLossUsd;
        public int PauseAfterNLosses;
        public bool ExcludeStrategyOrders;
        public string Sensitivity;
        public double ColdStartInterTradeGapPriorSec;
        public double ReversalPenaltyFactor;

        // PSI engine
        public double CurrentPsi;
        public double CurrentPressure;
        public double PeakPressure;
        public int ConsecutiveLosses;
        public int ClassACommitCount;
        public double[] Evidence;
        public double[] SeverityPct;
        public double[] PeakSeverityPct;
        /// <summary>"A", "B" or "-" per dimension.</summary>
        public string[] DimLastClass;
        /// <summary>The last 20 commits, oldest first.</summary>
        public CommitEventLine[] RecentCommits;

        // Session
        public DateTime SessionDate;
        public int TotalTrades;
        public int WinTrades;
        public double TotalPnl;
        public int AlertsFired;
        public int NakedPositionDetections;
        public double MinPsi;
        public double StartPsi;
        public double TimeInCautionMin;
        public double TimeInCriticalMin;
        public double SessionPnlLive;

        // Baseline
        public int BaselineSessionCount;
        public double BaselineMuLoss;
        public double BaselineSigmaLoss;
        public double BaselineMuGapSec;
        public int BaselineGapSampleCount;

        // Guard and integrity
        public GuardRuleLine[] GuardRules;
        public string IntegrityStatus;
    }

    /// <summary>One PSI engine commit as exported text.</summary>
    public class CommitEventLine
    {
        /// <summary>Local time, "HH:mm:ss.fff".</summary>
        public string TimeLocal;
        public int Dim;
        /// <summary>"A" or "B".</summary>
        public string Class;
        public double Amount;
        public double Pressure;
    }

    /// <summary>One Guard rule as exported text; price levels are not shown.</summary>
    public class GuardRuleLine
    {
        public bool Enabled;
        public string Name;
        public string Action;
        public bool LastTriggeredThisSession;
        /// <summary>"[ANY] …" or "[ALL] …" with the conditions joined by "; ", or "(none)".</summary>
        public string Conditions;
    }

    /// <summary>One monitored account on the dashboard.</summary>
    public class AccountRow
    {
        public string Label;
        public bool Active;
        /// <summary>"Flat", or e.g. "MES +2, NQ -1".</summary>
        public string Positions;
        /// <summary>Open P&amp;L; NaN when flat.</summary>
        public double Upnl;
        public int WorkingOrders;
        public bool HasRealized;
        public double RealizedPnl;
        /// <summary>NaN when no limit applies to this account alone.</summary>
        public double DailyLossLimit;
    }

    /// <summary>The trader's day across all monitored accounts; the default value is not shown.</summary>
    public struct PersonDayRow
    {
        public bool Show;
        public double RealizedPnl;
        public int Trades;
        /// <summary>NaN when there is no daily loss limit.</summary>
        public double DailyLossLimit;
    }
}
