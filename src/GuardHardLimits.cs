using System;

namespace NinjaTrader.NinjaScript.AddOns
{
    // The hard limit families that are registered.
    internal static class GuardHardLimits
    {
        internal static readonly HardLimitKind[] Registered = new HardLimitKind[]
        {
            HardLimitKind.DailyTradeLimit, HardLimitKind.WaitAfterTrade,
            HardLimitKind.MaxContracts,    HardLimitKind.BlockedEntryTypes
        };

        // true when the family is registered.
        internal static bool Has(HardLimitKind k)
        {
            // IndexOf yields -1 for any kind missing from Registered, so unlisted kinds report
            // false.
            return Array.IndexOf(Registered, k) >= 0;
        }
    }
}
