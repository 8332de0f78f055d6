using System;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>Pure value object for the demon logic.
    ///   Created on the NT thread, so the background thread evaluates a
    ///   stable view of the position while NT keeps mutating the live one.
    ///   HoldSeconds is captured here, on the NT thread: sampling
    ///   EntryTime.AddSeconds on the worker thread raced the fill handler's EntryTime
    ///   write (a torn DateTime) and blew the demon sweep up with an uncaught
    ///   background-thread ArgumentOutOfRangeException.
    ///   MinUnrealizedPnl and HasStopOrder are SNAPSHOTTED per
    ///   sweep (high-water and stop order are both stale between loss-release
    ///   heartbeats, so the rule only ever saw the entry tick and the bootstrap
    ///   Eagle stop).</summary>
    public sealed class PositionSnapshot
    {
        public string Key { get; set; }
        public double UnrealizedPnl { get; set; }
        public double MinUnrealizedPnl { get; set; }
        public DateTime EntryTime { get; set; }
        public double HoldSeconds { get; set; }
        /// <summary>
        /// A snapshot reports a stop order unless told otherwise, both here and in Create.
        /// </summary>
        public bool HasStopOrder { get; set; } = true;
        /// <summary>Signed contract quantity.</summary>
        public double Quantity { get; set; }

        public static PositionSnapshot Create(
            string key, double pnl, DateTime entryTime, DateTime platformNow = default(DateTime),
            bool hasStopOrder = true, double quantity = 0, double minPnl = 0)
        {
            // default(DateTime) means no platform time was passed, so the local clock is used.
            var now = platformNow == default(DateTime) ? DateTime.Now : platformNow;
            // A positive minPnl is stored as 0. HoldSeconds is 0 when entryTime is unset
            // (MinValue) or not before now, so it is never negative. Both are fixed here on the
            // creating thread.
            return new PositionSnapshot
            {
                Key               = key,
                UnrealizedPnl     = pnl,
                MinUnrealizedPnl  = Math.Min(minPnl, 0),
                EntryTime         = entryTime,
                HoldSeconds       = entryTime == DateTime.MinValue || entryTime >= now
                                    ? 0 : (now - entryTime).TotalSeconds,
                HasStopOrder      = hasStopOrder,
                Quantity          = quantity
            };
        }
    }
}
