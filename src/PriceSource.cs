using System;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// A live last-trade price per instrument root. <see cref="NtPriceSource"/> reads it from
    /// NinjaTrader; <see cref="PriceSubscriptions"/> is its consumer.
    /// </summary>
    internal interface IPriceSource
    {
        /// <summary>
        /// Starts watching <paramref name="root"/>. Every print calls
        /// <paramref name="onUpdate"/>(price, tickSize, utc). Returns an opaque handle for
        /// <see cref="Unsubscribe"/>, or null with the reason in <paramref name="why"/>.
        /// </summary>
        object Subscribe(string root, Action<double, double, DateTime> onUpdate, out string contract, out string why);

        /// <summary>Stops a subscription; any other object, null included, is ignored.</summary>
        void Unsubscribe(object handle);
    }

    /// <summary>Names the contract a root is priced off, for the status UI.</summary>
    internal interface IPriceFrontResolver
    {
        /// <summary>The full contract name, or null when none can be resolved.</summary>
        string CurrentContract(string root);
    }

    /// <summary>Drops every standing last-trade print without unsubscribing.</summary>
    internal interface IPriceSourceReset
    {
        void ResetLast();
    }

    /// <summary>
    /// The standing last-trade print of one subscription. A trade sets and publishes it; bid/ask
    /// activity only tells that the market is alive, so it re-publishes the standing print (at
    /// most every <see cref="QuoteRefreshSeconds"/>) to keep the price from going stale in a quiet
    /// market. A quote never makes a price of its own, and with no print standing it publishes
    /// nothing.
    /// </summary>
    internal sealed class LastTradeTracker
    {
        /// <summary>Quotes re-publish the standing print no more often than this.</summary>
        public const double QuoteRefreshSeconds = 5.0;

        private readonly Action<double> _onPrint;
        private readonly object _lock = new object();
        private double _last = double.NaN;
        private DateTime _publishedUtc;

        public LastTradeTracker(Action<double> onPrint)
        {
            _onPrint = onPrint;
        }

        /// <summary>A trade print: becomes the standing print and is published.</summary>
        public void OnTrade(double price, DateTime utc)
        {
            // A price that is not a number is no evidence.
            if (double.IsNaN(price) || double.IsInfinity(price)) return;
            lock (_lock)
            {
                _last = price;
                _publishedUtc = utc;
            }
            Publish(price);
        }

        /// <summary>Bid/ask activity: refreshes the standing print, if there is one.</summary>
        public void OnQuote(DateTime utc)
        {
            double px;
            lock (_lock)
            {
                if (double.IsNaN(_last)) return;
                if ((utc - _publishedUtc).TotalSeconds < QuoteRefreshSeconds) return;
                _publishedUtc = utc;
                px = _last;
            }
            Publish(px);
        }

        /// <summary>Drops the standing print; the next trade starts afresh.</summary>
        public void Reset()
        {
            lock (_lock)
            {
                _last = double.NaN;
                _publishedUtc = default(DateTime);
            }
        }

        private void Publish(double px)
        {
            // Published outside the lock, so a slow consumer never holds up the feed thread's
            // next tick on this tracker.
            _onPrint?.Invoke(px);
        }
    }
}
