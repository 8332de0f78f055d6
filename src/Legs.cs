using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Leg = net position from flat to flat.
    /// </summary>
    public sealed class Leg
    {
        public string Account;
        public string Contract;
        public int Dir;                 // +1 long / -1 short
        public DateTime OpenedAt;
        public DateTime? ClosedAt;      // null = running
        public double NetQty;
        public double AvgEntry;
        public double MaxQty;           // max |net|
        public double Realized;         // closed round-trips; fees unknown
        public bool PnlKnown = true;
        public bool PnlFromBroker;
        public double? Mark;            // open-leg mark
        public bool IsAnchor;
        public string DecisionId;
        public bool FromUnknownPosition;
        internal string OpenOrderId;    // first order that established the leg
        internal DateTime LastAt;
        internal bool IsPractice;
        internal Leg Clone() { return (Leg)MemberwiseClone(); }
    }

    /// <summary>
    /// Decision = a cluster of legs.
    /// </summary>
    public sealed class Decision
    {
        public string Id;
        public string Contract;
        public int Dir;
        public DateTime OpenedAt;
        public DateTime TradingDay;
        public string MasterOrderId;
        public List<Leg> Legs = new List<Leg>();
        public bool SealedByGuard;
    }

    /// <summary>
    /// Decision-level outcome with the anchor rule: by default only anchor legs
    /// count toward closedness, close time and P&L.
    /// </summary>
    public static class DecisionOutcome
    {
        // Anchor-only by default; all legs when set.
        internal static bool SumAllAccounts { get; set; }

        /// <summary>
        /// SumAllAccounts is static, so it switches the counting rule for every decision in the
        /// process at once.
        /// </summary>
        public static IEnumerable<Leg> CountedLegs(Decision d)
        {
            if (d == null || d.Legs == null) return Enumerable.Empty<Leg>();
            // ToList snapshots the legs, so later changes to d.Legs or to SumAllAccounts do not
            // alter an already returned sequence.
            return SumAllAccounts ? d.Legs.ToList() : d.Legs.Where(l => l.IsAnchor).ToList();
        }

        /// <summary>
        /// This must keep the same rule as CountedLegs, or closedness and P&amp;L would count
        /// different legs than callers enumerate.
        /// </summary>
        static bool Counted(Leg l) { return SumAllAccounts || l.IsAnchor; }

        public static bool IsClosed(Decision d)
        {
            if (d == null || d.Legs == null) return false;
            bool any = false;
            foreach (var l in d.Legs)
            {
                if (!Counted(l)) continue;
                any = true;
                if (!l.ClosedAt.HasValue) return false;
            }
            // A decision with no counted legs is never closed, so one holding only non-anchor legs
            // stays open while anchor-only counting is on.
            return any;
        }

        /// <summary>The LAST counted close, or null while the decision is open.</summary>
        public static DateTime? ClosedAt(Decision d)
        {
            // Every counted leg must be closed first. The result is the latest close, not the
            // first.
            if (!IsClosed(d)) return null;
            DateTime? last = null;
            foreach (var l in d.Legs)
                if (Counted(l) && l.ClosedAt.HasValue)
                    if (!last.HasValue || l.ClosedAt.Value > last.Value) last = l.ClosedAt;
            return last;
        }

        /// <summary>
        /// Realized is summed even from legs whose P&amp;L is unknown. Pair this with PnlKnown
        /// before trusting the total.
        /// </summary>
        public static double Pnl(Decision d)
        {
            double s = 0;
            if (d == null || d.Legs == null) return s;
            foreach (var l in d.Legs)
                if (Counted(l)) s += l.Realized;
            return s;
        }

        public static bool PnlKnown(Decision d)
        {
            // Null, empty or no counted legs all report known, because nothing unknown was found.
            if (d == null || d.Legs == null) return true;
            foreach (var l in d.Legs) if (Counted(l) && !l.PnlKnown) return false;
            return true;
        }
    }
}
