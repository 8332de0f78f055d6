using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// What is normal for this trader, learned from live trading across sessions and saved as
    /// TradeBaseline.xml in the data folder: trade size, losses, loss hold times and the gap
    /// between trades (running mean and spread with WelfordStat), plus lifetime counters. The add-on
    /// stops feeding it for Sim, Playback and test mode.
    /// </summary>
    [XmlRoot("TradeBaseline")]
    public class TradeBaseline
    {
        public const string FileName = "TradeBaseline.xml";

        /// <summary>Recent inter-trade gaps kept as raw samples (oldest dropped first).</summary>
        public const int MaxGapSamples = 200;

        private static string _dataDir;
        // Guards the sample list against a save running on another thread.
        private readonly object _sync = new object();

        /// <summary>Binds the baseline file to the add-on's data folder.</summary>
        public static void SetDataDir(string dataDir)
        {
            _dataDir = dataDir;
        }

        /// <summary>The baseline file; null until SetDataDir has run.</summary>
        public static string BaselinePath
        {
            get { return string.IsNullOrEmpty(_dataDir) ? null : Path.Combine(_dataDir, FileName); }
        }

        /// <summary>Sessions started since the baseline was created or reset.</summary>
        [XmlAttribute] public int SessionCount { get; set; }
        /// <summary>PSI at the end of the last session; the next session starts from it.</summary>
        [XmlAttribute] public double LastSessionFinalPsi { get; set; } = 100.0;

        /// <summary>Contracts per completed trade.</summary>
        public WelfordStat MuSize { get; set; } = new WelfordStat();
        /// <summary>USD lost on a losing trade, as a positive amount.</summary>
        public WelfordStat MuLoss { get; set; } = new WelfordStat();
        /// <summary>Seconds a losing trade was held.</summary>
        public WelfordStat MuHoldLossSec { get; set; } = new WelfordStat();
        /// <summary>Seconds from one round trip's close to the next one's entry.</summary>
        public WelfordStat InterTradeGapSec { get; set; } = new WelfordStat();
        [XmlArray("InterTradeGapSamples"), XmlArrayItem("Sec")]
        public List<double> InterTradeGapSamples { get; set; } = new List<double>();

        // Lifetime counters; the add-on increments them directly.
        [XmlAttribute] public int TotalPositionPolls { get; set; }
        [XmlAttribute] public int NakedPositionCount { get; set; }
        [XmlAttribute] public int TotalTradeEvents { get; set; }
        [XmlAttribute] public int SessionWindowViolCount { get; set; }

        /// <summary>
        /// Closes the last session at the given PSI and counts a new one, then saves, so the
        /// count and the carried PSI survive a crash. PSI is kept within 0..100 (NaN → 100).
        /// </summary>
        public void StartNewSession(double psi, Action<string> log)
        {
            LastSessionFinalPsi = double.IsNaN(psi) ? 100.0 : Math.Max(0.0, Math.Min(100.0, psi));
            SessionCount++;
            SaveToFile(log);
        }

        /// <summary>Learns one gap between round trips; negative or non-finite gaps are ignored.</summary>
        public void UpdateInterTradeGap(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return;
            lock (_sync)
            {
                InterTradeGapSec.Update(seconds);
                InterTradeGapSamples.Add(seconds);
                if (InterTradeGapSamples.Count > MaxGapSamples)
                    InterTradeGapSamples.RemoveRange(0, InterTradeGapSamples.Count - MaxGapSamples);
            }
        }

        /// <summary>
        /// Learns one completed trade: its size always; a loss (not positive, negative P&amp;L) the
        /// loss amount and loss hold time; a win or a scratch only the size.
        /// </summary>
        public void UpdateOnExecution(double pnl, double qty, double holdSec, bool positive)
        {
            if (qty > 0) MuSize.Update(qty);
            if (!positive && pnl < 0)
            {
                MuLoss.Update(-pnl);
                if (holdSec > 0 && !double.IsNaN(holdSec)) MuHoldLossSec.Update(holdSec);
            }
        }

        /// <summary>
        /// The saved baseline, or a new one when there is none yet or it cannot be read (the
        /// reason goes to log).
        /// </summary>
        public static TradeBaseline LoadFromFile(Action<string> log)
        {
            return XmlDataFile.Load<TradeBaseline>(BaselinePath, log) ?? new TradeBaseline();
        }

        /// <summary>Writes the baseline to BaselinePath; a failure is reported through log.</summary>
        public void SaveToFile(Action<string> log)
        {
            lock (_sync) XmlDataFile.TrySave(BaselinePath, this, log);
        }
    }
}
