using System;
using System.Collections.Generic;
using System.Globalization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Live best-bid / best-ask / last for a root instrument, single-sourced from NinjaTrader's
    /// own data provider. <see cref="InstrumentRoot.Of"/> resolves <c>CL-May27</c> to the root
    /// <c>CL</c>; NinjaTrader supplies the live contract across expiry.
    ///
    /// A trade tick is handed to the handle's <see cref="LastTradeTracker"/> as a print; a bid or
    /// ask tick is reported to it as a quote. Nothing here derives one side from the other.
    ///
    /// The subscribe and unsubscribe run on the instrument's dispatcher via InvokeAsync when one
    /// is available, and every Update is gated on the accept flag so a disabled guard drops ticks
    /// immediately. Every call is wrapped so a NinjaTrader disconnect degrades to a null price
    /// (= insufficient evidence), never a throw into NinjaTrader.
    /// </summary>
    internal sealed class NtPriceSource : IPriceSource, IPriceFrontResolver, IPriceSourceReset
    {
        // Clears each root's last-trade print WITHOUT unsubscribing. The here-to-last basis
        // expires at the close; a print left standing from a previous day must not carry into
        // the next overnight session, so the decision layer calls this at each PSI close.
        // Quotes are left standing — today's bid and ask are facts, not sticky state.
        public void ResetLast()
        {
            lock (_live)
            {
                foreach (var h in _live)
                    if (h.Last != null) h.Last.Reset();
            }
        }

        // Live handles in subscription order.
        private readonly System.Func<bool> _accept;
        private readonly System.Action<string> _log;
        private readonly List<Handle> _live = new List<Handle>();

        public NtPriceSource(System.Func<bool> accept, System.Action<string> log)
        {
            _accept = accept;
            _log = log;
        }

        // The SAME resolution Subscribe uses (ResolveFront, no side effects), exposed so the
        // status UI can show which contract each root prices off.
        public string CurrentContract(string root)
        {
            // The reason is discarded; callers only see null.
            string why;
            var instr = ResolveFront(root, out why);
            return instr == null ? null : instr.FullName;
        }

        public object Subscribe(string root, Action<double, double, DateTime> onUpdate,
                                out string contract, out string why)
        {
            contract = null;
            why = null;
            var instr = ResolveFront(root, out why);
            if (instr == null) return null;
            contract = instr.FullName;
            double tick = instr.MasterInstrument != null ? instr.MasterInstrument.TickSize : 0;

            var h = new Handle { Instr = instr };
            // Tick size is captured once here and is 0 when the master instrument is missing. The
            // timestamp is local UTC at callback time, not the exchange time.
            h.Last = new LastTradeTracker(px => onUpdate(px, tick, DateTime.UtcNow));
            h.OnUpdate = (sender, e) =>
            {
                try
                {
                    if (h.Closed || e == null) return;
                    // Read on every tick, so turning the guard off takes effect without
                    // resubscribing.
                    if (_accept != null && !_accept()) return;         // disabled: drop
                    // Market data types other than Last, Bid and Ask fall through untouched.
                    if (e.MarketDataType == NinjaTrader.Data.MarketDataType.Last)
                        h.Last.OnTrade(e.Price, DateTime.UtcNow);
                    else if (e.MarketDataType == NinjaTrader.Data.MarketDataType.Ask
                          || e.MarketDataType == NinjaTrader.Data.MarketDataType.Bid)
                        h.Last.OnQuote(DateTime.UtcNow);
                }
                catch { }
            };

            // Listed before the feed is attached, so ResetLast reaches the handle even before its
            // first tick.
            lock (_live) _live.Add(h);

            Action sub = () =>
            {
                try
                {
                    // Unsubscribe may already have run while this action sat in the dispatcher
                    // queue; attaching now would leave a handler that nothing removes.
                    if (h.Closed) return;
                    h.Md = new NinjaTrader.Data.MarketData(instr);
                    h.Md.Update += h.OnUpdate;
                }
                catch (Exception ex)
                {
                    if (_log != null) _log("[Guard] Price: could not subscribe " + instr.FullName + ": " + ex.Message);
                }
            };

            // Run on the instrument's dispatcher when it is alive; otherwise inline.
            if (instr.Dispatcher != null && !instr.Dispatcher.HasShutdownStarted)
                instr.Dispatcher.InvokeAsync(sub);
            else
                sub();

            return h;
        }

        public void Unsubscribe(object handle)
        {
            var h = handle as Handle;
            // Anything other than a handle from Subscribe, including null, is ignored.
            if (h == null) return;
            // Set before the handle leaves the list and before the queued detach runs, so ticks
            // arriving in between are dropped and a subscribe still waiting on the dispatcher
            // never attaches.
            h.Closed = true;
            lock (_live) _live.Remove(h);

            Action unsub = () =>
            {
                try { if (h.Md != null) h.Md.Update -= h.OnUpdate; } catch { }
                h.Md = null;
            };

            // If probing the dispatcher throws, the detach still runs inline.
            try
            {
                if (h.Instr != null && h.Instr.Dispatcher != null && !h.Instr.Dispatcher.HasShutdownStarted)
                    h.Instr.Dispatcher.InvokeAsync(unsub);
                else
                    unsub();
            }
            catch { unsub(); }
        }

        // Root ("CL") → the live contract NinjaTrader currently designates as it. The contract
        // is NinjaTrader's call — we do not hardcode a roll calendar.
        internal static Instrument ResolveFront(string root, out string why)
        {
            why = null;
            string r = InstrumentRoot.Of(root);

            MasterInstrument master = null;
            try
            {
                // A failure while enumerating leaves master null, which is reported as an unknown
                // root.
                foreach (var m in MasterInstrument.All)
                    if (m != null && string.Equals(m.Name, r, StringComparison.OrdinalIgnoreCase))
                    { master = m; break; }
            }
            catch { }
            if (master == null)
            {
                why = "NinjaTrader does not know " + r;
                return null;
            }

            Instrument instr = null;
            try
            {
                if (master.InstrumentType == InstrumentType.Future)
                {
                    // NinjaTrader's own front-month: GetNextExpiry answers from the instrument's
                    // expiry list. Name "MM-yy" is looked up first, and created when not found.
                    var next = master.GetNextExpiry(DateTime.Now);
                    if (next == DateTime.MinValue || next == default(DateTime))
                    {
                        why = "NinjaTrader has no current contract for " + r;
                        return null;
                    }
                    // A CL master whose next expiry falls in May 2027 gives "CL 05-27". The expiry
                    // is asked for against local time, not UTC.
                    var name = master.Name + " " + next.ToString("MM-yy", CultureInfo.InvariantCulture);
                    // Looks up the contract without creating it first, and creates it only when
                    // the lookup returns null.
                    instr = Instrument.GetInstrument(name, false) ?? Instrument.GetInstrument(name, true);
                }
                else
                {
                    instr = Instrument.GetInstrument(master.Name, false);
                }
            }
            catch (Exception ex)
            {
                why = "NinjaTrader could not open " + r + " (" + ex.Message + ")";
                return null;
            }

            if (instr == null) why = "NinjaTrader has no current contract for " + r;
            return instr;
        }

        private sealed class Handle
        {
            public Instrument Instr;
            public MarketData Md;
            public EventHandler<NinjaTrader.Data.MarketDataEventArgs> OnUpdate;
            public LastTradeTracker Last;
            /// <summary>
            /// Volatile because Unsubscribe writes it on the caller's thread while tick and
            /// dispatcher callbacks read it.
            /// </summary>
            public volatile bool Closed;
        }
    }
}
