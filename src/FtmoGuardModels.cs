/*
 * Plain data records for a trading guard: an active hold with its source, scope, mode, expiry and
 * rule ids, a per-day direction lock that turns its side into a signed forbidden side, and a price
 * rule status with display text. Only GuardHold can copy itself.
 */
using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>One active hold.</summary>
    public sealed class GuardHold
    {
        public HoldSource Source;
        public HoldScope Scope;
        public PauseModeType Mode;
        public DateTime UntilUtc;
        public List<string> RuleIds = new List<string>();
        public bool BlockReconnect;
        public bool AllowEarlyExit;

        internal DateTime Day;

        internal GuardHold Clone()
        {
            var c = (GuardHold)MemberwiseClone();
            // MemberwiseClone copies only the list reference, so the copy gets its own list, and a
            // null RuleIds becomes an empty list in the copy.
            c.RuleIds = new List<string>(RuleIds ?? new List<string>());
            return c;
        }
    }

    /// <summary>Daily direction lock; inactive when Side is Neutral.</summary>
    public sealed class DirectionLockView
    {
        public DayDirection Side;
        public DateTime Day;
        public DateTime UntilUtc;
        public int RefusedCount;
        public string Root = "";
        public bool RootKnown = true;

        public bool Active { get { return Side != DayDirection.Neutral; } }

        /// <summary>Forbidden normalized side: LongOnly -> -1 (Short refused), ShortOnly -> +1, otherwise 0.</summary>
        public int ForbiddenSide
        {
            get { return Side == DayDirection.LongOnly ? -1 : (Side == DayDirection.ShortOnly ? 1 : 0); }
        }
    }

    public sealed class PriceRuleStatus
    {
        public bool IsPrice;
        public bool Guarding;
        public string Text = "";
    }
}
