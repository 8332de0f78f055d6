/*
 * Tests a captured snapshot of shadow positions, lifecycles and NinjaTrader positions against
 * numbered invariants, and returns one violation per finding, each with the repair it names. Run
 * makes ordered passes over shadow keys, open NinjaTrader positions, leftover entry state, active
 * lifecycles, retiring lifecycles, legacy bridges and session counts, all appending to one shared
 * list. The retiring pass looks up T20 findings already added by the active pass, so the
 * active-lifecycle loop must stay ahead of it. FormatReport then sorts the list and renders it as
 * report text, and the private helpers hold the tests shared across the passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Runtime invariants: compares the add-on's shadow positions and lifecycles with
    /// each other and with NinjaTrader's positions, and names the repair for each disagreement.
    /// Pure: it reads the snapshot and changes nothing. While any account is inside the
    /// bootstrap window the comparisons with NinjaTrader are skipped, since NinjaTrader may still
    /// be replaying that account's state.
    /// </summary>
    public static class IntegrityCheck
    {
        /// <summary>Same as DormeVel's BootstrapReplayWindow: a lifecycle minted later than this after its
        /// account's subscription was seen from its origin.</summary>
        internal static readonly TimeSpan BootstrapWindow = TimeSpan.FromSeconds(2.0);

        /// <summary>
        /// A null snapshot gives an empty list; otherwise findings come back in the order the
        /// passes detect them, unsorted.
        /// </summary>
        public static List<IntegrityViolation> Run(IntegritySnapshot snap)
        {
            var found = new List<IntegrityViolation>();
            if (snap == null) return found;

            // Null dictionaries are swapped for empty ones, so every pass below can loop and look
            // up keys without null tests.
            var dirs = snap.PositionDirections ?? new Dictionary<string, MarketPosition>();
            var qtys = snap.PositionQuantities ?? new Dictionary<string, double>();
            var lcs = snap.Lifecycles ?? new Dictionary<string, LifecycleSnap>();
            var retiring = snap.RetiringLifecycles ?? new Dictionary<string, RetiringLifecycleSnap>();
            var nt8 = snap.Nt8Positions ?? new Dictionary<string, Nt8PositionSnap>();
            var subscribed = snap.AccountSubscribedAt ?? new Dictionary<string, DateTime>();
            // When false, the T3, T4, T5, T10, T11 and T13 tests, the active-lifecycle T20 and T21
            // are all skipped; the other tests still run.
            bool compareNt8 = !snap.InBootstrapWindow;

            // A null key is stored as an empty string, which IntegrityViolation.ToString prints as
            // "-".
            void Add(IntegritySeverity sev, IntegrityCode code, string key, IntegrityRepairKind repair, string detail)
            {
                found.Add(new IntegrityViolation { Severity = sev, Code = code, PosKey = key ?? "", RepairKind = repair, Detail = detail });
            }

            // ── Shadow positions ─────────────────────────────────────────────
            foreach (string key in dirs.Keys.Union(qtys.Keys).ToList())
            {
                // A key may sit in only one of the two dictionaries; these flags record which, so
                // the details print "?" or "none" for the missing half.
                bool hasDir = dirs.TryGetValue(key, out MarketPosition dir);
                bool hasQty = qtys.TryGetValue(key, out double qty);
                // The account test comes first: an orphaned key gets only T1 and skips every other
                // shadow test.
                if (!subscribed.ContainsKey(AccountOf(key)))
                {
                    Add(IntegritySeverity.Warning, IntegrityCode.T1_ShadowOrphaned, key, IntegrityRepairKind.ClearShadowKey,
                        "shadow " + (hasDir ? dir.ToString() : "?") + " " + (hasQty ? Num(qty) : "?") + " for an unsubscribed account");
                    continue;
                }
                bool sideOpen = hasDir && dir != MarketPosition.Flat;
                bool sizeOpen = hasQty && qty > 0;
                // Side and size must agree: Flat with quantity 2, or Long with quantity 0 or none,
                // gives T2. The repair copies from NinjaTrader when it has any entry for the key,
                // even a flat one, and otherwise clears.
                if (sideOpen != sizeOpen)
                {
                    Add(IntegritySeverity.Warning, IntegrityCode.T2_ShadowIncoherent, key,
                        nt8.ContainsKey(key) ? IntegrityRepairKind.SetShadowFromNt8 : IntegrityRepairKind.ClearShadowKey,
                        "shadow dir=" + (hasDir ? dir.ToString() : "none") + " qty=" + (hasQty ? Num(qty) : "none"));
                    continue;
                }
                // A shadow that is flat and unsized has nothing to compare here; an open
                // NinjaTrader position against it is caught by T5 below.
                if (!compareNt8 || !sideOpen) continue;
                if (IsOpen(nt8, key, out Nt8PositionSnap pos))
                {
                    // The tolerance allows for the shadow's double quantity against NinjaTrader's
                    // integer; shadow Long 2 against NinjaTrader Long 3 gives T3.
                    if (pos.Direction != dir || Math.Abs(pos.Quantity - qty) > 1e-9)
                        Add(IntegritySeverity.Warning, IntegrityCode.T3_ShadowDiffersFromNt8, key, IntegrityRepairKind.SetShadowFromNt8,
                            "shadow " + dir + " " + Num(qty) + " vs NT8 " + pos.Direction + " " + pos.Quantity);
                }
                else
                {
                    Add(IntegritySeverity.Warning, IntegrityCode.T4_ShadowOpenNt8Flat, key, IntegrityRepairKind.ClearShadowKey,
                        "shadow " + dir + " " + Num(qty) + " vs NT8 flat");
                }
            }

            // ── NinjaTrader positions the add-on does not track ──────────────
            if (compareNt8)
            {
                foreach (KeyValuePair<string, Nt8PositionSnap> kv in nt8)
                {
                    // Only open NinjaTrader positions are checked; flat or zero-quantity entries
                    // are skipped.
                    if (!IsOpen(nt8, kv.Key, out Nt8PositionSnap pos)) continue;
                    // T5 and T10 are tested independently, so one untracked position can yield
                    // both findings.
                    bool shadowOpen = dirs.TryGetValue(kv.Key, out MarketPosition d) && d != MarketPosition.Flat;
                    bool shadowSized = qtys.TryGetValue(kv.Key, out double q) && q > 0;
                    // A shadow size without a side is T2's to repair.
                    if (!shadowOpen && !shadowSized)
                        Add(IntegritySeverity.Warning, IntegrityCode.T5_Nt8OpenShadowMissing, kv.Key, IntegrityRepairKind.SetShadowFromNt8,
                            "NT8 " + pos.Direction + " " + pos.Quantity + " not in the shadow");
                    if (!lcs.ContainsKey(kv.Key))
                        Add(IntegritySeverity.Warning, IntegrityCode.T10_Nt8OpenLifecycleMissing, kv.Key, IntegrityRepairKind.ReconcileLifecycleFromNt8,
                            "NT8 " + pos.Direction + " " + pos.Quantity + " has no lifecycle");
                }
            }

            // ── Entry time / price / min P&L left behind ─────────────────────
            var aux = new HashSet<string>(StringComparer.Ordinal);
            // The three entry-state dictionaries are merged into one key set, so each key is
            // tested once. A key counts as orphaned only with no open shadow side, no quantity
            // entry at all (a zero quantity still counts as present), and no active lifecycle.
            if (snap.PositionEntryTimes != null) aux.UnionWith(snap.PositionEntryTimes.Keys);
            if (snap.PositionEntryPrices != null) aux.UnionWith(snap.PositionEntryPrices.Keys);
            if (snap.PositionMinPnl != null) aux.UnionWith(snap.PositionMinPnl.Keys);
            foreach (string key in aux)
            {
                bool shadowOpen = dirs.TryGetValue(key, out MarketPosition d) && d != MarketPosition.Flat;
                if (!shadowOpen && !qtys.ContainsKey(key) && !lcs.ContainsKey(key))
                    Add(IntegritySeverity.Warning, IntegrityCode.T7_AuxStateOrphaned, key, IntegrityRepairKind.ClearAuxStateForPosKey,
                        "entry state kept with no open position");
            }

            // ── Active lifecycles ────────────────────────────────────────────
            foreach (KeyValuePair<string, LifecycleSnap> kv in lcs)
            {
                string key = kv.Key;
                LifecycleSnap lc = kv.Value;
                // Null lifecycle entries are skipped without a finding.
                if (lc == null) continue;
                // This is the only Critical test, so its repair runs on first detection; after it,
                // no further test is made on that key.
                if (lc.Direction == MarketPosition.Flat || lc.MaxQtySeen <= 0)
                {
                    Add(IntegritySeverity.Critical, IntegrityCode.T8_LifecycleMalformed, key, IntegrityRepairKind.ClearLifecycleAndBridges,
                        "lifecycle " + lc.LifecycleId.ToString("N") + " dir=" + lc.Direction + " maxSeen=" + Num(lc.MaxQtySeen));
                    continue;
                }
                // The subscription time found here is also the base for the bootstrap test just
                // below.
                if (!subscribed.TryGetValue(AccountOf(key), out DateTime subAt))
                {
                    Add(IntegritySeverity.Warning, IntegrityCode.T9_LifecycleOrphaned, key, IntegrityRepairKind.ClearLifecycleAndBridges,
                        "lifecycle " + lc.LifecycleId.ToString("N") + " for an unsubscribed account");
                    continue;
                }
                // Example: subscribed at 10:00:00 and minted at 10:00:05 is 5 s past the 2 s
                // window, so an unobserved lifecycle gives T22; minted at 10:00:01 it does not.
                if (!lc.OriginObserved && MintedAfterBootstrap(lc.MintedAt, subAt))
                    Add(IntegritySeverity.Warning, IntegrityCode.T22_ActiveOriginNotObserved, key, IntegrityRepairKind.SetOriginObservedAndRetry,
                        "lifecycle " + lc.LifecycleId.ToString("N") + " minted " + Num((lc.MintedAt - subAt).TotalSeconds) + "s after subscribe but unobserved");
                // T22 above runs even in the bootstrap window; only the NinjaTrader comparisons
                // below wait for it to end.
                if (!compareNt8) continue;
                if (IsOpen(nt8, key, out Nt8PositionSnap pos))
                {
                    // Side is checked before size, so T13 arises only on the same side; Long with
                    // max 2 against NinjaTrader Long 3 gives T13, while a smaller NinjaTrader
                    // quantity gives nothing.
                    if (pos.Direction != lc.Direction)
                        Add(IntegritySeverity.Warning, IntegrityCode.T11_LifecycleSideDiffersFromNt8, key, IntegrityRepairKind.ReconcileLifecycleFromNt8,
                            "lifecycle " + lc.Direction + " vs NT8 " + pos.Direction + " " + pos.Quantity);
                    else if (pos.Quantity > lc.MaxQtySeen)
                        Add(IntegritySeverity.Warning, IntegrityCode.T13_LifecycleMissedScaleIn, key, IntegrityRepairKind.ReconcileLifecycleFromNt8,
                            "NT8 " + pos.Quantity + " > lifecycle max " + Num(lc.MaxQtySeen));
                }
                else
                {
                    // NinjaTrader is flat but the lifecycle is still active: its Remove was missed.
                    Add(IntegritySeverity.Warning, IntegrityCode.T20_TradeNotRecorded, key, IntegrityRepairKind.TryRecordRetiringLifecycle,
                        "lifecycle " + lc.LifecycleId.ToString("N") + " still active while NT8 is flat (missed Remove)");
                }
            }

            // ── Retiring lifecycles ──────────────────────────────────────────
            foreach (KeyValuePair<string, RetiringLifecycleSnap> kv in retiring)
            {
                string key = kv.Key;
                RetiringLifecycleSnap r = kv.Value;
                // Only removed and not yet recorded lifecycles are tested.
                if (r == null || r.Recorded || !r.IsRemoved) continue;
                // This needs the account to be subscribed; a retiring lifecycle of an unsubscribed
                // account skips this test and goes on to the closing-quantity tests.
                bool originLate = subscribed.TryGetValue(AccountOf(key), out DateTime subAt)
                    && !r.OriginObserved && MintedAfterBootstrap(r.MintedAt, subAt);
                if (originLate)
                {
                    Add(IntegritySeverity.Warning, IntegrityCode.T23_RetiringOriginNotObserved, key, IntegrityRepairKind.SetOriginObservedAndRetry,
                        "retiring " + r.LifecycleId.ToString("N") + " minted " + Num((r.MintedAt - subAt).TotalSeconds) + "s after subscribe but unobserved");
                    continue;
                }
                // Example: 3 at the last scale-in with 3 closed gives T20. With 2 closed, T21
                // follows when NinjaTrader has nothing open on the lifecycle's side, whether flat,
                // absent or reversed.
                if (r.PostLastScaleInCloseQty >= r.QtyAtLastScaleIn)
                {
                    // Every closing fill is in, yet no record: the record attempt was missed.
                    // One T20 per posKey; an active lifecycle's T20 already covers this key.
                    if (!found.Any(v => v.Code == IntegrityCode.T20_TradeNotRecorded && v.PosKey == key))
                        Add(IntegritySeverity.Warning, IntegrityCode.T20_TradeNotRecorded, key, IntegrityRepairKind.TryRecordRetiringLifecycle,
                            "retiring " + r.LifecycleId.ToString("N") + " closed " + r.PostLastScaleInCloseQty + "/" + r.QtyAtLastScaleIn + " but not recorded");
                }
                else if (compareNt8 && !(IsOpen(nt8, key, out Nt8PositionSnap pos) && pos.Direction == r.Direction))
                {
                    // Nothing is left open on its side, so the missing closing quantity will never come.
                    Add(IntegritySeverity.Warning, IntegrityCode.T21_RetiringStuck, key, IntegrityRepairKind.ForceCompleteRetiringLifecycle,
                        "retiring " + r.LifecycleId.ToString("N") + " closed " + r.PostLastScaleInCloseQty + "/" + r.QtyAtLastScaleIn + " with NT8 not " + r.Direction);
                }
            }

            // ── Legacy per-key bridges (these travel empty; detection only) ──
            if (snap.ReversalCloseOriginObserved != null)
                foreach (string key in snap.ReversalCloseOriginObserved.Keys)
                    if (!retiring.ContainsKey(key))
                        Add(IntegritySeverity.Warning, IntegrityCode.T15_ReversalBridgeStale, key, IntegrityRepairKind.ClearReversalBridge,
                            "reversal bridge with no retiring lifecycle");
            // Only flags set to true are tested; false entries are ignored.
            if (snap.FlatPending != null)
                foreach (KeyValuePair<string, bool> kv in snap.FlatPending)
                    if (kv.Value && !lcs.ContainsKey(kv.Key) && !retiring.ContainsKey(kv.Key))
                        Add(IntegritySeverity.Warning, IntegrityCode.T16_FlatPendingStale, kv.Key, IntegrityRepairKind.ClearFlatPending,
                            "flat pending with no lifecycle");
            // The two pending dictionaries are merged so that a key present in both yields one
            // T17, not two.
            var pending = new HashSet<string>(StringComparer.Ordinal);
            if (snap.PendingPartialPnl != null) pending.UnionWith(snap.PendingPartialPnl.Keys);
            if (snap.PendingPartialQty != null) pending.UnionWith(snap.PendingPartialQty.Keys);
            foreach (string key in pending)
                if (!lcs.ContainsKey(key) && !retiring.ContainsKey(key))
                    Add(IntegritySeverity.Warning, IntegrityCode.T17_PendingPartialStale, key, IntegrityRepairKind.ClearPendingPnlAndQty,
                        "pending partial P&L/qty with no lifecycle");

            // ── Session counts ───────────────────────────────────────────────
            if (snap.TotalTrades > snap.SessionEntryCount)
                Add(IntegritySeverity.Info, IntegrityCode.T30_TradesExceedEntries, "", IntegrityRepairKind.None,
                    "trades recorded " + snap.TotalTrades + " > entries counted " + snap.SessionEntryCount);

            // Sorting is left to FormatReport.
            return found;
        }

        /// <summary>
        /// The diagnostics text: a header with the time and counts by severity, then one line per
        /// violation, most severe first.
        /// </summary>
        public static string FormatReport(List<IntegrityViolation> violations, DateTime at)
        {
            // Null entries are dropped. Because Critical is the highest enum value, it sorts
            // first, then ties break by T-number and then by posKey in ordinal order. For example,
            // a Warning T3 on "b" comes before a Warning T3 on "c", and both follow every
            // Critical.
            var list = (violations ?? new List<IntegrityViolation>()).Where(v => v != null)
                .OrderByDescending(v => v.Severity).ThenBy(v => v.Code)
                .ThenBy(v => v.PosKey, StringComparer.Ordinal).ToList();
            var sb = new StringBuilder();
            // The time is printed as given, with no conversion; the three counts add up to the
            // total, because every severity is counted.
            sb.Append("Integrity check ").Append(at.ToString("yyyy-MM-dd HH:mm:ss")).Append(" — ")
              .Append(list.Count).Append(" violation(s): ")
              .Append(list.Count(v => v.Severity == IntegritySeverity.Critical)).Append(" critical, ")
              .Append(list.Count(v => v.Severity == IntegritySeverity.Warning)).Append(" warning, ")
              .Append(list.Count(v => v.Severity == IntegritySeverity.Info)).Append(" info");
            // Each line is the violation's own ToString, indented by two spaces.
            foreach (IntegrityViolation v in list)
                sb.Append(Environment.NewLine).Append("  ").Append(v);
            return sb.ToString();
        }

        private static bool IsOpen(Dictionary<string, Nt8PositionSnap> nt8, string key, out Nt8PositionSnap pos)
        {
            // Open means present, non-null, not Flat and with a positive quantity; a Long entry
            // with quantity 0 reads as closed.
            return nt8.TryGetValue(key, out pos) && pos != null
                && pos.Direction != MarketPosition.Flat && pos.Quantity > 0;
        }

        private static bool MintedAfterBootstrap(DateTime mintedAt, DateTime subscribedAt)
        {
            // An unset MintedAt never flags. The difference must be strictly greater than the
            // window, so exactly 2 s, or a lifecycle minted before subscribing, does not flag.
            return mintedAt != default(DateTime) && mintedAt - subscribedAt > BootstrapWindow;
        }

        // posKey is "account::instrument"; the account is the text before the first "::".
        private static string AccountOf(string posKey)
        {
            // A null key maps to the empty account, which matches no subscribed account unless one
            // is stored under that name.
            if (posKey == null) return "";
            int i = posKey.IndexOf("::", StringComparison.Ordinal);
            // "acct::ES" gives "acct"; a key with no "::" is taken whole as its account.
            return i < 0 ? posKey : posKey.Substring(0, i);
        }

        private static string Num(double v)
        {
            // Invariant culture with up to two decimals: 2.5 prints "2.5", 3.0 prints "3", and
            // 1.234 prints "1.23".
            return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
