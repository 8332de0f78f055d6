// Stands in for NinjaTrader 8's platform API: NinjaTrader.Data, only what the add-on calls.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
    /// <summary>What a market data tick reports.</summary>
    public enum MarketDataType
    {
        Ask,
        Bid,
        Last
    }

    /// <summary>One market data tick.</summary>
    public sealed class MarketDataEventArgs : EventArgs
    {
        public MarketDataEventArgs(MarketDataType marketDataType, double price)
        {
            MarketDataType = marketDataType;
            Price = price;
        }

        public MarketDataType MarketDataType { get; }

        public double Price { get; }
    }

    /// <summary>
    /// A live market data subscription to one instrument: every tick pushed for the instrument
    /// reaches <see cref="Update"/>.
    /// </summary>
    public sealed class MarketData
    {
        // Weak, so a subscription nobody holds any more is dropped rather than kept alive here.
        private static readonly List<WeakReference<MarketData>> Open = new List<WeakReference<MarketData>>();

        private readonly Instrument _instrument;

        public MarketData(Instrument instrument)
        {
            _instrument = instrument;
            lock (Open) Open.Add(new WeakReference<MarketData>(this));
        }

        public event EventHandler<MarketDataEventArgs> Update;

        /// <summary>
        /// Host: a tick for <paramref name="instrument"/>. A Last tick becomes the instrument's
        /// <see cref="Instrument.LastPrice"/>; the tick then reaches the Update handlers of every
        /// subscription to that instrument, and a Last tick finally works the resting orders of
        /// every account in <see cref="Account.All"/> on that instrument (market orders waiting for
        /// a price, limits and stops the price reached).
        /// </summary>
        public static void Push(Instrument instrument, MarketDataType marketDataType, double price)
        {
            if (marketDataType == MarketDataType.Last) instrument.LastPrice = price;

            var targets = new List<MarketData>();
            lock (Open)
            {
                Open.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var w in Open)
                    if (w.TryGetTarget(out var md) && ReferenceEquals(md._instrument, instrument))
                        targets.Add(md);
            }
            var args = new MarketDataEventArgs(marketDataType, price);
            foreach (var md in targets)
                md.Update?.Invoke(md, args);

            if (marketDataType == MarketDataType.Last)
                foreach (var account in Account.All)
                    account.WorkOrders(instrument);
        }
    }
}
