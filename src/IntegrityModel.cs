using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>How bad a violation is. Ordered so that Critical compares highest.</summary>
    public enum IntegritySeverity
    {
        /// <summary>A detection worth logging; never repaired.</summary>
        Info,
        /// <summary>Repaired once it has persisted past the repair grace.</summary>
        Warning,
        /// <summary>Repaired on first detection.</summary>
        Critical
    }

    /// <summary>The repair a violation names; DormeVel.RepairViolation applies it.</summary>
    public enum IntegrityRepairKind
    {
        None,
        /// <summary>Drop the shadow direction/quantity (and entry time, price, min P&amp;L) of the posKey.</summary>
        ClearShadowKey,
        /// <summary>Copy direction and quantity from NinjaTrader's position into the shadow.</summary>
        SetShadowFromNt8,
        /// <summary>Drop the posKey's active lifecycle.</summary>
        ClearLifecycleAndBridges,
        /// <summary>Legacy reversal bridge (detection only).</summary>
        ClearReversalBridge,
        /// <summary>Legacy flat-pending flag (detection only).</summary>
        ClearFlatPending,
        /// <summary>Legacy pending partial P&amp;L and quantity (detection only).</summary>
        ClearPendingPnlAndQty,
        /// <summary>Drop entry time, entry price and min P&amp;L of the posKey.</summary>
        ClearAuxStateForPosKey,
        /// <summary>Run the lifecycle edge (add, update, reverse or close) from NinjaTrader's position.</summary>
        ReconcileLifecycleFromNt8,
        /// <summary>Retire a lifecycle whose Remove was missed, and retry recording its trade.</summary>
        TryRecordRetiringLifecycle,
        /// <summary>Record a retiring lifecycle at the quantity actually closed.</summary>
        ForceCompleteRetiringLifecycle,
        /// <summary>Mark a lifecycle minted after the bootstrap window as observed and retry recording.</summary>
        SetOriginObservedAndRetry
    }

    /// <summary>
    /// The invariants <see cref="IntegrityCheck"/> tests. The number is the invariant's
    /// T-number; violations sort by it after severity.
    /// </summary>
    public enum IntegrityCode
    {
        /// <summary>A shadow position for an account the add-on is not subscribed to.</summary>
        T1_ShadowOrphaned = 1,
        /// <summary>Shadow direction and quantity disagree with each other.</summary>
        T2_ShadowIncoherent = 2,
        /// <summary>Shadow and NinjaTrader hold the same position open with another side or size.</summary>
        T3_ShadowDiffersFromNt8 = 3,
        /// <summary>The shadow holds a position NinjaTrader reports flat.</summary>
        T4_ShadowOpenNt8Flat = 4,
        /// <summary>NinjaTrader holds a position the shadow does not have.</summary>
        T5_Nt8OpenShadowMissing = 5,
        /// <summary>Entry time, price or min P&amp;L kept for a posKey with no open position.</summary>
        T7_AuxStateOrphaned = 7,
        /// <summary>An active lifecycle that is flat or has no quantity.</summary>
        T8_LifecycleMalformed = 8,
        /// <summary>An active lifecycle for an account the add-on is not subscribed to.</summary>
        T9_LifecycleOrphaned = 9,
        /// <summary>NinjaTrader holds a position with no active lifecycle (missed ADD).</summary>
        T10_Nt8OpenLifecycleMissing = 10,
        /// <summary>The active lifecycle runs the other way from NinjaTrader's position (missed reversal).</summary>
        T11_LifecycleSideDiffersFromNt8 = 11,
        /// <summary>NinjaTrader's position is larger than the lifecycle ever saw (missed scale-in).</summary>
        T13_LifecycleMissedScaleIn = 13,
        /// <summary>Legacy reversal bridge with no retiring lifecycle.</summary>
        T15_ReversalBridgeStale = 15,
        /// <summary>Legacy flat-pending flag with no lifecycle to settle.</summary>
        T16_FlatPendingStale = 16,
        /// <summary>Legacy pending partial P&amp;L or quantity with no lifecycle.</summary>
        T17_PendingPartialStale = 17,
        /// <summary>A closed lifecycle whose trade was not recorded (missed Remove, or missed record).</summary>
        T20_TradeNotRecorded = 20,
        /// <summary>A retiring lifecycle stuck short of its closing quantity with nothing left open.</summary>
        T21_RetiringStuck = 21,
        /// <summary>An active lifecycle minted after the bootstrap window but marked unobserved.</summary>
        T22_ActiveOriginNotObserved = 22,
        /// <summary>A retiring lifecycle minted after the bootstrap window but marked unobserved.</summary>
        T23_RetiringOriginNotObserved = 23,
        /// <summary>More trades recorded this session than entries counted (detection).</summary>
        T30_TradesExceedEntries = 30
    }

    /// <summary>One NinjaTrader position of a subscribed account, by posKey.</summary>
    public sealed class Nt8PositionSnap
    {
        public string AccountName { get; set; }
        public string InstrumentName { get; set; }
        public MarketPosition Direction { get; set; }
        public int Quantity { get; set; }
        public double AveragePrice { get; set; }
    }

    /// <summary>Value copy of an active position lifecycle.</summary>
    public sealed class LifecycleSnap
    {
        public Guid LifecycleId { get; set; }
        public DateTime EntryTime { get; set; }
        public double MaxQtySeen { get; set; }
        public bool OriginObserved { get; set; }
        public MarketPosition Direction { get; set; }
        /// <summary>UTC wall-clock time the lifecycle was minted.</summary>
        public DateTime MintedAt { get; set; }
    }

    /// <summary>Value copy of a retiring (closed, awaiting record) lifecycle.</summary>
    public sealed class RetiringLifecycleSnap
    {
        public Guid LifecycleId { get; set; }
        public DateTime EntryTime { get; set; }
        public MarketPosition Direction { get; set; }
        public bool OriginObserved { get; set; }
        public bool IsRemoved { get; set; }
        public bool Recorded { get; set; }
        public double AccumulatedPnl { get; set; }
        public int QtyAtLastScaleIn { get; set; }
        public int PostLastScaleInCloseQty { get; set; }
        public DateTime LastCloseFillTime { get; set; }
        /// <summary>UTC wall-clock time the lifecycle was minted.</summary>
        public DateTime MintedAt { get; set; }
    }

    /// <summary>
    /// A read-only capture of the add-on's shadow position state, its lifecycles and
    /// NinjaTrader's positions, all keyed by posKey ("account::ROOT"). Missing dictionaries read
    /// as empty.
    /// </summary>
    public sealed class IntegritySnapshot
    {
        public DateTime SnapshotTime { get; set; }
        public Dictionary<string, double> PositionQuantities { get; set; }
        public Dictionary<string, MarketPosition> PositionDirections { get; set; }
        public Dictionary<string, LifecycleSnap> Lifecycles { get; set; }
        public Dictionary<string, RetiringLifecycleSnap> RetiringLifecycles { get; set; }
        public Dictionary<string, bool> PosOriginObserved { get; set; }
        public Dictionary<string, bool> ReversalCloseOriginObserved { get; set; }
        public Dictionary<string, bool> FlatPending { get; set; }
        public Dictionary<string, double> PendingPartialPnl { get; set; }
        public Dictionary<string, double> PendingPartialQty { get; set; }
        public Dictionary<string, DateTime> PositionEntryTimes { get; set; }
        public Dictionary<string, double> PositionEntryPrices { get; set; }
        public Dictionary<string, double> PositionMinPnl { get; set; }
        public Dictionary<string, Nt8PositionSnap> Nt8Positions { get; set; }
        /// <summary>Account name → UTC time it was subscribed.</summary>
        public Dictionary<string, DateTime> AccountSubscribedAt { get; set; }
        public int TotalTrades { get; set; }
        public int SessionEntryCount { get; set; }
        /// <summary>Some account was subscribed within the bootstrap window; NinjaTrader may still be replaying it.</summary>
        public bool InBootstrapWindow { get; set; }
    }

    /// <summary>One broken invariant, the posKey it concerns and the repair it names.</summary>
    public sealed class IntegrityViolation
    {
        public IntegritySeverity Severity { get; set; }
        public IntegrityCode Code { get; set; }
        /// <summary>The posKey ("account::ROOT"); empty for session-wide findings.</summary>
        public string PosKey { get; set; }
        public IntegrityRepairKind RepairKind { get; set; }
        /// <summary>What was seen, in words.</summary>
        public string Detail { get; set; }

        public override string ToString()
        {
            return "[" + Severity + "] " + Code + " posKey=" + (string.IsNullOrEmpty(PosKey) ? "-" : PosKey)
                + " repair=" + RepairKind + (string.IsNullOrEmpty(Detail) ? "" : " — " + Detail);
        }
    }
}
