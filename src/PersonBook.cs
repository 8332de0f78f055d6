#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;

#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    // =====================================================================
    // THE BOOK — the single, account‑wide record of decisions.
    //
    // Everything is derived from FILLS and broker flats, never from
    // positions or NT's Trade objects.
    //
    //  • A LEG is one account's position on one contract, opened by the
    //    fill that left it flat.
    //  • A DECISION groups legs: a tagged copy joins the decision of the
    //    order it names; an untagged same‑direction open on the same
    //    contract, from another account, inside the link window joins the
    //    decision opened there.
    //  • Decision P&L is the sum over its legs (DecisionOutcome).
    //  • Every leg is account‑keyed.
    // =====================================================================

    /// <summary>The fill-driven ledger of legs and decisions, with its journal.</summary>
    public sealed class PersonBook
    {
        // ---------------- core ledger (all guarded by _sync) -------------
        private readonly object _sync = new object();

        // Fact key  ->  already absorbed.
        private readonly HashSet<string> _factKeys = new HashSet<string>(StringComparer.Ordinal);
        // Replay keys, for replayed/SOD fills that carry no fill id.
        private readonly HashSet<string> _replayKeys =
            new HashSet<string>(StringComparer.Ordinal);
        // Ledger of events in apply order. Every journal rewrite emits
        // THIS, so cold replay reproduces it.
        private readonly List<BookEvent> _events = new List<BookEvent>();
        private readonly List<BookEvent> _pendingJournal = new List<BookEvent>();
        private long _nextSeq = 1;
        private bool _loading;

        private const double QtyEps = 1e-9;
        private const int RecentScan = 256;

        private sealed class BookEvent
        {
            public FillFact Fill;            // null ⇒ synthetic broker‑flat
            public string FlatAccount, FlatContract;
            public double? FlatBrokerRealized;
            public DateTime FlatAt;
            public long Seq;
            // Legs this event touched, refilled on every rebuild.
            public readonly List<Leg> Touched = new List<Leg>();
        }

        // Decision OPEN-key -> id. A rebuild re-creates decisions with the
        // SAME id, so ids handed out never go stale.
        private readonly Dictionary<string, string> _decIdByOpenKey =
            new Dictionary<string, string>(StringComparer.Ordinal);

        // Currently‑open legs:  key = "account\u001Fcontract".
        private readonly Dictionary<string, Leg> _openLegs = new Dictionary<string, Leg>(StringComparer.Ordinal);
        private readonly List<Leg> _allLegs = new List<Leg>();

        // Decisions (journal order).
        private readonly List<Decision> _decisions = new List<Decision>();
        private readonly Dictionary<string, Decision> _decById = new Dictionary<string, Decision>(StringComparer.Ordinal);
        // linked order id -> decision (any order of that decision's legs)
        private readonly Dictionary<string, Decision> _decByOrder = new Dictionary<string, Decision>(StringComparer.Ordinal);

        // Closed‑decision ids already reported to the caller.
        private readonly HashSet<string> _closedReported = new HashSet<string>(StringComparer.Ordinal);

        // Per‑leg-key last‑known unrealized pnl (live, via Mark()).
        private readonly Dictionary<string, double?> _lastMark =
            new Dictionary<string, double?>(StringComparer.Ordinal);

        // ---------------- entry order → class ----------------------------
        private readonly Dictionary<string, EntryIntent> _intents =
            new Dictionary<string, EntryIntent>(StringComparer.Ordinal);
        private readonly List<EntryIntent> _intentLog = new List<EntryIntent>();

        // Every order seen by ObserveOrder, first sighting only.
        private readonly Dictionary<string, ObservedOrder> _orders =
            new Dictionary<string, ObservedOrder>(StringComparer.Ordinal);
        // Entry order ids whose copy I dropped.
        private readonly HashSet<string> _blocked = new HashSet<string>(StringComparer.Ordinal);
        // Accepted entries, first call wins.
        private readonly Dictionary<string, AllowedEntry> _allowed =
            new Dictionary<string, AllowedEntry>(StringComparer.Ordinal);
        private readonly Dictionary<string, EntryClass> _classOf =
            new Dictionary<string, EntryClass>(StringComparer.Ordinal);

        private sealed class ObservedOrder
        {
            public string Account, OrderId, Name, Contract;
            public int Side;
            public DateTime At;
        }
        private sealed class AllowedEntry
        {
            public EntryClass Class;
            public DateTime At;
        }

        /// <summary>The link window, in seconds: an untagged entry on the
        /// same contract and side, from another account, inside this many
        /// seconds of a decision's open is read as a copy of it.</summary>
        public const double LinkWindowSeconds = 3.0;

        private DateTime _latestAt = DateTime.MinValue;

        // ---------------- monotonic alerting -----------------------------
        /// <summary>Leg identities (see <see cref="LegIdentity"/>) of
        /// closed decisions already handed out for judgement.</summary>
        private readonly HashSet<string> _judgedClosed =
            new HashSet<string>(StringComparer.Ordinal);
        // ---- accounts ---------------------------------------------------
        // null = no monitored accounts configured. Non-null = the configured set.
        private Dictionary<string, bool> _monitored;
        private bool _hasNonPracticeCached;
        /// <summary>Leg identities of decisions already handed out as
        /// opened.</summary>
        private readonly HashSet<string> _seenOpened =
            new HashSet<string>(StringComparer.Ordinal);

        private DateTime? _currentDay;

        //--------------- ingestion ------------

        /// <summary>THE single entry door. Returns every structural effect
        /// the fill produced in ONE atomic call, so a caller reacts to
        /// "opened a decision" and "closed a decision" as separate events.
        /// </summary>
        internal IngestResult Ingest(FillFact f)
        {
            lock (_sync)
            {
                IngestResult res = new IngestResult();
                // A null fill is reported as a duplicate, so the caller treats it as "nothing
                // happened" and never acts on it.
                if (f == null) { res.Duplicate = true; return res; }
                // The fact key is the identity for exact-duplicate suppression and for finding the
                // event a correction targets.
                string key = f.FactKey();
                // An Update whose key was never absorbed falls through and is ingested as a new
                // fill. A Remove is always handled here, even for an unknown key.
                if (f.Op == FillOp.Remove || (f.Op == FillOp.Update
                    && _factKeys.Contains(key)))
                {
                    // CORRECTION of an already-absorbed fill: REMOVE or
                    // REPLACE, then RebuildLocked() recovers the truth
                    // from the survivors.
                    int at = _events.FindIndex(delegate(BookEvent e)
                        { return e.Fill != null && e.Fill.FactKey() == key; });
                    // The correction names no event in the ledger (it was never absorbed, or it
                    // was compacted away), so there is nothing to change.
                    if (at < 0) { res.Duplicate = true; return res; }
                    // Re-asserting identical content = redelivery:
                    // no Remove, no rebuild.
                    if (f.Op == FillOp.Update && _events[at].Fill.SameContent(f))
                    { res.Duplicate = true; return res; }
                    if (f.Op == FillOp.Remove)
                    {
                        // The fact key is released as well, so a later Add carrying the same key
                        // is accepted as new.
                        _events.RemoveAt(at); _factKeys.Remove(key);
                    }
                    else
                    {
                        // The replacement keeps the original event's Seq and position, so journal
                        // order and apply order stay unchanged.
                        FillFact nf = f.Clone();
                        // Position ORDER is frozen: a fix isn't a
                        // later trade.
                        nf.At = _events[at].Fill.At;
                        _events[at] = new BookEvent
                        { Fill = nf, Seq = _events[at].Seq };
                    }
                    // The correction itself is journaled with its own Op and a fresh Seq. A cold
                    // replay meets it after the fill it corrects and repeats the same Remove or
                    // Update.
                    if (!_loading) _pendingJournal.Add(new BookEvent
                    { Fill = f.Clone(), Seq = _nextSeq++ });
                    // Positions depend on order, so any change inside the ledger forces a full
                    // replay rather than an incremental patch.
                    RebuildLocked();
                    res.Corrected = true; return res;
                }
                if (_factKeys.Contains(key)) { res.Duplicate = true; return res; }
                // _replayKeys is only for executions that CAN be re-sent:
                // broker SOD backfill / replayed fills with no execution id.
                if ((f.Replayed || f.IsSod)
                    && string.IsNullOrEmpty(f.FillId)
                    && _replayKeys.Contains(f.ReplayKey()))
                {
                    res.Duplicate = true; return res;
                }
                _factKeys.Add(key);
                // The replay key is recorded for every absorbed fill, including live ones with an
                // id. A later id-less replay that produces the same replay key is then treated as
                // a duplicate.
                _replayKeys.Add(f.ReplayKey());
                FillFact copy = f.Clone();
                BookEvent ev = new BookEvent { Fill = copy, Seq = _nextSeq++ };
                _events.Add(ev);
                if (!_loading) _pendingJournal.Add(ev);
                // A real account appearing changes how practice legs attach,
                // so the whole book is rebuilt.
                bool hadAccounts = HasNonPracticeAccountLocked();
                // The cache is consulted only while no monitored set is configured. Once set true,
                // nothing in this class clears it.
                if (_monitored == null && !f.IsPractice)
                    _hasNonPracticeCached = true;
                if (HasNonPracticeAccountLocked() != hadAccounts)
                {
                    RebuildLocked();
                    // The rebuild has already applied this fill, so its result is read off the
                    // rebuilt book instead of applying it a second time.
                    return ResultForLastFillLocked(copy);
                }
                // A REPLAYED fill whose timestamp precedes an already-applied
                // fill is moved into time order and the book rebuilt:
                // positional accounting is order-dependent.
                if (copy.Replayed || copy.IsSod)
                {
                    // This finds the first event stamped strictly later than the new fill; broker
                    // flats compare by FlatAt. Equal timestamps keep arrival order, and a lone
                    // event has nothing to compare against.
                    int insertAt = _events.Count > 1
                        ? _events.FindIndex(delegate(BookEvent e)
                          { return !ReferenceEquals(e, ev)
                              && (e.Fill != null ? e.Fill.At
                                  : e.FlatAt) > copy.At; }) : -1;
                    if (insertAt >= 0)
                    {
                        // The new event was appended just above, so it is always the last element
                        // here.
                        _events.RemoveAt(_events.Count - 1);
                        _events.Insert(insertAt, ev);
                        RebuildLocked();
                        // The rebuild refilled ev.Touched, and that list is how this event's
                        // effects are recovered.
                        return ResultForEventLocked(ev);
                    }
                }
                // This is the common path: an in-order fill is applied incrementally with no
                // rebuild.
                return ApplyFillLocked(ev);
            }
        }

        /// <summary>Reads what an already-applied event did off the rebuilt
        /// book, through the legs it touched.</summary>
        private IngestResult ResultForEventLocked(BookEvent ev)
        {
            FillFact f = ev.Fill;
            IngestResult res = new IngestResult();
            foreach (Leg l in ev.Touched)
            {
                if (l == null) continue;
                // The result is flagged as anchor if any leg this event touched is an anchor.
                if (l.IsAnchor)
                {
                    res.LegIsAnchor = true;
                }
                Decision d = null;
                if (l.DecisionId != null) _decById.TryGetValue(l.DecisionId, out d);
                // A leg counts as opened by this fill only when its open time, entry order id and
                // account all match the fill.
                if (l.OpenedAt == f.At && l.OpenOrderId == f.OrderId
                    && l.Account == f.Account)
                {
                    res.LegOpened = true;
                    // A decision counts as opened only when this leg is its first leg. Joining an
                    // existing decision does not count.
                    if (d != null && d.Legs.Count > 0
                        && ReferenceEquals(d.Legs[0], l))
                        res.DecisionOpened = d;
                }
                // A decision counts as closed by this fill only when this leg's close time equals
                // the decision's close time.
                if (l.ClosedAt.HasValue && l.ClosedAt.Value == f.At && d != null
                    && DecisionOutcome.IsClosed(d)
                    && DecisionOutcome.ClosedAt(d) == l.ClosedAt)
                    res.DecisionClosed = d;
            }
            // FeedPsi always mirrors LegIsAnchor on this path.
            res.FeedPsi = res.LegIsAnchor;
            return res;
        }

        /// <summary>The identity of a leg: account + entry ORDER id, or the
        /// open tick when the leg has no order id.</summary>
        private static string LegIdentity(Leg l)
        {
            return l.Account + "\u001F" + (string.IsNullOrEmpty(l.OpenOrderId)
                ? "@" + l.OpenedAt.Ticks.ToString(CultureInfo.InvariantCulture) : l.OpenOrderId);
        }

        /// <summary>Record the book's CURRENT decisions as seen, and the
        /// closed ones as judged. Used when alerting is switched on over
        /// an already-rebuilt book (journal replay): trades that existed
        /// before the switch must not trigger later.</summary>
        internal void MarkAllJudged()
        {
            lock (_sync)
            {
                // Both sets are rebuilt from scratch, so identities from decisions no longer in
                // the book are dropped.
                _judgedClosed.Clear();
                _seenOpened.Clear();
                foreach (Decision d in _decisions)
                {
                    bool closed = DecisionOutcome.IsClosed(d);
                    foreach (Leg l in d.Legs)
                    {   // every leg opened so far has EXISTED
                        string li = LegIdentity(l);
                        _seenOpened.Add(li);
                        if (closed) _judgedClosed.Add(li);
                    }
                }
            }
        }

        /// <summary>Closed decisions none of whose legs was judged yet,
        /// in close order, each returned exactly once.</summary>
        internal List<Decision> TakeUnjudgedClosed()
        {
            lock (_sync)
            {
                // The match is by leg identity, not decision id. A rebuild that regroups legs into
                // new decisions therefore does not resurface a trade already judged.
                List<Decision> fresh = _decisions
                    .Where(delegate(Decision d)
                    { return DecisionOutcome.IsClosed(d)
                           && !d.Legs
                             .Any(delegate(Leg l)
                        { return _judgedClosed.Contains(LegIdentity(l)); }); })
                    .OrderBy(d => DecisionOutcome.ClosedAt(d).HasValue
                            ? DecisionOutcome.ClosedAt(d).Value : d.OpenedAt)
                    .ToList();
                // Marking happens before return, which is what makes each decision come back
                // exactly once.
                foreach (Decision d in fresh)
                { foreach(Leg l in d.Legs) _judgedClosed.Add(LegIdentity(l)); }
                return fresh;
            }
        }

        /// <summary>Every decision none of whose legs has been handed to
        /// the caller yet, in open order, each returned exactly once.</summary>
        internal List<Decision> TakeUnseenOpened()
        {
            lock (_sync)
            {
                List<Decision> fresh = _decisions
                    .Where(delegate(Decision d)
                    { return !d.Legs.Any(delegate(Leg l)
                        { return _seenOpened.Contains(LegIdentity(l)); }); })
                    .OrderBy(d => d.OpenedAt)
                    .ToList();
                foreach (Decision d in fresh)
                { foreach(Leg l in d.Legs) _seenOpened.Add(LegIdentity(l)); }
                return fresh;
            }
        }

        /// <summary>Remember an order the first time it is seen, so a
        /// copy's tag can later be recognised as a known order.
        /// <para>Idempotent: only the first sighting of an order id is
        /// kept.</para></summary>
        internal void ObserveOrder(string account, string orderId, string orderName,
            string contract, int side, DateTime at)
        {
            // Orders without an id cannot serve as a copy-tag target and are not recorded.
            if (string.IsNullOrEmpty(orderId)) return;
            lock (_sync)
            {
                if (_orders.ContainsKey(orderId)) return;
                _orders[orderId] = new ObservedOrder
                {
                    Account = account, OrderId = orderId, Name = orderName,
                    Contract = contract, Side = side, At = at,
                };
            }
        }

        /// <summary>Record an entry order whose copy was dropped.</summary>
        internal void MarkOrderBlocked(string orderId) { if (!string.IsNullOrEmpty(orderId)) { lock (_sync) { _blocked.Add(orderId); } } }
        internal void MarkAllowedEntry(string orderId, EntryClass c, DateTime at)
        {
            if (string.IsNullOrEmpty(orderId)) return;
            lock (_sync)
            {
                // First decision wins: a late re-assertion must not
                // reverse a call already acted on.
                if (_allowed.ContainsKey(orderId)) return;
                _allowed[orderId] = new AllowedEntry { Class = c, At = at };
            }
        }

        /// <summary>Hosting strategy pushes its latest unrealized pnl per
        /// account and contract. If a leg for it is open, its mark is
        /// updated.</summary>
        internal void Mark(string account, string contract, double uPnl, DateTime at)
        {
            lock (_sync)
            {
                string key = LegKey(account, contract);
                // NaN is stored as null, meaning "no mark", never as zero.
                double? v = double.IsNaN(uPnl) ? (double?)null : uPnl;
                // The mark is kept even with no open leg, so RebuildLocked can re-seed the leg
                // that holds this key after a replay.
                _lastMark[key] = v;
                Leg ol;
                if (_openLegs.TryGetValue(key, out ol)) ol.Mark = v;
            }
        }
        //--------------- consumers -----------------

        /// <summary>Close a leg at the broker's own flat point.
        /// <para><paramref name="brokerRealizedToday"/> is what the broker
        /// reports as realized today for the account; the leg is credited
        /// the difference to what the book already has for that account
        /// today.</para>
        /// <para>Returns the decision if that close retired it, else
        /// <c>null</c>.</para></summary>
        internal Decision CloseLegByBrokerTruth(string account, string contract,
            double? brokerRealizedToday, DateTime at)
        {
            lock (_sync)
            {
                Leg leg;
                // With no open leg, nothing is recorded and no event is journaled.
                if (!_openLegs.TryGetValue(LegKey(account, contract), out leg)) return null;
                // The flat becomes a ledger event of its own, so rebuilds and journal replay
                // reproduce it in order.
                BookEvent ev = new BookEvent
                {
                    FlatAccount = account, FlatContract = contract,
                    FlatBrokerRealized = brokerRealizedToday, FlatAt = at,
                    Seq = _nextSeq++,
                };
                _events.Add(ev);
                if (!_loading) _pendingJournal.Add(ev);
                return ApplyBrokerFlatLocked(ev);
            }
        }

        /// <summary>Returns <c>true</c> exactly once, at the first call on a
        /// NEW trading day. The first call ever only sets the day.</summary>
        internal bool RollIfNewDay(DateTime nowUtc)
        {
            lock (_sync)
            {
                DateTime day = TradingDay.Of(nowUtc);
                if (!_currentDay.HasValue) { _currentDay = day; return false; }
                // A day earlier than the current one returns false and never moves the day
                // backwards.
                if (day > _currentDay.Value) { _currentDay = day; return true; }
                return false;
            }
        }

        /// <summary>Called with the full SET of monitored accounts. A real
        /// account appearing, or its LAST one disappearing, changes how
        /// practice legs attach, so that triggers one rebuild; an unchanged
        /// answer is free.</summary>
        internal void SetMonitoredAccounts(IEnumerable<(string Account, bool Practice)> accounts)
        {
            lock (_sync)
            {
                Dictionary<string, bool> next = new Dictionary<string, bool>(StringComparer.Ordinal);
                // Empty account names are skipped. A repeated name keeps the practice flag of its
                // last occurrence.
                if (accounts != null) foreach ((string Account, bool Practice) t in accounts)
                        if (!string.IsNullOrEmpty(t.Account)) next[t.Account] = t.Practice;
                bool had = HasNonPracticeAccountLocked();
                // Once a set is configured, even an empty one, the fill-derived cache is ignored.
                // An empty set means no real account.
                _monitored = next;
                if (HasNonPracticeAccountLocked() != had) RebuildLocked();
            }
        }

        /// <summary>Classify an entry order.  First answer wins per order
        /// id, and the intent is remembered for later matching.</summary>
        internal EntryClass Classify(EntryIntent i)
        {
            // A null intent is treated as an exit, so it never opens or links anything.
            if (i == null) return EntryClass.ExitOrReduce;
            lock (_sync)
            {
                if (!string.IsNullOrEmpty(i.OrderId))
                {
                    EntryClass already;
                    // A repeated call returns the cached class without re-running the rules, even
                    // if the book changed since.
                    if (_classOf.TryGetValue(i.OrderId, out already)) return already;
                    // Only intents with an order id enter the log that the link-window scan reads.
                    if (!_intents.ContainsKey(i.OrderId)) { _intents[i.OrderId] = i; _intentLog.Add(i); }
                }
                EntryClass c = ClassifyLocked(i);
                if (!string.IsNullOrEmpty(i.OrderId)) _classOf[i.OrderId] = c;
                return c;
            }
        }

        private EntryClass ClassifyLocked(EntryIntent i)
        {
            // Exits/reductors are never entries.
            if (!GuardOrderPolicy.IsNewEntryOrder(i.Side, i.IsBracketLeg, i.NetPosition))
                return EntryClass.ExitOrReduce;
            // An entry while already positioned adds to the existing decision, whatever its tags.
            if (i.NetPosition != 0) return EntryClass.AddToOpenDecision;

            // FIRST, a copy tag naming a known order.
            if (CopyLink.TryParse(i.OrderName, out string copyTag) && IsKnownOrderLocked(copyTag))
            {
                // A tag naming a blocked order always wins over any window match below.
                if (_blocked.Contains(copyTag)) return EntryClass.CopyOfBlocked;
                return EntryClass.CopyOfOpenDecision;
            }

            // No tag → same contract and side from another account, inside
            // the link window, against recent intents judged new.
            for (int k = Math.Max(0, _intentLog.Count - RecentScan); k < _intentLog.Count; k++)
            {
                EntryIntent o = _intentLog[k];
                if (o == null || ReferenceEquals(o, i) || o.OrderId == i.OrderId) continue;
                if (o.Account == i.Account) continue;
                if (o.Contract != i.Contract || o.Side != i.Side) continue;
                // The window is strict: entries 2.9 s apart link, entries 3.0 s apart do not.
                if (Math.Abs((i.At - o.At).TotalSeconds) >= LinkWindowSeconds) continue;
                EntryClass oc;
                // Only an intent itself classed NewDecision can be a link target. A null id is
                // looked up as "".
                if (!_classOf.TryGetValue(o.OrderId ?? "", out oc)
                    || oc != EntryClass.NewDecision) continue;
                // Blocked is checked before allowed. An intent that is neither blocked nor allowed
                // does not stop the scan.
                if (_blocked.Contains(o.OrderId)) return EntryClass.CopyOfBlocked;
                AllowedEntry ae;
                if (_allowed.TryGetValue(o.OrderId, out ae)
                    && ae.Class == EntryClass.NewDecision)
                    return EntryClass.CopyOfOpenDecision;
            }

            // No tag → the same test against recent open decisions, by the
            // decision's open time, when this account holds no leg in it.
            for (int k = Math.Max(0, _decisions.Count - RecentScan); k < _decisions.Count; k++)
            {
                Decision d = _decisions[k];
                if (d.Contract != i.Contract || d.Dir != i.Side) continue;
                if (DecisionOutcome.IsClosed(d)) continue;
                if (Math.Abs((i.At - d.OpenedAt).TotalSeconds) >= LinkWindowSeconds) continue;
                // The same account already holding a leg in the decision is a second entry, not a
                // copy.
                if (d.Legs.Any(delegate(Leg l) { return l.Account == i.Account; })) continue;
                return EntryClass.CopyOfOpenDecision;
            }

            return EntryClass.NewDecision;
        }

        /// <summary>Number of decisions on the current trading day,
        /// all accounts.</summary>
        public int DecisionsToday { get { lock (_sync) { return TodayLocked().Count; } } }

        /// <summary>The decision that most recently CLOSED today, or null.</summary>
        public Decision LastClosed
        {
            get
            {
                lock (_sync)
                {
                    Decision best = null; DateTime bestAt = DateTime.MinValue;
                    foreach (Decision d in TodayLocked())
                    {
                        DateTime? c = DecisionOutcome.ClosedAt(d);
                        if (!c.HasValue) continue;
                        // With >=, a tie on close time goes to the decision later in the list.
                        if (best == null || c.Value >= bestAt) { best = d; bestAt = c.Value; }
                    }
                    return best;
                }
            }
        }

        /// <summary>Earliest open time among today's decisions. Null if
        /// nothing opened today.</summary>
        public DateTime? FirstOpenedToday
        {
            get
            {
                lock (_sync)
                {
                    DateTime? first = null;
                    foreach (Decision d in TodayLocked())
                    {
                        if (!first.HasValue || d.OpenedAt < first.Value) first = d.OpenedAt;
                    }
                    return first;
                }
            }
        }
        /// <summary>Current consecutive-loss streak today, in close order:
        /// a WIN clears the run, and only losses larger than
        /// <paramref name="minLossUsd"/> extend it. All accounts.</summary>
        public int StreakAbove(double minLossUsd)
        {
            lock (_sync)
            {
                // The sign of the threshold is ignored: 50 and -50 both mean "losses worse than
                // -50".
                double minLoss = Math.Abs(minLossUsd);
                List<Decision> closed = TodayLocked()
                    .Where(delegate(Decision d)
                        { return DecisionOutcome.IsClosed(d) && DecisionOutcome.PnlKnown(d); })
                    .OrderBy(d => DecisionOutcome.ClosedAt(d).Value)
                    .ThenBy(d => d.OpenedAt)
                    .ToList();
                int streak = 0;
                foreach (Decision d in closed)
                {
                    double p = DecisionOutcome.Pnl(d);
                    // A loss at or above -minLoss neither extends nor clears the run, and neither
                    // does a flat result. With minLoss 50, the results -60, -20, -80 give 2, and a
                    // following +10 gives 0.
                    if (p > 0) streak = 0;
                    else if (p < -minLoss) streak++;
                }
                return streak;
            }
        }
        /// <summary>Today's P&L summed over its decisions, all
        /// accounts.</summary>
        public double RealizedToday
        {
            get
            {
                lock (_sync)
                {
                    double tot = 0;
                    foreach (Decision d in TodayLocked())
                    {
                        // Every decision of today goes through Pnl, whether closed or not. Pnl
                        // alone decides what an open one contributes.
                        tot += DecisionOutcome.Pnl(d); // all accounts
                    }
                    return tot;
                }
            }
        }

        /// <summary>Unrealized pnl, summed across the open counted legs of
        /// open decisions. NaN while any such leg has no mark yet.</summary>
        public double UnrealizedNow
        {
            get
            {
                lock (_sync)
                {
                    double tot = 0;
                    // All decisions are scanned, not only today's, so positions carried from an
                    // earlier day are included.
                    foreach (Decision d in _decisions)
                    {
                        if (DecisionOutcome.IsClosed(d)) continue;
                        foreach (Leg l in DecisionOutcome.CountedLegs(d))
                        {
                            // Legs already closed inside a still-open decision have no unrealized
                            // part.
                            if (l.ClosedAt.HasValue) continue;
                            // An open leg with no pushed mark yet is NOT zero.
                            if (!l.Mark.HasValue || double.IsNaN(l.Mark.Value)) return double.NaN;
                            tot += l.Mark.Value;
                        }

                    }
                    return tot;
                }
            }
        }

        /// <summary>True while the open leg of <paramref name="account"/>'s
        /// <paramref name="contract"/> is its decision's anchor.
        /// <para>Exact (account, contract) match only.</para></summary>
        public bool IsAnchorLeg(string account, string contract)
        {
            lock (_sync)
            {
                Leg l;
                return _openLegs.TryGetValue(LegKey(account, contract), out l) && l.IsAnchor;
            }
        }

        internal int SignedNetOf(string account, string contract)
        {
            lock (_sync)
            {
                Leg l; if (!_openLegs.TryGetValue(LegKey(account, contract), out l) || l == null) return 0;
                // The quantity is rounded to whole contracts and signed by direction: NetQty
                // 2.0000000001 with Dir -1 gives -2.
                return l.Dir * (int)Math.Round(l.NetQty);
            }
        }


        /// <summary>Role of the open leg of this account and contract:
        /// Unknown when flat, unattached, or opened from an unknown prior
        /// position.</summary>
        public LegRole LegRole(string account, string contract)
        {
            lock (_sync)
            {
                Leg l;
                // A leg opened from an unknown prior position, or left out of every decision,
                // reports Unknown rather than a role.
                if (!_openLegs.TryGetValue(LegKey(account, contract), out l)
                    || l.DecisionId == null || l.FromUnknownPosition)
                    return NinjaTrader.NinjaScript.AddOns.LegRole.Unknown;
                return l.IsAnchor ? NinjaTrader.NinjaScript.AddOns.LegRole.Anchor
                    : NinjaTrader.NinjaScript.AddOns.LegRole.StandaloneCopier;
            }
        }

        /// <summary>Today's realized for ONE account.</summary>
        public double AccountRealizedToday(string account)
        {
            lock (_sync) { return AccountRealizedTodayLocked(account); }
        }

        /// <summary>Any non-practice account known to the book.</summary>
        public bool HasNonPracticeAccount
        {
            get
            {
                lock (_sync)
                    return HasNonPracticeAccountLocked();
            }
        }

        // ---------------- surface for the hosting strategy ----------------

        /// <summary>Read‑only view of today's decisions (all accounts).</summary>
        public IReadOnlyList<Decision> Today
        {
            get
            {
                // TodayLocked builds a new list, so the view does not follow later changes to the
                // book.
                lock (_sync) { return TodayLocked().AsReadOnly(); }
            }
        }

        /// <summary>Snapshot of every open leg across all accounts.</summary>
        public IReadOnlyList<Leg> OpenLegs
        {
            get
            {
                // Open legs are handed out through Leg.Clone rather than as the book's own
                // instances.
                lock (_sync) { return _openLegs.Values.Select(l => l.Clone()).ToList().AsReadOnly(); }
            }
        }

        // =================================================================
        // ===================== PERSISTENT JOURNAL =======================
        //
        // The ledger is rebuilt from an append-only file after every
        // restart; the running strategy appends the lines this book
        // hands out.
        // =================================================================

        /// <summary>Replay a journal file into an EMPTY book. Returns the
        /// number of ledger events applied.</summary>
        internal int LoadJournal(string path)
        {
            // The book is expected to be empty. Replaying into a populated book runs every event
            // through the usual duplicate checks.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
            // Shared read so the file can be appended to while it is read.
            List<BookEvent> loaded = new List<BookEvent>();
            string[] raw;
            // All lines are read before _sync is taken, so file I/O never runs under the book
            // lock.
            using (FileStream fs = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader rd = new StreamReader(fs))
            {
                List<string> lines = new List<string>();
                for (string ln; (ln = rd.ReadLine()) != null; ) lines.Add(ln);
                raw = lines.ToArray();
            }
            foreach (string line in raw)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    BookEvent ev = ParseJournalLine(line);
                    if (ev != null) loaded.Add(ev);
                }
                catch { /* one corrupt line must not blank the whole book */ }
            }
            int applied = 0;
            lock (_sync)
            {
                // Replayed events are not journaled again.
                _loading = true;
                try
                {
                    // Events are applied in Seq order, not file order, so a rewritten or appended
                    // file replays in the original apply order.
                    foreach (BookEvent ev in loaded.OrderBy(e => e.Seq))
                    {
                        if (ev.Fill != null)
                        {
                            // Ingest takes _sync again; Monitor locks are re-entrant on the same
                            // thread. Duplicates are not counted, but corrections are.
                            if (!Ingest(ev.Fill).Duplicate) applied++;
                        }
                        else
                        {
                            // A replayed flat whose leg is not open records nothing, but it is
                            // still counted as applied.
                            CloseLegByBrokerTruth(ev.FlatAccount, ev.FlatContract,
                                ev.FlatBrokerRealized, ev.FlatAt);
                            applied++;
                        }
                        // Restore the sequence so new events sort strictly
                        // AFTER every replayed one.
                        if (ev.Seq >= _nextSeq) _nextSeq = ev.Seq + 1;
                    }
                }
                finally { _loading = false; }
            }
            return applied;
        }

        /// <summary>Drain the fills accumulated since the last flush, to be
        /// appended by the strategy layer onto the journal file.</summary>
        internal IEnumerable<FillFact> PendingJournalLines()
        {
            // MUST drain, or a fill is written twice.
            lock (_sync)
            {
                // Broker-flat events are left out of this batch and stay queued for DrainJournal.
                List<FillFact> batch = _pendingJournal.Where(e => e.Fill != null).Select(e => e.Fill).ToList();
                _pendingJournal.RemoveAll(e => e.Fill != null);
                return batch;
            }
        }

        /// <summary>
        /// This drains the same queue as PendingJournalLines, so whichever runs first takes the
        /// events. It emits flats as well as fills.
        /// </summary>
        internal System.Collections.Generic.List<string> DrainJournal()
        {
            lock (_sync)
            {
                var lines = _pendingJournal.Select(JournalLine).ToList();
                _pendingJournal.Clear();
                return lines;
            }
        }

        /// <summary>Whole current ledger as NDJSON, for a journal rewrite.</summary>
        internal System.Collections.Generic.List<string> JournalSnapshot()
        {
            lock (_sync)
            {
                // Every current event is emitted with its own Seq in apply order. Rewriting the
                // file from this and reloading it reproduces the ledger.
                return _events.Select(JournalLine).ToList();
            }
        }

        /// <summary>Compact the ledger down to TODAY. Kept = open legs plus
        /// legs of today's trading day, and every leg that shares an event
        /// with a kept one. Returns true and rebuilds only when something
        /// actually left.</summary>
        internal bool CompactToToday()
        {
            lock (_sync)
            {
                DateTime day = CurrentDayLocked();
                // With no known trading day, or no events, nothing is compacted.
                if (day == DateTime.MinValue || _events.Count == 0) return false;
                HashSet<Leg> keep = new HashSet<Leg>();
                foreach (Leg l in _allLegs)
                {
                    if (!l.ClosedAt.HasValue) { keep.Add(l); continue; }
                    // Keep by the decision's TRADING DAY, falling back to
                    // the leg's own open.
                    Decision d;
                    // A leg is kept by its decision's trading day when attached. Otherwise its own
                    // open day is used.
                    DateTime legDay = l.DecisionId != null
                        && _decById.TryGetValue(l.DecisionId, out d)
                        ? d.TradingDay : TradingDay.Of(l.OpenedAt);
                    // Closed legs of today or any later day are kept.
                    if (legDay >= day) keep.Add(l);
                }
                // An event touching a kept leg keeps every leg it touched,
                // until nothing more is added.
                bool grew = true;
                // This repeats until a pass adds nothing. A fill that closed yesterday's leg and
                // opened today's keeps both legs, and with them every event that touched either.
                while (grew)
                {
                    grew = false;
                    foreach (BookEvent ev in _events)
                    {
                        if (!ev.Touched.Any(keep.Contains)) continue;
                        foreach (Leg l in ev.Touched) if (keep.Add(l)) grew = true;
                    }
                }
                // An event that touched no leg (a zero-quantity fill, a flat on a flat leg) is
                // never kept.
                List<BookEvent> kept = _events
                    .Where(ev => ev.Touched.Any(keep.Contains)).ToList();
                if (kept.Count == _events.Count) return false;
                _events.Clear();
                _events.AddRange(kept);
                // The shortened ledger is replayed at once, so derived state matches the events
                // that remain.
                RebuildLocked();
                return true;
            }
        }

        /// <summary>The decision of the open leg of this account and
        /// contract. Null if none.</summary>
        internal Decision OpenDecisionOf(string account, string contract)
        {
            lock (_sync)
            {
                Leg leg;
                Decision d;
                if (_openLegs.TryGetValue(LegKey(account, contract), out leg)
                    && leg.DecisionId != null && _decById.TryGetValue(leg.DecisionId, out d))
                    return d;
                return null;
            }
        }

        // ---- one-line NDJSON encode / decode (its own format) ---------
        private static string JournalLine(BookEvent e)
        {
            StringBuilder sb = new StringBuilder();
            // Numbers use InvariantCulture so the file reads back the same under any locale.
            sb.Append("{\"seq\":").Append(e.Seq.ToString(CultureInfo.InvariantCulture));
            if (e.Fill != null)
            {
                FillFact f = e.Fill;
                sb.Append(",\"k\":\"fill\"")
                  .Append(",\"acct\":").Append(MiniJson.Q(f.Account))
                  .Append(",\"fillId\":").Append(MiniJson.Q(f.FillId))
                  .Append(",\"contract\":").Append(MiniJson.Q(f.Contract))
                  .Append(",\"root\":").Append(MiniJson.Q(f.Root))
                  .Append(",\"side\":").Append(f.Side.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"qty\":").Append(MiniJson.N(f.Qty))
                  .Append(",\"price\":").Append(MiniJson.N(f.Price))
                  .Append(",\"pv\":").Append(MiniJson.N(f.PointValue))
                  .Append(",\"orderId\":").Append(MiniJson.Q(f.OrderId))
                  .Append(",\"orderName\":").Append(MiniJson.Q(f.OrderName))
                  .Append(",\"at\":").Append(MiniJson.Q(MiniJson.T(f.At)))
                  .Append(",\"broker\":").Append(MiniJson.Q(MiniJson.T(f.BrokerTimeUtc)))
                  .Append(",\"replayed\":").Append(f.Replayed ? "true" : "false")
                  .Append(",\"practice\":").Append(f.IsPractice ? "true" : "false")
                  .Append(",\"op\":").Append(MiniJson.Q(f.Op.ToString()))
                  .Append(",\"sod\":").Append(f.IsSod ? "true" : "false")
                  .Append(",\"netBefore\":").Append(f.NetBefore.HasValue ? f.NetBefore.Value.ToString(CultureInfo.InvariantCulture) : "null")
                  .Append(",\"factKey\":").Append(MiniJson.Q(f.FactKey()))
                  .Append(",\"replayKey\":").Append(MiniJson.Q(f.ReplayKey()));
            }
            else
            {
                sb.Append(",\"k\":\"flat\"")
                  .Append(",\"acct\":").Append(MiniJson.Q(e.FlatAccount))
                  .Append(",\"contract\":").Append(MiniJson.Q(e.FlatContract))
                  .Append(",\"brokerRealized\":").Append(e.FlatBrokerRealized.HasValue ? MiniJson.N(e.FlatBrokerRealized.Value) : "null")
                  .Append(",\"at\":").Append(MiniJson.Q(MiniJson.T(e.FlatAt)));
            }
            return sb.Append('}').ToString();
        }

        private static BookEvent ParseJournalLine(string line)
        {
            object o = MiniJson.Parse(line);
            Dictionary<string, object> m = o as Dictionary<string, object>;
            if (m == null) return null;
            BookEvent ev = new BookEvent { Seq = (long)MiniJson.Num(m, "seq") };
            string k = MiniJson.Str(m, "k");
            if (k == "fill")
            {
                FillOp op;
                // A missing or unrecognised op replays as Add.
                if (!Enum.TryParse(MiniJson.Str(m, "op") ?? "Add", out op)) op = FillOp.Add;
                ev.Fill = new FillFact
                {
                    Account = MiniJson.Str(m, "acct"),
                    FillId = MiniJson.Str(m, "fillId"),
                    Contract = MiniJson.Str(m, "contract"),
                    Root = MiniJson.Str(m, "root"),
                    Side = (int)MiniJson.Num(m, "side"),
                    Qty = MiniJson.Num(m, "qty"),
                    Price = MiniJson.Num(m, "price"),
                    PointValue = MiniJson.Num(m, "pv"),
                    OrderId = MiniJson.Str(m, "orderId"),
                    OrderName = MiniJson.Str(m, "orderName"),
                    At = MiniJson.ParseT(MiniJson.Str(m, "at")),
                    BrokerTimeUtc = MiniJson.ParseT(MiniJson.Str(m, "broker")),
                    Replayed = MiniJson.Bool(m, "replayed"),
                    IsPractice = MiniJson.Bool(m, "practice"),
                    Op = op,
                    IsSod = MiniJson.Bool(m, "sod"),
                };
                object nb; m.TryGetValue("netBefore", out nb);
                // netBefore is restored only when present as a number, truncated to int.
                if (nb is double) ev.Fill.NetBefore = (int)(double)nb;
                return ev;
            }
            if (k == "flat")
            {
                ev.FlatAccount = MiniJson.Str(m, "acct");
                ev.FlatContract = MiniJson.Str(m, "contract");
                object br; m.TryGetValue("brokerRealized", out br);
                ev.FlatBrokerRealized = br is double ? (double?)(double)br : null;
                ev.FlatAt = MiniJson.ParseT(MiniJson.Str(m, "at"));
                return ev;
            }
            // A line of an unknown kind is ignored rather than failing the load.
            return null;
        }


        private static string LegKey(string account, string contract) { return account + "\u001F" + contract; }

        private bool HasNonPracticeAccountLocked()
        {
            if (_monitored != null)
            {
                // The configured set always wins over the cache once present.
                foreach (KeyValuePair<string, bool> kv in _monitored) if (!kv.Value) return true;
                return false;
            }
            return _hasNonPracticeCached;
        }
        /// <summary>
        /// Before the first RollIfNewDay, "today" is the trading day of the latest fill. With no
        /// fills at all it is MinValue, which matches no decision.
        /// </summary>
        private DateTime CurrentDayLocked() { return _currentDay.HasValue ? _currentDay.Value : (_latestAt == DateTime.MinValue ? DateTime.MinValue : TradingDay.Of(_latestAt)); }
        private List<Decision> TodayLocked()
        {
            DateTime day = CurrentDayLocked();
            return _decisions.Where(delegate(Decision d) { return d.TradingDay == day; }).ToList();
        }
        /// <summary>Today's realized for one account: summed over every
        /// leg of that account opened today, legs from an unknown prior
        /// position excluded.</summary>
        private double AccountRealizedTodayLocked(string account)
        {
            DateTime day = CurrentDayLocked();
            double tot = 0;
            foreach (Leg l in _allLegs)
                if (l.Account == account && !l.FromUnknownPosition
                    && TradingDay.Of(l.OpenedAt) == day) tot += l.Realized;
            return tot;
        }

        private bool IsKnownOrderLocked(string orderId)
        {
            if (string.IsNullOrEmpty(orderId)) return false;
            return _orders.ContainsKey(orderId) || _intents.ContainsKey(orderId)
                || _allowed.ContainsKey(orderId) || _blocked.Contains(orderId)
                || _decByOrder.ContainsKey(orderId);
        }

        private static string NewId()
        {
            // The first 12 hex digits of a new GUID.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        // ---------- internal state machine ------------------------------

        /// <summary>Rebuild the ENTIRE ledger from _events: the same
        /// "recovery = full replay" the journal reload uses. Called inside
        /// _sync.</summary>
        private void RebuildLocked()
        {
            // Only derived state is cleared. Decision ids (_decIdByOpenKey), judged/seen
            // identities, fact keys and intents all survive a rebuild.
            _openLegs.Clear();
            _allLegs.Clear();
            _decisions.Clear();
            _decById.Clear();
            _decByOrder.Clear();
            // Clearing this and replaying refills it with every decision the replay closes, so
            // later incremental fills never re-report a close from before the rebuild.
            _closedReported.Clear();
            _latestAt = DateTime.MinValue;
            foreach (BookEvent ev in _events)
            {
                ev.Touched.Clear();
                if (ev.Fill != null) ApplyFillLocked(ev);
                else ApplyBrokerFlatLocked(ev);
            }
            // Re-seed open legs from the last pushed marks.
            foreach (KeyValuePair<string, Leg> kv in _openLegs)
            {
                double? m;
                // Marks live outside the legs, so freshly rebuilt open legs would otherwise start
                // unmarked and make UnrealizedNow NaN.
                if (_lastMark.TryGetValue(kv.Key, out m)) kv.Value.Mark = m;
            }
        }

        /// <summary>The result of the LAST fill just ingested, read off the
        /// rebuilt book. Called inside _sync.</summary>
        private IngestResult ResultForLastFillLocked(FillFact f)
        {
            IngestResult res = new IngestResult();
            // Just opened an open leg?
            Leg opened; string openedKey = LegKey(f.Account, f.Contract);
            if (_openLegs.TryGetValue(openedKey, out opened)
                && opened.OpenOrderId == f.OrderId && opened.OpenedAt == f.At)
            {
                res.LegOpened = true;
                res.LegIsAnchor = opened.IsAnchor;
                res.FeedPsi = opened.IsAnchor;
                Decision od;
                // The decision counts as opened only when this leg is its sole leg.
                if (opened.DecisionId != null && _decById.TryGetValue(opened.DecisionId, out od)
                    && od.Legs.Count == 1)
                    res.DecisionOpened = od;
                return res;
            }
            // Otherwise the most recent leg of this account and contract.
            Leg latest = _allLegs.LastOrDefault(delegate(Leg l) { return l.Account == f.Account && l.Contract == f.Contract; });
            if (latest != null)
            {
                res.LegIsAnchor = latest.IsAnchor;
                res.FeedPsi = latest.IsAnchor;
                Decision d;
                if (latest.DecisionId != null && _decById.TryGetValue(latest.DecisionId, out d)
                    && DecisionOutcome.IsClosed(d) && DecisionOutcome.ClosedAt(d) == latest.ClosedAt)
                    res.DecisionClosed = d;
            }
            // The close is recorded as reported, so a later fill does not report it again.
            if (res.DecisionClosed != null) _closedReported.Add(res.DecisionClosed.Id);
            return res;
        }

        /// <returns>What the caller has to learn from this fill: the legs
        /// it touched, which decision opened, and which decision closed.</returns>
        private IngestResult ApplyFillLocked(BookEvent ev)
        {
            FillFact f = ev.Fill;
            IngestResult res = new IngestResult();
            // The latest time advances even for fills ignored just below.
            if (f.At > _latestAt) _latestAt = f.At;
            string key = LegKey(f.Account, f.Contract);
            double qty = Math.Abs(f.Qty);
            int side = Math.Sign(f.Side);
            // A zero-quantity or sideless fill changes no position and touches no leg.
            if (qty <= QtyEps || side == 0)
            { return res; }
            Leg cur;
            _openLegs.TryGetValue(key, out cur);
            // The book holds no open leg, but the fill says the account was already positioned.
            if (cur == null && f.NetBefore.HasValue && f.NetBefore.Value != 0)
            {
                // A position the book never saw open: its pnl is unknown.
                cur = new Leg
                {
                    Account = f.Account, Contract = f.Contract,
                    Dir = Math.Sign(f.NetBefore.Value), OpenedAt = f.At,
                    NetQty = Math.Abs(f.NetBefore.Value),
                    AvgEntry = f.Price, MaxQty = Math.Abs(f.NetBefore.Value),
                    PnlKnown = false, FromUnknownPosition = true, LastAt = f.At,
                    IsPractice = f.IsPractice,
                };
                // This leg is never attached to a decision. Its entry price is this fill's price,
                // which is why its pnl is marked unknown.
                _openLegs[key] = cur; _allLegs.Add(cur);
            }
            if (cur == null)
            {
                cur = OpenLegLocked(f, side, qty, f.At);
                ev.Touched.Add(cur);
                res.LegOpened = true;
                res.DecisionOpened = AttachToDecisionLocked(cur, f);
                res.LegIsAnchor = cur.IsAnchor;
                res.FeedPsi = cur.IsAnchor;
                // The copy's leg is still booked; the caller is only told to seal it.
                if (CopyOfBlockedFillLocked(f)) { res.SealLeg = true; }
                return res;
            }
            // The close time never moves backwards, even when a fill is stamped earlier than the
            // leg's last activity.
            DateTime closeAt = f.At > cur.LastAt ? f.At : cur.LastAt;
            cur.LastAt = closeAt;
            ev.Touched.Add(cur);
            res.LegIsAnchor = cur.IsAnchor;
            res.FeedPsi = cur.IsAnchor;
            if (side == cur.Dir)
            {
                // ADDING — weighted average entry, qty grows.
                double nq = cur.NetQty + qty;
                // Two lots at 100 plus one at 103 give an average of (200 + 103) / 3 = 101 on 3
                // lots.
                cur.AvgEntry = (cur.AvgEntry * cur.NetQty + f.Price * qty) / nq;
                cur.NetQty = nq;
                if (nq > cur.MaxQty) cur.MaxQty = nq;
                return res;
            }
            // REDUCING / flattening — realize P&L: (exit − entry) × qty × Dir.
            double closeQty = Math.Min(qty, cur.NetQty);
            // A point value of 0 is treated as 1, so realized pnl is then in price points.
            double pv = f.PointValue == 0 ? 1.0 : f.PointValue;
            // Long 2 at 100, selling 3 at 105 with pv 50, realizes 5 × 2 × 1 × 50 = 500. The
            // remaining 1 becomes the excess below.
            cur.Realized += (f.Price - cur.AvgEntry) * closeQty * cur.Dir * pv;
            cur.NetQty -= closeQty;
            // A fill larger than the position reverses into a new leg.
            double excess = qty - closeQty;
            // The tolerance absorbs float residue, so 1e-12 left over still counts as flat.
            if (cur.NetQty <= QtyEps)
            {
                cur.NetQty = 0;
                cur.ClosedAt = closeAt;       // leg flat
                _openLegs.Remove(key);
                Decision closed;
                // Report only when every leg of the decision is now shut
                // and the decision was not already reported.
                if (cur.DecisionId != null && _decById.TryGetValue(cur.DecisionId, out closed)
                    && DecisionOutcome.IsClosed(closed) && !_closedReported.Contains(closed.Id))
                {
                    _closedReported.Add(closed.Id);
                    res.DecisionClosed = closed;
                }
            }
            if (excess > QtyEps)
            {
                // The reversal leg opens at the close moment, in the fill's direction, with only
                // the excess quantity.
                Leg rev = OpenLegLocked(f, side, excess, closeAt);
                ev.Touched.Add(rev);
                res.LegOpened = true;
                res.DecisionOpened = AttachToDecisionLocked(rev, f);
                res.LegIsAnchor = rev.IsAnchor;
                // If either the closed leg or the new leg is an anchor, the result is fed.
                res.FeedPsi = res.FeedPsi || rev.IsAnchor;
            }
            return res;
        }

        /// <summary>A broker flat closes the open leg. With a broker
        /// realized figure the leg is re-anchored to it (broker realized
        /// today minus what the book has for the account today) and marked
        /// PnlFromBroker; without one, the leg's pnl becomes unknown.
        /// </summary>
        private Decision ApplyBrokerFlatLocked(BookEvent ev)
        {
            string key = LegKey(ev.FlatAccount, ev.FlatContract);
            Leg leg;
            if (!_openLegs.TryGetValue(key, out leg)) return null;
            ev.Touched.Add(leg);
            Decision outcome;
            if (ev.FlatBrokerRealized.HasValue)
            {
                // The sum includes this leg's own realized when it opened today. Book 120 for the
                // account with the broker reporting 150 credits this leg +30, so the account total
                // becomes 150.
                double today = AccountRealizedTodayLocked(ev.FlatAccount);
                leg.Realized += ev.FlatBrokerRealized.Value - today;
                leg.PnlFromBroker = true;
            }
            else
            {
                // With no broker figure, the leg keeps what it realized so far but is flagged as
                // unknown.
                leg.PnlKnown = false;
            }
            // The close time is never earlier than the leg's last fill.
            leg.NetQty = 0; leg.ClosedAt = ev.FlatAt > leg.LastAt ? ev.FlatAt : leg.LastAt;
            leg.LastAt = leg.ClosedAt.Value;
            _openLegs.Remove(key);
            if (leg.DecisionId != null && _decById.TryGetValue(leg.DecisionId, out outcome)
                && DecisionOutcome.IsClosed(outcome) && !_closedReported.Contains(outcome.Id))
            { _closedReported.Add(outcome.Id); return outcome; }
            return null;
        }

        private Leg OpenLegLocked(FillFact f, int side, double qty, DateTime at)
        {
            Leg leg = new Leg
            {
                Account = f.Account, Contract = f.Contract, Dir = side,
                OpenedAt = at, NetQty = qty, AvgEntry = f.Price, MaxQty = qty,
                OpenOrderId = f.OrderId,
                LastAt = at,
                IsPractice = f.IsPractice,
            };
            // This replaces whatever was open under this account and contract.
            _openLegs[LegKey(f.Account, f.Contract)] = leg;
            _allLegs.Add(leg);
            return leg;
        }

        /// <summary>True when the fill's copy tag names an entry whose
        /// copy was dropped.</summary>
        private bool CopyOfBlockedFillLocked(FillFact f)
        {
            string t;
            return CopyLink.TryParse(f.OrderName, out t) && _blocked.Contains(t);
        }

        /// <summary>Join a leg to a decision and record the order link.
        /// Returns the decision if the leg opened a NEW one, else null.
        /// <para>Order of rules: practice legs are left out while a real
        /// account exists; a copy tag naming a known order joins (or
        /// founds) that order's decision; a leg of the order a tagged
        /// decision was founded for becomes its anchor; an untagged
        /// same-direction open inside the link window joins; anything else
        /// opens a new decision.</para></summary>
        private Decision AttachToDecisionLocked(Leg leg, FillFact f)
        {
            // A practice leg stays unattached (DecisionId null) while any real account exists.
            if (leg.IsPractice && HasNonPracticeAccountLocked()) return null;
            Decision host;
            if (CopyLink.TryParse(f.OrderName, out string tag) && IsKnownOrderLocked(tag))
            {
                if (_decByOrder.TryGetValue(tag, out host))
                {
                    if (host.Contract == leg.Contract && !DecisionOutcome.IsClosed(host))
                    {
                        // A joining copy becomes the anchor only if the decision has no anchor
                        // yet.
                        JoinLocked(host, leg, f, !host.Legs.Any(delegate(Leg l) { return l.IsAnchor; }));
                        return null;
                    }
                    // Wrong contract or closed host: a new decision of its own.
                    return NewDecisionLocked(leg, f);
                }
                // The copy arrived before its master: it founds the
                // decision, which takes the master's side when known.
                host = NewDecisionLocked(leg, f);
                // Remembering the tag lets the master's own fill later find this decision and take
                // the anchor.
                host.MasterOrderId = tag;
                int masterSide = MasterSideLocked(tag);
                // With the master's side unknown, the decision keeps the copy's direction.
                if (masterSide != 0) host.Dir = masterSide;
                _decByOrder[tag] = host;
                return host;
            }
            // The master's own leg arriving after its copy becomes the anchor.
            if (!string.IsNullOrEmpty(f.OrderId) && _decByOrder.TryGetValue(f.OrderId, out host)
                && host.MasterOrderId == f.OrderId && host.Contract == leg.Contract
                && !DecisionOutcome.IsClosed(host)
                && !host.Legs.Any(delegate(Leg l) { return l.Account == leg.Account; }))
            {
                // The master's leg takes over as sole anchor, and the decision adopts its
                // direction.
                foreach (Leg existing in host.Legs) existing.IsAnchor = false;
                host.Dir = leg.Dir;
                JoinLocked(host, leg, f, true);
                return null;
            }
            // An untagged same-direction open on the same contract, from an
            // account not yet in the decision, inside the link window joins it.
            for (int k = Math.Max(0, _decisions.Count - RecentScan); k < _decisions.Count; k++)
            {
                Decision d = _decisions[k];
                if (d.Contract != leg.Contract || d.Dir != leg.Dir) continue;
                // The window is strict, as in classification. The first matching decision in list
                // order takes the leg.
                if (Math.Abs((leg.OpenedAt - d.OpenedAt).TotalSeconds) >= LinkWindowSeconds) continue;
                if (d.Legs.Any(delegate(Leg l) { return l.Account == leg.Account; })
                    || DecisionOutcome.IsClosed(d)) continue;
                // An earlier leg displaces the open anchor of an untagged decision.
                bool asAnchor = leg.OpenedAt < d.OpenedAt && d.MasterOrderId == null;
                Leg cur = d.Legs.FirstOrDefault(delegate(Leg l) { return l.IsAnchor; });
                // If the current anchor has already closed, the earlier leg joins without becoming
                // the anchor.
                if (asAnchor && cur != null && !cur.ClosedAt.HasValue)
                {
                    cur.IsAnchor = false;
                    JoinLocked(d, leg, f, true);
                }
                else JoinLocked(d, leg, f, cur == null);
                return null;
            }
            return NewDecisionLocked(leg, f);
        }

        /// <summary>The side of an order from its recorded entry intent,
        /// else from its observed order; 0 when neither is known.</summary>
        private int MasterSideLocked(string orderId)
        {
            EntryIntent intent;
            if (_intents.TryGetValue(orderId, out intent) && intent != null && intent.Side != 0)
                return intent.Side > 0 ? 1 : -1;
            ObservedOrder seen;
            if (_orders.TryGetValue(orderId, out seen) && seen != null && seen.Side != 0)
                return seen.Side > 0 ? 1 : -1;
            return 0;
        }
        private Decision NewDecisionLocked(Leg leg, FillFact f)
        {
            // The key is built only from the founding fill, its direction and its open ticks. A
            // rebuild that founds the same decision gets back the same id.
            string openKey = f.FactKey() + "#" + leg.Dir.ToString(CultureInfo.InvariantCulture)
                + "#" + leg.OpenedAt.Ticks.ToString(CultureInfo.InvariantCulture);
            string id;
            if (!_decIdByOpenKey.TryGetValue(openKey, out id))
            {
                id = NewId();
                _decIdByOpenKey[openKey] = id;
            }
            Decision d = new Decision
            {
                Id = id,
                Contract = leg.Contract,
                Dir = leg.Dir,
                OpenedAt = leg.OpenedAt,
                TradingDay = TradingDay.Of(leg.OpenedAt),
            };
            leg.IsAnchor = true;
            leg.DecisionId = d.Id;
            d.Legs.Add(leg);
            _decisions.Add(d);
            _decById[d.Id] = d;
            // The first decision to claim an order id keeps it.
            if (!string.IsNullOrEmpty(f.OrderId) && !_decByOrder.ContainsKey(f.OrderId))
                _decByOrder[f.OrderId] = d;
            return d;
        }

        private void JoinLocked(Decision d, Leg leg, FillFact f, bool asAnchor)
        {
            leg.IsAnchor = asAnchor;
            leg.DecisionId = d.Id;
            d.Legs.Add(leg);
            // Widen the decision's open to the EARLIEST leg's moment, so the
            // result does not depend on fill order.
            if (leg.OpenedAt < d.OpenedAt)
            { d.OpenedAt = leg.OpenedAt; d.TradingDay = TradingDay.Of(d.OpenedAt); }
            if (!string.IsNullOrEmpty(f.OrderId) && !_decByOrder.ContainsKey(f.OrderId))
                _decByOrder[f.OrderId] = d;
        }

    }
}
