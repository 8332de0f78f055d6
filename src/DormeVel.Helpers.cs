using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The add-on's own small members that the other pieces call: the position key, the session
    /// date of a fill, the exit kind, the position snapshots the PSI engine polls, and the path of a
    /// PSI reading to the HUD (commit log, alerts), plus the update chip.
    /// </summary>
    public partial class DormeVel : AddOnBase
    {
        /// <summary>
        /// The engine's "now" outside the fill-aligned replay clock: platform time
        /// (NinjaTrader's Globals.Now), the clock fill times are stamped in.
        /// </summary>
        private DateTime PsiNow
        {
            get { return NinjaTrader.Core.Globals.Now; }
        }

        /// <summary>
        /// The key of one position in the shadow books: "account::instrument" (the master
        /// instrument name). TryRecordTrade splits it at the last "::".
        /// </summary>
        private static string PositionKey(string accountName, string instrument)
        {
            return (accountName ?? "") + "::" + (instrument ?? "");
        }

        /// <summary>
        /// The session a fill belongs to: its trading day (the 17:00 New York rollover of
        /// TradingDay), from the fill's platform time. MinValue for a fill without a time, which
        /// is also the "no session yet" mark, so such a fill rolls nothing.
        /// </summary>
        internal static DateTime GetSessionAnchorDate(DateTime fillTime)
        {
            if (fillTime == default(DateTime)) return DateTime.MinValue;
            return TradingDay.Of(PlatformTimeToUtc(fillTime));
        }

        /// <summary>
        /// How a fill left its position, read from its order: a stop order is a stop-out, a limit
        /// order a target, anything else (market, flatten, close) a manual exit. An entry is None
        /// and a reversal Reversal, whatever the order.
        /// </summary>
        private static ExitKind InferExitKind(Execution fill, bool isExit, bool reversal)
        {
            if (!isExit) return ExitKind.None;
            if (reversal) return ExitKind.Reversal;
            Order order = fill?.Order;
            if (order == null) return ExitKind.Manual;
            switch (order.OrderType)
            {
                case OrderType.StopMarket:
                case OrderType.StopLimit:
                    return ExitKind.Stop;
                case OrderType.Limit:
                    return ExitKind.Target;
                default:
                    return ExitKind.Manual;
            }
        }

        /// <summary>
        /// One snapshot per position the shadow books hold open and the broker still shows open:
        /// its unrealized P&amp;L (which also lowers the position's running minimum), entry time,
        /// hold time up to <paramref name="now"/>, signed quantity and whether a working stop order
        /// protects it. A position the broker shows flat is left out; the integrity check mends
        /// the shadow.
        /// </summary>
        private List<PositionSnapshot> BuildPositionSnapshots(DateTime now)
        {
            var snapshots = new List<PositionSnapshot>();
            foreach (KeyValuePair<string, MarketPosition> kv in _positionDirections)
            {
                if (kv.Value == MarketPosition.Flat) continue;
                try
                {
                    string posKey = kv.Key;
                    int separator = posKey.LastIndexOf("::", StringComparison.Ordinal);
                    if (separator < 0) continue;
                    string accountName = posKey.Substring(0, separator);
                    string instrument = posKey.Substring(separator + 2);

                    Account account;
                    lock (_accountsLock) _activeAccountRefs.TryGetValue(accountName, out account);
                    if (account == null) continue;

                    Position position = account.Positions.FirstOrDefault(p => p != null
                        && p.MarketPosition != MarketPosition.Flat
                        && p.Instrument?.MasterInstrument?.Name == instrument);
                    if (position == null) continue;

                    double pnl = position.GetUnrealizedProfitLoss(PerformanceUnit.Currency, double.MinValue);
                    double minPnl = _positionMinPnl.AddOrUpdate(posKey, pnl, (k, old) => Math.Min(old, pnl));
                    int signedQty = position.MarketPosition == MarketPosition.Long ? position.Quantity : -position.Quantity;
                    // The stop sits on the closing side: a sell stop under a long, a buy stop over a short.
                    bool closingIsBuy = signedQty < 0;
                    bool hasStop = account.Orders.Any(o => o != null
                        && (o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit)
                        && IsWorking(o)
                        && o.Instrument?.MasterInstrument?.Name == instrument
                        && (o.OrderAction == OrderAction.Buy || o.OrderAction == OrderAction.BuyToCover) == closingIsBuy);

                    DateTime entryTime;
                    if (!_positionEntryTimes.TryGetValue(posKey, out entryTime)) entryTime = DateTime.MinValue;
                    snapshots.Add(PositionSnapshot.Create(posKey, pnl, entryTime, now, hasStop, signedQty, minPnl));
                }
                catch (Exception ex)
                {
                    LogMonitorException("BuildPositionSnapshots(" + kv.Key + ")", ex);
                }
            }
            return snapshots;
        }

        /// <summary>
        /// A PSI reading for the HUD: the PSI and the seven dimension scores are shown, the
        /// engine's new commits are logged, a new breach of the trader's own limit (a Class A
        /// commit) is named in a toast when it takes the PSI below the last such toast, and the
        /// zone alerts run (their toast skipped when the breach toast was just shown). Each alert
        /// that fires counts for the session. It runs on the UI dispatcher; a call from another
        /// thread is queued there. <paramref name="fromExecution"/> and <paramref name="at"/> say
        /// where the reading comes from (a fill and its time, or a poll); the HUD shows the
        /// latest reading either way.
        /// </summary>
        private void PushPsiToHud(double psi, bool fromExecution, DateTime at)
        {
            Dispatcher d = _uiDispatcher;
            if (d != null && !d.CheckAccess())
            {
                if (d.HasShutdownStarted || d.HasShutdownFinished) return;
                try { d.BeginInvoke(new Action(() => PushPsiToHud(psi, fromExecution, at))); }
                catch (InvalidOperationException) { }
                catch (TaskCanceledException) { }
                return;
            }

            try
            {
                PsiEngineV2 engine = _engine;
                if (engine == null) return;
                double[] scores =
                {
                    engine.ScoreD1, engine.ScoreD2, engine.ScoreD3, engine.ScoreD4,
                    engine.ScoreD5, engine.ScoreD6, engine.ScoreD7
                };
                _overlayWindow?.UpdatePsi(psi, scores);

                // The commits not yet logged, read before LogCommitAttribution moves the mark.
                CommitEvent[] commits = engine.RecentCommits ?? new CommitEvent[0];
                int from = commits.Length < _lastSeenCommitCount ? 0 : _lastSeenCommitCount;
                CommitEvent breach = commits.Skip(from)
                    .LastOrDefault(c => c != null && c.Kind == CommitClass.A && c.Dim >= 1 && c.Dim <= 7);
                LogCommitAttribution(psi);

                bool classANotifFired = false;
                if (breach != null && psi < _lastNotifPsi)
                {
                    _lastNotifPsi = psi;
                    string dimName = PsiOverlayWindow.DimNames[breach.Dim - 1];
                    new AlertToastWindow(string.Format("D{0} {1} — PSI {2}", breach.Dim, dimName, (int)psi),
                        false, "⚠  Your own limit broken", 7).Show();
                    classANotifFired = true;
                    _currentSession.IncrementAlertsFired();
                }

                // CheckAndFireAlerts moves _prevAlertZone only when it fires a zone alert.
                PsiZone zoneBefore = _prevAlertZone;
                // The alerts take the scores as percentages (SeverityPct's scale); the HUD keeps 0..1.
                CheckAndFireAlerts(psi, scores[0] * 100.0, scores[1] * 100.0, scores[2] * 100.0, scores[3] * 100.0,
                    scores[4] * 100.0, scores[5] * 100.0, scores[6] * 100.0, classANotifFired);
                if (_prevAlertZone != zoneBefore && _prevAlertZone != PsiZone.Stable)
                    _currentSession.IncrementAlertsFired();
            }
            catch (Exception ex)
            {
                LogMonitorException(nameof(PushPsiToHud), ex);
            }
        }

        /// <summary>
        /// After the engine is replaced or starts a new session: the commits it holds now count
        /// as logged, and the next PSI drop is measured from its PSI.
        /// </summary>
        private void ResetCommitAttributionTracking()
        {
            PsiEngineV2 engine = _engine;
            _lastSeenCommitCount = engine?.RecentCommits?.Length ?? 0;
            _lastSeenPsi = engine != null ? engine.CurrentPsi : 100.0;
        }

        /// <summary>
        /// A newer version was found: the HUD badge is refreshed (it shows "⬆ UPDATE" when no
        /// licence notice outranks it) and a short toast names the version and its notes. Runs on
        /// the UI thread.
        /// </summary>
        private void ShowUpdateChip()
        {
            if (string.IsNullOrEmpty(_updateVersion)) return;
            try
            {
                RefreshHudBadge();
                string text = "Meridian " + _updateVersion + " is available."
                    + (string.IsNullOrWhiteSpace(_updateNotes) ? "" : "\n" + _updateNotes.Trim());
                new AlertToastWindow(text, false, "⬆  Update available", 10).Show();
            }
            catch (Exception ex)
            {
                LogMonitorException(nameof(ShowUpdateChip), ex);
            }
        }
    }
}
