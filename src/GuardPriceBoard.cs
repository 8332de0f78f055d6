using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The latest price of every watched instrument root, written by
    /// <see cref="PriceSubscriptions"/> and read by the Guard through <see cref="Snapshot"/>.
    /// A reading goes live on its first print after being unknown, with a new
    /// <see cref="PriceReading.Generation"/> and a fresh high/low since live; it reads as not live
    /// while the feed is down (<see cref="MarkAllUnknown"/>) or once it is older than
    /// <see cref="GuardPrice.StaleSeconds"/>.
    /// </summary>
    public sealed class GuardPriceBoard
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, PriceReading> _byRoot =
            new Dictionary<string, PriceReading>(StringComparer.Ordinal);
        private int _generation;

        /// <summary>A print for <paramref name="root"/> (any contract name resolves to its root).</summary>
        public void Update(string root, double price, double tickSize, DateTime utc, string contract)
        {
            string key = InstrumentRoot.Of(root);
            if (key.Length == 0 || double.IsNaN(price) || double.IsInfinity(price)) return;
            lock (_lock)
            {
                PriceReading r;
                if (!_byRoot.TryGetValue(key, out r) || !r.Live)
                {
                    // Live again after being unknown: a new generation, so arming made on the old
                    // reading is discarded, and the high/low since live start at this print.
                    r = new PriceReading { Generation = ++_generation, HighSinceLive = price, LowSinceLive = price };
                    _byRoot[key] = r;
                }
                r.Last = price;
                if (tickSize > 0) r.TickSize = tickSize;
                r.UpdatedUtc = utc;
                r.Live = true;
                if (!string.IsNullOrEmpty(contract)) r.Contract = contract;
                if (double.IsNaN(r.HighSinceLive) || price > r.HighSinceLive) r.HighSinceLive = price;
                if (double.IsNaN(r.LowSinceLive) || price < r.LowSinceLive) r.LowSinceLive = price;
            }
        }

        /// <summary>The feed went down: every price is unknown until its next print.</summary>
        public void MarkAllUnknown()
        {
            lock (_lock)
            {
                foreach (var r in _byRoot.Values) r.Live = false;
            }
        }

        /// <summary>Forgets a root that is no longer watched.</summary>
        public void Remove(string root)
        {
            lock (_lock) _byRoot.Remove(InstrumentRoot.Of(root));
        }

        /// <summary>
        /// Copies of every reading, keyed by root. A reading older than
        /// <see cref="GuardPrice.StaleSeconds"/> at <paramref name="nowUtc"/> comes back not live.
        /// </summary>
        public IReadOnlyDictionary<string, PriceReading> Snapshot(DateTime nowUtc)
        {
            var d = new Dictionary<string, PriceReading>(StringComparer.Ordinal);
            lock (_lock)
            {
                foreach (var kv in _byRoot)
                {
                    PriceReading r = kv.Value;
                    bool fresh = (nowUtc - r.UpdatedUtc).TotalSeconds <= GuardPrice.StaleSeconds;
                    d[kv.Key] = new PriceReading
                    {
                        Last = r.Last, TickSize = r.TickSize, UpdatedUtc = r.UpdatedUtc,
                        Live = r.Live && fresh, Generation = r.Generation,
                        HighSinceLive = r.HighSinceLive, LowSinceLive = r.LowSinceLive, Contract = r.Contract
                    };
                }
            }
            return d;
        }
    }
}
