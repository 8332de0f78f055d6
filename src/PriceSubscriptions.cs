using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Keeps the price feed to exactly the instrument roots the Guard's price rules watch:
    /// <see cref="Sync"/> subscribes the roots the engine guards and releases the rest. Every print
    /// is written to the <see cref="GuardPriceBoard"/> and then reported through onChange, so the
    /// rules are judged on it.
    /// </summary>
    internal sealed class PriceSubscriptions
    {
        private readonly IPriceSource _source;
        private readonly GuardPriceBoard _board;
        private readonly Action<string> _log;
        private readonly Action _onChange;
        private readonly object _lock = new object();
        // root -> (handle, contract)
        private readonly Dictionary<string, Sub> _subs = new Dictionary<string, Sub>(StringComparer.Ordinal);
        // root -> the last reason a subscribe failed, so a failure repeated every second is logged once.
        private readonly Dictionary<string, string> _failed = new Dictionary<string, string>(StringComparer.Ordinal);

        private sealed class Sub
        {
            public object Handle;
            public string Contract;
        }

        public PriceSubscriptions(IPriceSource source, GuardPriceBoard board, Action<string> log, Action onChange)
        {
            _source = source;
            _board = board;
            _log = log;
            _onChange = onChange;
        }

        /// <summary>The roots watched now.</summary>
        public IReadOnlyCollection<string> Subscribed
        {
            get { lock (_lock) return _subs.Keys.ToList(); }
        }

        /// <summary>Subscribes every root the engine guards and releases every other one.</summary>
        public void Sync(GuardEngine engine)
        {
            var wanted = new HashSet<string>(engine != null ? engine.GuardedPriceRoots() : new List<string>(), StringComparer.Ordinal);
            lock (_lock)
            {
                foreach (string root in _subs.Keys.Where(r => !wanted.Contains(r)).ToList())
                    DropLocked(root, "no enabled price rule watches it");
                foreach (string root in _failed.Keys.Where(r => !wanted.Contains(r)).ToList())
                    _failed.Remove(root);

                foreach (string root in wanted)
                {
                    if (_subs.ContainsKey(root)) continue;
                    string contract, why;
                    string r = root;
                    var sub = new Sub();
                    object h = null;
                    try
                    {
                        h = _source.Subscribe(r, (px, tick, utc) =>
                        {
                            _board.Update(r, px, tick, utc, sub.Contract);
                            _onChange?.Invoke();
                        }, out contract, out why);
                    }
                    catch (Exception ex) { contract = null; why = ex.Message; }
                    if (h == null)
                    {
                        string prev;
                        if (!_failed.TryGetValue(root, out prev) || prev != why)
                            _log?.Invoke("[Guard] Price: cannot watch " + root + " - " + (why ?? "no reason given") + ".");
                        _failed[root] = why;
                        continue;
                    }
                    _failed.Remove(root);
                    sub.Handle = h;
                    sub.Contract = contract;
                    _subs[root] = sub;
                    _log?.Invoke("[Guard] Price: watching " + root + (string.IsNullOrEmpty(contract) ? "" : " (" + contract + ")") + ".");
                }
            }
        }

        /// <summary>Releases every subscription and forgets its prices.</summary>
        public void UnsubscribeAll()
        {
            lock (_lock)
            {
                foreach (string root in _subs.Keys.ToList()) DropLocked(root, null);
                _failed.Clear();
            }
        }

        /// <summary>
        /// The feed went down: every price is unknown, and the standing prints are dropped so a
        /// quote after the outage cannot revive a price from before it.
        /// </summary>
        public void MarkAllUnknown()
        {
            _board.MarkAllUnknown();
            var reset = _source as IPriceSourceReset;
            if (reset != null)
            {
                try { reset.ResetLast(); } catch (Exception ex) { _log?.Invoke("[Guard] Price: reset failed: " + ex.Message); }
            }
        }

        private void DropLocked(string root, string why)
        {
            Sub s;
            if (!_subs.TryGetValue(root, out s)) return;
            _subs.Remove(root);
            try { _source.Unsubscribe(s.Handle); }
            catch (Exception ex) { _log?.Invoke("[Guard] Price: could not release " + root + ": " + ex.Message); }
            _board.Remove(root);
            if (why != null) _log?.Invoke("[Guard] Price: stopped watching " + root + " (" + why + ").");
        }
    }
}
