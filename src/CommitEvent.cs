using System;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// What kind of breach a PSI commit records.
    /// </summary>
    public enum CommitClass
    {
        /// <summary>No commit yet (a dimension that has not scored this session).</summary>
        None,
        /// <summary>A breach of one of the trader's own limits in the StrategyProfile.</summary>
        A,
        /// <summary>A deviation from what the learned TradeBaseline calls normal for the trader.</summary>
        B
    }

    /// <summary>
    /// One breach the PSI engine committed to a dimension: when, which dimension (1..7), its
    /// class, the evidence it added (Amount, the breach severity 0..1) and the engine's pressure
    /// right after it.
    /// </summary>
    public sealed class CommitEvent
    {
        /// <summary>Platform time of the breach (local time).</summary>
        public DateTime Time { get; set; }
        /// <summary>Dimension number, 1 = D1 Revenge … 7 = D7 Overtrade.</summary>
        public int Dim { get; set; }
        public CommitClass Kind { get; set; }
        /// <summary>Evidence added to the dimension (severity 0..1).</summary>
        public double Amount { get; set; }
        /// <summary>Sum of the seven current scores right after this commit.</summary>
        public double Pressure { get; set; }
    }
}
