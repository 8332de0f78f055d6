using System;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// One broker execution, normalized and instrument-root-resolved.
    /// </summary>
    public sealed class FillFact
    {
        public string Account;
        public string FillId;            // execution id; may be empty
        public string Contract;
        public string Root;              // from Contract
        public int Side;                 // +1 buy / -1 sell
        public double Qty;
        public double Price;
        public double PointValue;        // broker PointValue when known (>0)
        public string OrderId;
        public string OrderName;         // the tag
        public System.DateTime At;       // local wall time when processed
        public System.DateTime BrokerTimeUtc; // broker stamp when known
        public bool Replayed;            // delivered by the startup state sweep
        public bool IsPractice;          // .PRACTICE contract
        public FillOp Op;
        public bool IsSod;
        public int? NetBefore;           // >=0: authoritative net before this fill

        /// <summary>Echo key. FillId when present; else time+price+qty+orderid+side.</summary>
        public string FactKey()
        {
            // Account is part of the key so the same execution id reported on two accounts yields
            // two distinct keys.
            if (!string.IsNullOrEmpty(FillId)) return "id|" + Account + "|" + FillId;
            // The echo key prefers BrokerTimeUtc, the same timestamp ReplayKey uses;
            // At is only the fallback when no broker stamp is known.
            var t = BrokerTimeUtc != default(System.DateTime) ? BrokerTimeUtc : At;
            // Time is keyed at millisecond precision, so two fills of one order with equal price,
            // quantity and side inside the same millisecond share this key.
            return "cx|" + Account + "|" + OrderId + "|" + Ms(t) + "|" + N(Price) + "|" + N(Qty)
                + "|" + Side.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Exactly the fields FactKey/ReplayKey compare (NOT Replayed/IsPractice).</summary>
        internal bool SameContent(FillFact o)
        {
            // A null argument is never equal. Prices and quantities compare as exact doubles, the
            // same values N renders in the keys.
            return o != null
                && Account == o.Account && Contract == o.Contract && Side == o.Side
                && Qty == o.Qty && Price == o.Price && OrderId == o.OrderId
                && BrokerTimeUtc == o.BrokerTimeUtc;
        }

        /// <summary>Replay-safe key: account+order+broker time+price+qty+side (no Replayed,
        /// no IsPractice — so the echo of a replayed fill keys the same).
        /// Time is MILLISECOND precision.</summary>
        public string ReplayKey()
        {
            // An unset BrokerTimeUtc renders as "0", so unstamped fills are told apart only by
            // order, price, quantity and side.
            return "rp|" + Account + "|" + OrderId + "|" + Ms(BrokerTimeUtc) + "|" + N(Price)
                + "|" + N(Qty) + "|" + Side.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string Ms(System.DateTime t)
        {
            // Integer division truncates sub-millisecond ticks, e.g. 10,005 ticks gives "1". Kind
            // is ignored.
            return (t.Ticks / TimeSpan.TicksPerMillisecond).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// "R" round-trips, so distinct doubles give distinct text. Invariant culture keeps "." as
        /// the separator on any machine locale.
        /// </summary>
        internal static string N(double v) { return v.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Shallow copy. Every field is a string or a value type, so the copy shares no mutable
        /// state.
        /// </summary>
        internal FillFact Clone() { return (FillFact)MemberwiseClone(); }
    }

    /// <summary>
    /// An order-entry attempt record.
    /// </summary>
    public sealed class EntryIntent
    {
        public string Account;
        public string Contract;
        public string OrderId;
        public string OrderName;
        public string OrderType;
        public int Side;
        public double Qty;
        public bool IsBracketLeg;
        public int NetPosition;
        public System.DateTime At;
        public string Root;
    }
}
