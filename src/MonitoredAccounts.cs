using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>Pure planning logic for the Monitored Accounts dialog.
    /// Every live NT type (Strategy, Cbi.Account, ListBox) stays in the dialog shell;
    /// only the decisions live here so the test runner covers them.</summary>
    public static class MonitoredAccounts
    {
        /// <summary>Connected accounts first, then any subscribed account offline
        /// (disconnected / simulator down). Order-preserving, duplicate-free, null-safe —
        /// the checkbox list must never lose a persisted account just because its gateway
        /// is down (a list of connected accounts only would let a gateway drop
        /// unsubscribe an account without the user noticing).</summary>
        public static List<string> SettingsList(IEnumerable<string> connected, IEnumerable<string> subscribed)
        {
            // Null inputs act as empty and null or empty names are dropped. Contains keeps only
            // the first occurrence, so a name that is both connected and subscribed stays in the
            // connected block.
            var list = new List<string>();
            foreach (var c in connected ?? new List<string>())
                if (!string.IsNullOrEmpty(c) && !list.Contains(c)) list.Add(c);
            // Subscribed names not already listed are appended after the connected ones, so
            // offline accounts trail in their subscribed order.
            foreach (var s in subscribed ?? new List<string>())
                if (!string.IsNullOrEmpty(s) && !list.Contains(s)) list.Add(s);
            return list;
        }

        /// <summary>The checkbox dialog must never SAVE an account as
        /// un-monitored while its strategy cannot release it. Un-ticking such a row is
        /// refused (it stays ticked and is saved). Ordering follows the rows' display
        /// order.</summary>
        /// <param name="rows">One entry per dialog row: ticked flag after the user's
        /// clicks, in display order.</param>
        /// <param name="monitoredNow">The strategy's unfiltered ShouldMonitor — only rows
        /// it reports as monitored can be kept ticked.</param>
        /// <param name="releaseBlockedReason">Non-null while the strategy cannot release
        /// accounts.</param>
        /// <param name="kept">Rows the strategy refused to release; they stay ticked and
        /// are saved.</param>
        /// <returns>The accounts to save, in display order; an empty list means "un-set"
        /// (all accounts monitored).</returns>
        public static List<string> ResolveSave(
            IList<KeyValuePair<string, bool>> rows,
            Func<string, bool> monitoredNow,
            string releaseBlockedReason,
            out List<string> kept)
        {
            kept = new List<string>();
            var selected = new List<string>();
            var allChecked = true;
            foreach (var row in rows ?? new List<KeyValuePair<string, bool>>())
            {
                var ticked = row.Value;
                // A row is forced back on only when release is blocked, a predicate is supplied
                // and it reports the row as monitored. Otherwise the user's untick stands.
                if (!ticked && releaseBlockedReason != null
                    && monitoredNow != null && monitoredNow(row.Key))
                {
                    ticked = true;
                    kept.Add(row.Key);
                }
                if (ticked) selected.Add(row.Key);
                else allChecked = false;
            }
            // Rows forced back count as ticked here. For example, A ticked and B unticked but kept
            // gives an empty result with kept = [B]. Null or empty rows also give an empty list.
            if (allChecked) selected.Clear();
            return selected;
        }

        /// <summary>Plans the resubscription and the
        /// teardown. Against the provider's connected-account list:
        /// subscribe = connected the strategy should monitor but isn't subscribed to
        /// (self-heal); release = subscribed but no longer matching the account filter
        /// (singleton-holder cleanup: leaving an unused account subscribed to the
        /// provider silently stops the fill/status/PnL callbacks of everyone else).
        /// profile null ⇒ every connected account subscribes and nothing is released.
        /// Pure.</summary>
        public static void Diff(
            IEnumerable<string> connected,
            IEnumerable<string> subscribed,
            StrategyProfile profile,
            out List<string> subscribe,
            out List<string> release)
        {
            subscribe = new List<string>();
            release = new List<string>();
            // Duplicates may remain in sub. The Contains checks below keep subscribe and release
            // free of repeats.
            var sub = new List<string>();
            foreach (var name in subscribed ?? new List<string>())
                if (!string.IsNullOrEmpty(name)) sub.Add(name);
            // This only adds connected names that are not yet subscribed or queued and that pass
            // the filter. A null profile accepts every connected name.
            foreach (var name in connected ?? new List<string>())
                if (!string.IsNullOrEmpty(name) && !sub.Contains(name) && !subscribe.Contains(name)
                    && (profile == null || profile.ShouldMonitor(name)))
                    subscribe.Add(name);
            // Release is drawn from subscribed names whether or not they are connected. Example:
            // connected {A,B}, subscribed {B,C}, monitoring A and C gives subscribe [A] and
            // release [B].
            foreach (var name in sub)
                if ((profile != null && !profile.ShouldMonitor(name))
                    && !release.Contains(name))
                    release.Add(name);
        }
    }
}
