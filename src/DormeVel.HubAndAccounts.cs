/*
 * Links a trading-platform add-on's PSI engine, its HUD overlay and dashboard windows, and the
 * accounts it listens to. Window methods queue work onto the WPF dispatcher, create a window once
 * and wire its events, then unwire the events and null the field on close so the next request
 * builds a fresh window. Account methods share _subscribedAccounts, _activeAccountRefs and
 * _accountSubscribedAt under _accountsLock, attach or detach the execution, order and position
 * handlers, and then call PublishMonitoredAccounts. Snapshot methods copy engine, profile,
 * session, baseline and guard state into plain objects for display or export. Each engine rebuild
 * also resets commit-attribution tracking.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class DormeVel : AddOnBase
    {
        /// <summary>
        /// Writes one log line per commit the engine recorded since the last call, and a
        /// summary line when the PSI dropped noticeably since the previous snapshot.
        /// </summary>
        private void LogCommitAttribution(double psiNow)
        {
            // With no engine there is nothing to log, and the two tracking fields keep their old
            // values.
            if (_engine == null)
                return;

            CommitEvent[] commits;
            try
            {
                // Any exception while reading the commit list ends the call before the tracking
                // fields are written, so the next call still compares against the older count and
                // PSI.
                commits = _engine.RecentCommits;
            }
            catch
            {
                return;
            }
            if (commits == null)
                return;

            // _lastSeenCommitCount is the number of commits already logged. With 5 seen and 8
            // present, indices 5 to 7 are logged. With 5 seen and 3 present, all 3 are logged from
            // index 0.
            int commitCount = commits.Length;
            int seenCount = _lastSeenCommitCount;
            // The commit list shrinks when the engine starts a new session: log it from the start.
            int startIndex = commitCount < seenCount ? 0 : seenCount;
            // The previous PSI is captured here because _lastSeenPsi is overwritten at the end of
            // the call.
            double previousPsi = _lastSeenPsi;

            for (int i = startIndex; i < commitCount; i++)
            {
                CommitEvent commit = commits[i];
                // Commits whose dimension is outside 1..7 are skipped. They still count as seen,
                // because the stored count is the full list length.
                if (commit.Dim < 1 || commit.Dim > 7)
                    continue;

                int nameIndex = commit.Dim - 1;
                // DimNames is zero-based, so Dim 3 reads DimNames[2]. If the array is shorter than
                // the dimension, the label falls back to "D" plus the number.
                string dimName = nameIndex < PsiOverlayWindow.DimNames.Length
                    ? PsiOverlayWindow.DimNames[nameIndex]
                    : "D" + commit.Dim;
                // Any kind other than class A is printed as "B".
                string kind = commit.Kind == CommitClass.A ? "A" : "B";
                NinjaScript.Log(string.Format("[PSI v2] commit {0:HH:mm:ss}  D{1}·{2} [{3}]  E+={4:F3}  P={5:F2}",
                    commit.Time, commit.Dim, dimName, kind, commit.Amount, commit.Pressure), LogLevel.Information);
            }

            // A positive drop means PSI fell: 82.0 to 75.5 gives 6.5, which passes the 5.0
            // threshold. The summary needs new commits since the last call. After a shrink,
            // commitCount is below seenCount, so no summary is written even though the commits
            // were logged.
            double drop = previousPsi - psiNow;
            if (drop >= 5.0 && commitCount > seenCount)
            {
                NinjaScript.Log(string.Format("[PSI v2] drop  PSI {0:F1} → {1:F1}  (−{2:F1})  attributed to {3} commit(s)",
                    previousPsi, psiNow, drop, commitCount - seenCount), LogLevel.Information);
            }

            // Storing the full length makes the next call start right after the last index looked
            // at here.
            _lastSeenCommitCount = commitCount;
            _lastSeenPsi = psiNow;
        }

        private void OnOpenHudMenuItemClick(object sender, RoutedEventArgs e)
        {
            ShowOrActivateHud();
        }

        private void OnOpenDashMenuItemClick(object sender, RoutedEventArgs e)
        {
            // The dashboard menu item always opens the hub on the Session page.
            ShowOrActivateHub(HubPage.Session);
        }

        private void ShowOrActivateHub(HubPage page = HubPage.Session)
        {
            // Without a WPF application there is no dispatcher, and the request is dropped
            // silently.
            if (Application.Current == null)
                return;

            // The body is queued onto the UI thread, so callers on any thread can use this method.
            // All reads and writes of _hubWindow here happen on that thread.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (_hubWindow == null)
                    {
                        // GetConnectedAccountNames is passed twice: once called for the current
                        // list, and once as a delegate so the dashboard can query again later.
                        _hubWindow = new MeridianDashboard(_baseline, _profile, _historyStore, _currentSession,
                            GetConnectedAccountNames(), LogWarning, _licenseManager, _updateVersion, _updateNotes,
                            _guardEngine, this, GetConnectedAccountNames);
                        _hubWindow.BaselineResetRequested += OnHubBaselineReset;
                        _hubWindow.HistoryClearRequested += OnHubHistoryClear;
                        // On close, the two request handlers are removed and the field is cleared,
                        // so the next call builds a new dashboard instead of touching a closed
                        // window.
                        _hubWindow.Closed += (s, ev) =>
                        {
                            if (_hubWindow != null)
                            {
                                _hubWindow.BaselineResetRequested -= OnHubBaselineReset;
                                _hubWindow.HistoryClearRequested -= OnHubHistoryClear;
                            }
                            _hubWindow = null;
                        };
                        _hubWindow.Show();
                        // Navigation happens after Show, on a window that is already displayed.
                        _hubWindow.NavigateTo(page);
                    }
                    else
                    {
                        // A hidden or minimized hub is shown and restored before Activate, so
                        // activation brings a visible window forward.
                        if (!_hubWindow.IsVisible)
                            _hubWindow.Show();
                        if (_hubWindow.WindowState == WindowState.Minimized)
                            _hubWindow.WindowState = WindowState.Normal;
                        _hubWindow.Activate();
                        _hubWindow.NavigateTo(page);
                    }
                }
                catch (Exception ex)
                {
                    NinjaScript.Log("[Hub] ShowOrActivateHub EXCEPTION: " + ex.GetType().Name + " — " + ex.Message + "\n" + ex.StackTrace, LogLevel.Error);
                    // On any exception the reference is dropped, so the next request rebuilds the
                    // hub. Any window already shown is not closed here.
                    _hubWindow = null;
                }
            });
        }

        public void ReconfigureEngineFromProfile()
        {
            // Without a profile the current engine is left in place.
            if (_profile == null)
                return;

            // The new engine replaces the old one, and the old engine's session state and commit
            // list are no longer reachable from here.
            _engine = new PsiEngineV2(_profile, _baseline, PsiEngineV2Config.FromProfile(_profile));
            _engine.SetDebugLogger(msg => NinjaScript.Log(msg, LogLevel.Information));
            _engine.StartNewSession(100.0, null);
            // Attribution tracking is reset right after the swap, so LogCommitAttribution is
            // measured against the new engine's commit list.
            ResetCommitAttributionTracking();
            // An open hub gets the current baseline and profile references; a closed hub is
            // skipped.
            _hubWindow?.UpdateDataRefs(_baseline, _profile);
            NinjaScript.Log("[TradeMonitor] Engine reconfigured from first-run Quick Setup profile.", LogLevel.Information);
        }

        private void OnHubBaselineReset()
        {
            // The baseline is replaced and saved before the engine is rebuilt. The old engine was
            // built on the previous baseline, so it has to be replaced too.
            _baseline = new TradeBaseline();
            _baseline.SaveToFile(LogWarning);
            _engine = new PsiEngineV2(_profile, _baseline, PsiEngineV2Config.FromProfile(_profile));
            _engine.SetDebugLogger(msg => NinjaScript.Log(msg, LogLevel.Information));
            _engine.StartNewSession(100.0, null);
            ResetCommitAttributionTracking();
            NinjaScript.Log("[TradeMonitor] Baseline RESET by user — all historical data cleared.", LogLevel.Warning);
            // The HUD badge is refreshed after the reset, and only when the overlay is open.
            _overlayWindow?.UpdateBaselineStatus(GetHudBadgeText());
            _hubWindow?.UpdateDataRefs(_baseline, _profile);
        }

        private void OnHubHistoryClear()
        {
            // Sessions are cleared in memory first and then saved, so the file on disk also ends
            // up empty.
            _historyStore.Sessions.Clear();
            _historyStore.SaveToFile(LogWarning);
            NinjaScript.Log("[TradeMonitor] Session history CLEARED by user.", LogLevel.Warning);
        }

        public PsiInsightSnapshot GetPsiInsightSnapshot()
        {
            // When there is no engine, the snapshot is returned exactly as its constructor built
            // it.
            PsiInsightSnapshot snapshot = new PsiInsightSnapshot(true);
            if (_engine == null)
                return snapshot;

            snapshot.CurrentPsi = _engine.CurrentPsi;
            snapshot.CurrentPressure = _engine.Pressure;
            snapshot.PeakPressure = _engine.PeakPressure;
            snapshot.ClassACommitCount = _engine.ClassACommitCountThisSession;
            snapshot.PeakSeverityPerDim = _engine.PeakSeverityPerDim;
            snapshot.RecentCommits = _engine.RecentCommits;
            // DimLastClass is filled by dimension number, slots 1 to 7.
            for (int dim = 1; dim <= 7; dim++)
                snapshot.DimLastClass[dim] = _engine.GetDimLastClass(dim);
            return snapshot;
        }

        internal DiagnosticsSnapshot GetDiagnosticsSnapshot()
        {
            // The export is built in sections. Each later section is filled only when its source
            // exists; otherwise its fields keep their defaults.
            DiagnosticsSnapshot snapshot = new DiagnosticsSnapshot
            {
                ProductVersion = ProductVersion,
                ExportTimeUtc = DateTime.UtcNow,
                MachineName = Environment.MachineName,
                OsVersion = Environment.OSVersion.ToString(),
                TradingMode = _clock.Mode.ToString(),
                ActiveAccounts = GetActiveAccountNames().ToArray()
            };

            // Profile limits and session-window settings are copied one by one into the export.
            if (_profile != null)
            {
                snapshot.SessionStartHour = _profile.SessionStartHour;
                snapshot.SessionStartMinute = _profile.SessionStartMinute;
                snapshot.SessionEndHour = _profile.SessionEndHour;
                snapshot.SessionEndMinute = _profile.SessionEndMinute;
                snapshot.SessionWindowEnabled = _profile.SessionWindowEnabled;
                snapshot.SlTicksMax = _profile.SlTicksMax;
                snapshot.SizeMin = _profile.SizeMin;
                snapshot.SizeMax = _profile.SizeMax;
                snapshot.TradesPerSessionMin = _profile.TradesPerSessionMin;
                snapshot.TradesPerSessionMax = _profile.TradesPerSessionMax;
                snapshot.MaxHoldMinutes = _profile.MaxHoldMinutes;
                snapshot.NoStopLossTrader = _profile.NoStopLossTrader;
                snapshot.NoStopGraceSeconds = _profile.NoStopGraceSeconds;
                snapshot.MaxDailyLossUsd = _profile.MaxDailyLossUsd;
                snapshot.PauseAfterNLosses = _profile.PauseAfterNLosses;
                snapshot.ExcludeStrategyOrders = _profile.ExcludeStrategyOrders;
                snapshot.Sensitivity = _profile.Sensitivity.ToString();
                snapshot.ColdStartInterTradeGapPriorSec = _profile.ColdStartInterTradeGapPriorSec;
                snapshot.ReversalPenaltyFactor = _profile.ReversalPenaltyFactor;
            }

            if (_engine != null)
            {
                snapshot.CurrentPsi = _engine.CurrentPsi;
                snapshot.CurrentPressure = _engine.Pressure;
                snapshot.PeakPressure = _engine.PeakPressure;
                snapshot.ConsecutiveLosses = _engine.ConsecutiveLosses;
                snapshot.ClassACommitCount = _engine.ClassACommitCountThisSession;

                // Per-dimension arrays are indexed 1..7; slot 0 stays unused.
                snapshot.Evidence = new double[8];
                snapshot.SeverityPct = new double[8];
                snapshot.PeakSeverityPct = new double[8];
                snapshot.DimLastClass = new string[8];

                double[] peakSeverity = _engine.PeakSeverityPerDim;
                snapshot.Evidence[1] = _engine.EvidenceD1;
                snapshot.Evidence[2] = _engine.EvidenceD2;
                snapshot.Evidence[3] = _engine.EvidenceD3;
                snapshot.Evidence[4] = _engine.EvidenceD4;
                snapshot.Evidence[5] = _engine.EvidenceD5;
                snapshot.Evidence[6] = _engine.EvidenceD6;
                snapshot.Evidence[7] = _engine.EvidenceD7;
                // Dimension scores are scaled to percentages, so a score of 0.42 is written as
                // 42.0.
                snapshot.SeverityPct[1] = _engine.ScoreD1 * 100.0;
                snapshot.SeverityPct[2] = _engine.ScoreD2 * 100.0;
                snapshot.SeverityPct[3] = _engine.ScoreD3 * 100.0;
                snapshot.SeverityPct[4] = _engine.ScoreD4 * 100.0;
                snapshot.SeverityPct[5] = _engine.ScoreD5 * 100.0;
                snapshot.SeverityPct[6] = _engine.ScoreD6 * 100.0;
                snapshot.SeverityPct[7] = _engine.ScoreD7 * 100.0;

                for (int dim = 1; dim <= 7; dim++)
                {
                    // Peak severity is copied without scaling. The length check guards short
                    // arrays: with length 5, dimensions 5 to 7 get 0.0; with length 8, all seven
                    // are read.
                    snapshot.PeakSeverityPct[dim] = peakSeverity != null && peakSeverity.Length > dim ? peakSeverity[dim] : 0.0;
                    // Any last class other than A or B, such as none yet, is written as "-".
                    switch (_engine.GetDimLastClass(dim))
                    {
                        case CommitClass.A:
                            snapshot.DimLastClass[dim] = "A";
                            break;
                        case CommitClass.B:
                            snapshot.DimLastClass[dim] = "B";
                            break;
                        default:
                            snapshot.DimLastClass[dim] = "-";
                            break;
                    }
                }

                CommitEvent[] commits = _engine.RecentCommits;
                if (commits != null && commits.Length != 0)
                {
                    // Only the newest 20 commits are exported. With 35 commits, first is 15 and
                    // indices 15 to 34 are written; with 8 commits, first is 0.
                    int first = Math.Max(0, commits.Length - 20);
                    List<CommitEventLine> lines = new List<CommitEventLine>();
                    for (int i = first; i < commits.Length; i++)
                    {
                        CommitEvent commit = commits[i];
                        lines.Add(new CommitEventLine
                        {
                            TimeLocal = commit.Time.ToLocalTime().ToString("HH:mm:ss.fff"),
                            Dim = commit.Dim,
                            Class = commit.Kind == CommitClass.A ? "A" : "B",
                            Amount = commit.Amount,
                            Pressure = commit.Pressure
                        });
                    }
                    // RecentCommits is set only when there was at least one commit; otherwise it
                    // keeps its default.
                    snapshot.RecentCommits = lines.ToArray();
                }
            }

            if (_currentSession != null)
            {
                snapshot.SessionDate = _currentSession.Date;
                snapshot.TotalTrades = _currentSession.TotalTrades;
                snapshot.WinTrades = _currentSession.WinTrades;
                snapshot.TotalPnl = _currentSession.TotalPnl;
                snapshot.AlertsFired = _currentSession.AlertsFired;
                snapshot.NakedPositionDetections = _currentSession.NakedPositionDetections;
                snapshot.MinPsi = _currentSession.MinPsi;
                snapshot.StartPsi = _currentSession.StartPsi;
                // Time spent in each state is exported as fractional minutes from the session's
                // TimeSpan values.
                snapshot.TimeInCautionMin = _currentSession.TimeInCaution.TotalMinutes;
                snapshot.TimeInCriticalMin = _currentSession.TimeInCritical.TotalMinutes;
            }

            // Live realized PnL comes from the active guard runtime's book, or 0.0 when no runtime
            // is active.
            snapshot.SessionPnlLive = ActiveRuntime()?.Book.RealizedToday ?? 0.0;

            if (_baseline != null)
            {
                snapshot.BaselineSessionCount = _baseline.SessionCount;
                snapshot.BaselineMuLoss = _baseline.MuLoss.Mean;
                snapshot.BaselineSigmaLoss = _baseline.MuLoss.StdDev;
                snapshot.BaselineMuGapSec = _baseline.InterTradeGapSec.Mean;
                // A null gap-sample list is reported as 0 samples.
                snapshot.BaselineGapSampleCount = _baseline.InterTradeGapSamples?.Count ?? 0;
            }

            if (_guardEngine != null)
            {
                // The export gets one line per guard rule, in the guard engine's rule order.
                List<GuardRuleLine> ruleLines = new List<GuardRuleLine>();
                foreach (GuardRule rule in _guardEngine.Rules)
                {
                    GuardRuleLine line = new GuardRuleLine
                    {
                        Enabled = rule.Enabled,
                        Name = string.IsNullOrWhiteSpace(rule.Name) ? "(unnamed)" : rule.Name,
                        Action = rule.Action.ToString(),
                        LastTriggeredThisSession = false
                    };

                    // A rule with no conditions, or a null condition list, is shown as "(none)".
                    List<string> conditions = new List<string>();
                    if (rule.Conditions != null)
                    {
                        foreach (GuardCondition condition in rule.Conditions)
                        {
                            // Price levels are not written into the diagnostics export.
                            conditions.Add(condition.IsPrice
                                ? string.Format("{0} (level not shown)", condition.Type)
                                : string.Format("{0} >= {1}", condition.Type, condition.Threshold));
                        }
                    }

                    string logic = rule.Logic == GuardConditionLogic.Any ? "ANY" : "ALL";
                    // Two conditions under ANY logic read like "[ANY] TypeX >= 3; TypeY >= 2". Any
                    // logic value other than Any prints as ALL.
                    line.Conditions = conditions.Count > 0 ? "[" + logic + "] " + string.Join("; ", conditions) : "(none)";
                    // DateTime.MinValue means the rule never triggered. Otherwise the last trigger
                    // counts only if its local date equals today's date.
                    line.LastTriggeredThisSession = rule.LastTriggeredUtc != DateTime.MinValue && rule.LastTriggeredUtc.ToLocalTime().Date == DateTime.Today;
                    ruleLines.Add(line);
                }
                snapshot.GuardRules = ruleLines.ToArray();
            }

            try
            {
                // Exceptions from the integrity check are turned into the status text, so the
                // export is still returned.
                List<IntegrityViolation> violations = IntegrityCheck.Run(BuildIntegritySnapshot());
                snapshot.IntegrityStatus = violations.Count == 0
                    ? "OK — no violations"
                    : IntegrityCheck.FormatReport(violations, DateTime.Now);
            }
            catch (Exception ex)
            {
                snapshot.IntegrityStatus = "Check failed: " + ex.Message;
            }

            return snapshot;
        }

        private List<string> GetConnectedAccountNames()
        {
            // Connected names come from Account.All entries that are non-null, named and active.
            // If the scan throws, it is logged and the names gathered so far are kept.
            List<string> connected = new List<string>();
            try
            {
                foreach (Account account in Account.All)
                {
                    if (account != null && !string.IsNullOrEmpty(account.Name) && IsAccountActive(account))
                        connected.Add(account.Name);
                }
            }
            catch (Exception ex)
            {
                LogMonitorException("GetConnectedAccountNames (Account.All scan)", ex);
            }

            List<string> subscribed = new List<string>();
            // Subscribed names are read under the lock, so the scan does not race subscribe and
            // release.
            lock (_accountsLock)
            {
                foreach (Account account in _subscribedAccounts)
                {
                    if (account != null && !string.IsNullOrEmpty(account.Name))
                        subscribed.Add(account.Name);
                }
            }

            // The connected and subscribed lists are merged by MonitoredAccounts.SettingsList.
            return MonitoredAccounts.SettingsList(connected, subscribed);
        }

        private void ApplyMonitoredAccounts()
        {
            // Compares connected accounts and current subscriptions against the profile,
            // subscribes accounts to add and releases accounts to drop. Any exception is logged
            // and stops the rest of the pass.
            try
            {
                if (_profile == null)
                    return;

                List<Account> connected = new List<Account>();
                foreach (Account account in Account.All)
                {
                    if (account != null && !string.IsNullOrEmpty(account.Name) && IsAccountActive(account))
                        connected.Add(account);
                }

                List<string> subscribedNames = new List<string>();
                lock (_accountsLock)
                {
                    foreach (Account account in _subscribedAccounts)
                    {
                        if (account != null)
                            subscribedNames.Add(account.Name);
                    }
                }

                List<string> toAdd, toRelease;
                // Diff decides toAdd and toRelease from the connected names, the subscribed names
                // and the profile.
                MonitoredAccounts.Diff(connected.ConvertAll(a => a.Name), subscribedNames, _profile, out toAdd, out toRelease);

                // A block reason is asked for only when the license has the guard feature and a
                // guard engine exists. A null reason allows releases.
                string blockedReason = _licenseManager != null && _licenseManager.HasGuard
                    ? _guardEngine?.AccountReleaseBlockedReason()
                    : null;
                if (blockedReason != null && toRelease.Count > 0)
                {
                    LogWarning("[TradeMonitor] Not releasing " + string.Join(", ", toRelease) + " while " + blockedReason + ".");
                    // A block cancels every pending release but not the additions. The summary log
                    // then reports -0.
                    toRelease.Clear();
                }

                foreach (Account account in connected)
                {
                    // Each addition goes through TrySubscribeAccount, which checks the profile,
                    // connection state and disconnect pause again.
                    if (toAdd.Contains(account.Name))
                        TrySubscribeAccount(account);
                }

                if (toRelease.Count > 0)
                {
                    lock (_accountsLock)
                    {
                        foreach (string name in toRelease)
                        {
                            Account account;
                            // Handlers are detached only when a live reference is found, but the
                            // name is removed from both maps either way.
                            if (_activeAccountRefs.TryGetValue(name, out account) && account != null)
                            {
                                account.ExecutionUpdate -= OnExecutionUpdate;
                                account.OrderUpdate -= OnOrderUpdate;
                                account.PositionUpdate -= OnPositionUpdate;
                                _subscribedAccounts.Remove(account);
                            }
                            _activeAccountRefs.Remove(name);
                            DateTime subscribedAt;
                            _accountSubscribedAt.TryRemove(name, out subscribedAt);
                            NinjaScript.Log("[TradeMonitor] Account " + name + " released from monitoring (unticked in Settings).", LogLevel.Information);
                        }
                    }
                    // PublishMonitoredAccounts runs once after all releases, outside the lock.
                    PublishMonitoredAccounts();
                }

                NinjaScript.Log("[TradeMonitor] Monitored accounts applied: +" + toAdd.Count + " / -" + toRelease.Count, LogLevel.Information);
            }
            catch (Exception ex)
            {
                LogMonitorException("ApplyMonitoredAccounts", ex);
            }
        }

        private List<string> GetActiveAccountNames()
        {
            List<string> names = new List<string>();
            lock (_accountsLock)
            {
                foreach (Account account in _subscribedAccounts)
                {
                    if (!string.IsNullOrEmpty(account.Name))
                        names.Add(account.Name);
                }
            }

            // When nothing is subscribed yet, the names fall back to active connected accounts, so
            // the export still lists accounts.
            if (names.Count == 0)
            {
                try
                {
                    foreach (Account account in Account.All)
                    {
                        if (!string.IsNullOrEmpty(account.Name) && IsAccountActive(account))
                            names.Add(account.Name);
                    }
                }
                catch (Exception ex)
                {
                    LogMonitorException("GetActiveAccountNames (Account.All scan)", ex);
                }
            }

            return names;
        }

        internal List<AccountRow> GetAccountRows()
        {
            List<AccountRow> rows = new List<AccountRow>();
            List<Account> accounts;
            lock (_accountsLock)
            {
                // The account list is copied under the lock, so the slower per-account reads below
                // run without holding it.
                accounts = new List<Account>(_subscribedAccounts);
            }

            foreach (Account account in accounts)
            {
                if (account == null || string.IsNullOrEmpty(account.Name))
                    continue;

                // The defaults mean no open position ("Flat", NaN unrealized) and no working
                // orders. They remain if the reads below throw.
                string positions = "Flat";
                double unrealized = double.NaN;
                int workingOrders = 0;

                try
                {
                    List<string> positionTexts = new List<string>();
                    bool hasOpenPosition = false;
                    foreach (Position position in account.Positions)
                    {
                        if (position == null || position.MarketPosition == MarketPosition.Flat)
                            continue;

                        hasOpenPosition = true;
                        // Short quantities are made negative, so a 2-lot short prints "-2" and a
                        // 3-lot long prints "+3".
                        int signedQuantity = position.MarketPosition == MarketPosition.Short ? -position.Quantity : position.Quantity;
                        string symbol = position.Instrument != null && position.Instrument.MasterInstrument != null
                            ? position.Instrument.MasterInstrument.Name
                            : "?";
                        positionTexts.Add(symbol + " " + (signedQuantity > 0 ? "+" : "") + signedQuantity);
                    }

                    double openPnl = 0.0;
                    if (hasOpenPosition)
                    {
                        try
                        {
                            // Unrealized PnL is read in US dollars only when a position is open.
                            // If the read throws, it stays 0.0.
                            openPnl = account.Get(AccountItem.UnrealizedProfitLoss, Currency.UsDollar);
                        }
                        catch
                        {
                        }
                    }

                    if (positionTexts.Count > 0)
                        positions = string.Join(", ", positionTexts);
                    unrealized = hasOpenPosition ? openPnl : double.NaN;
                }
                catch
                {
                }

                try
                {
                    foreach (Order order in account.Orders)
                    {
                        if (order == null)
                            continue;
                        // Trigger-pending, accepted, part-filled and working orders all count as
                        // working.
                        if (order.OrderState == OrderState.TriggerPending
                            || order.OrderState == OrderState.Accepted
                            || order.OrderState == OrderState.PartFilled
                            || order.OrderState == OrderState.Working)
                        {
                            workingOrders++;
                        }
                    }
                }
                catch
                {
                }

                // The runtime is picked by the account's inferred trading mode. With no runtime,
                // realized PnL is 0.0.
                GuardRuntime runtime = RuntimeFor(TradingClock.InferMode(account));
                double realized = runtime != null ? runtime.Book.AccountRealizedToday(account.Name) : 0.0;
                // The daily loss limit is per person; it only maps onto an account row when there is one account.
                double dailyLossLimit = accounts.Count == 1 && _profile != null && _profile.MaxDailyLossUsd > 0.0
                    ? _profile.MaxDailyLossUsd
                    : double.NaN;

                // Rows built here always mark the account active and realized PnL as present.
                rows.Add(new AccountRow
                {
                    Label = account.Name,
                    Active = true,
                    Positions = positions,
                    Upnl = unrealized,
                    WorkingOrders = workingOrders,
                    HasRealized = true,
                    RealizedPnl = realized,
                    DailyLossLimit = dailyLossLimit
                });
            }

            return rows;
        }

        internal PersonDayRow GetPersonDayRow()
        {
            GuardRuntime runtime = ActiveRuntime();
            // Without an active runtime, the type's default value is returned.
            if (runtime == null)
                return default(PersonDayRow);

            return new PersonDayRow
            {
                Show = true,
                RealizedPnl = runtime.Book.RealizedToday,
                Trades = runtime.Book.DecisionsToday,
                DailyLossLimit = _profile != null && _profile.MaxDailyLossUsd > 0.0 ? _profile.MaxDailyLossUsd : double.NaN
            };
        }

        private static string DisplaySettingsPath
        {
            // Display settings live in an AddOns folder under the platform's user data directory.
            get { return Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "AddOns", "PsiMonitorDisplay.xml"); }
        }

        internal DisplaySettings CurrentDisplaySettings
        {
            get { return _displaySettings; }
        }

        internal void UpdateDisplaySettings(DisplaySettings s)
        {
            if (s == null)
                return;

            // Null settings are ignored. Otherwise they are stored and saved before the overlay is
            // updated, and that update is queued onto the UI thread.
            _displaySettings = s;
            s.Save(DisplaySettingsPath);
            if (Application.Current != null)
                Application.Current.Dispatcher.InvokeAsync(() => _overlayWindow?.ApplyDisplaySettings(s));
        }

        private void ShowOrActivateHud()
        {
            // All overlay creation and updates are queued onto the UI thread.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (_overlayWindow == null)
                {
                    // The HUD starts with the current monitoring flag and uses scale 1.0 when
                    // there are no display settings.
                    _overlayWindow = new PsiOverlayWindow(_monitoringEnabled);
                    _overlayWindow.ApplyUiScale(_displaySettings != null ? _displaySettings.UiScale : 1.0);
                    _overlayWindow.Closed += OnHudClosed;
                    _overlayWindow.DashboardRequested += OnHudDashboardRequested;
                    _overlayWindow.MonitoringToggled += OnHudMonitoringToggled;
                    _overlayWindow.MonitoringStopRequested += OnHudMonitoringStopRequested;
                    // The stop-block reason is assigned as a delegate, not subscribed as an event,
                    // so OnHudClosed does not detach it.
                    _overlayWindow.MonitoringStopBlockedReason = MonitoringStopBlockReason;
                    _overlayWindow.TestModeToggleRequested += OnHudTestModeToggle;
                    _overlayWindow.JournalEntryRequested += OnHudJournalEntry;
                    _overlayWindow.Show();
                }
                else
                {
                    if (!_overlayWindow.IsVisible)
                        _overlayWindow.Show();
                    if (_overlayWindow.WindowState == WindowState.Minimized)
                        _overlayWindow.WindowState = WindowState.Normal;
                }

                // Both the new-window and reopen paths reapply display settings, trade pace and
                // the badge, then run one poll tick so the HUD shows current values at once.
                _overlayWindow.ApplyDisplaySettings(_displaySettings);
                // With no runtime the decision count is 0, and with no profile the session maximum
                // is 0.
                _overlayWindow.UpdateTradePace(ActiveRuntime()?.Book.DecisionsToday ?? 0, DailyTradeLimitInForce(), _profile?.TradesPerSessionMax ?? 0);
                RefreshBaselineSuspendStatus();
                _overlayWindow.UpdateBaselineStatus(GetHudBadgeText());
                PsiPollTick_OnUiThread();
            });
        }

        private void OnHudClosed(object sender, EventArgs e)
        {
            // Every event attached at creation is detached before the field is cleared, so a
            // closed overlay keeps no handlers pointing back here.
            if (_overlayWindow != null)
            {
                _overlayWindow.Closed -= OnHudClosed;
                _overlayWindow.DashboardRequested -= OnHudDashboardRequested;
                _overlayWindow.MonitoringToggled -= OnHudMonitoringToggled;
                _overlayWindow.MonitoringStopRequested -= OnHudMonitoringStopRequested;
                _overlayWindow.TestModeToggleRequested -= OnHudTestModeToggle;
                _overlayWindow.JournalEntryRequested -= OnHudJournalEntry;
            }
            _overlayWindow = null;
        }

        private void OnHudDashboardRequested()
        {
            ShowOrActivateHub(HubPage.Session);
        }

        private void OnHudTestModeToggle()
        {
            if (_profile == null)
                return;

            // Test mode is flipped and saved immediately, then the suspend status and badge are
            // refreshed to match it.
            if (_profile.IsTestModeActive)
                _profile.DeactivateTestMode();
            else
                _profile.ActivateTestMode();

            _profile.SaveToFile(LogWarning);
            RefreshBaselineSuspendStatus();
            if (_overlayWindow != null)
                _overlayWindow.UpdateBaselineStatus(GetHudBadgeText());
        }

        private void OnHudJournalEntry(JournalKind kind, JournalEmotion emotion, string note)
        {
            RecordJournalEntry(kind, emotion, note);
        }

        private void OnAccountStatusUpdate(object sender, AccountStatusEventArgs e)
        {
            try
            {
                // Only status changes raised by an Account object are handled.
                Account account = sender as Account;
                if (account == null)
                    return;

                // An active account goes through the normal subscribe path, which re-attaches
                // handlers on an account that is already subscribed.
                if (IsAccountActive(account))
                {
                    TrySubscribeAccount(account);
                }
                else
                {
                    lock (_accountsLock)
                    {
                        Account subscribed;
                        // An inactive account loses its handlers, its map entries and its
                        // subscription time, so a later reconnect is treated as a new epoch.
                        if (_activeAccountRefs.TryGetValue(account.Name, out subscribed) && subscribed != null)
                        {
                            subscribed.ExecutionUpdate -= OnExecutionUpdate;
                            subscribed.OrderUpdate -= OnOrderUpdate;
                            subscribed.PositionUpdate -= OnPositionUpdate;
                            _subscribedAccounts.Remove(subscribed);
                        }
                        _activeAccountRefs.Remove(account.Name);
                        DateTime subscribedAt;
                        _accountSubscribedAt.TryRemove(account.Name, out subscribedAt);
                        NinjaScript.Log(string.Format("[TradeMonitor] Account {0} disconnected — subscription and bootstrap window cleared.", account.Name), LogLevel.Information);
                    }
                    // PublishMonitoredAccounts runs after the lock is released.
                    PublishMonitoredAccounts();
                }
            }
            catch (Exception ex)
            {
                LogMonitorException("OnAccountStatusUpdate", ex);
            }
        }

        private void TrySubscribeAccount(Account account)
        {
            // The checks run in order: null, profile selection, connection, disconnect pause. Any
            // failure returns before the lock is taken.
            if (account == null)
                return;
            if (_profile == null || !_profile.ShouldMonitor(account.Name))
                return;
            if (!IsAccountActive(account))
                return;
            if (IsDisconnectPauseActive())
                return;

            lock (_accountsLock)
            {
                Account existing;
                // ReferenceEquals catches a reconnect that produces a new Account object under the
                // same name, which is handled as a new subscription.
                if (!_activeAccountRefs.TryGetValue(account.Name, out existing) || !ReferenceEquals(existing, account))
                {
                    // New account object (first subscribe or reconnect): drop the stale instance first.
                    if (existing != null)
                    {
                        existing.ExecutionUpdate -= OnExecutionUpdate;
                        existing.OrderUpdate -= OnOrderUpdate;
                        existing.PositionUpdate -= OnPositionUpdate;
                        _subscribedAccounts.Remove(existing);
                    }

                    // The epoch is reset before handlers are attached, so no event from this
                    // account reaches the handlers before the reset.
                    ResetForNewEpoch(account.Name, TradingClock.InferMode(account) == TradingMode.Playback);

                    // Removing before adding leaves exactly one copy of each handler on the
                    // account, even if it was already attached.
                    account.ExecutionUpdate -= OnExecutionUpdate;
                    account.OrderUpdate -= OnOrderUpdate;
                    account.PositionUpdate -= OnPositionUpdate;
                    account.ExecutionUpdate += OnExecutionUpdate;
                    account.OrderUpdate += OnOrderUpdate;
                    account.PositionUpdate += OnPositionUpdate;
                    _subscribedAccounts.Add(account);
                    _activeAccountRefs[account.Name] = account;
                    // The subscription time is stored in UTC for this account name.
                    _accountSubscribedAt[account.Name] = DateTime.UtcNow;

                    // The account mode is inferred again on every subscribe.
                    bool previousPractice;
                    _practiceByAccount.TryRemove(account.Name, out previousPractice);
                    bool isPractice = IsPracticeAccount(account);
                    string provider = "?";
                    try
                    {
                        // If reading the provider throws, the log shows "?".
                        provider = account.Provider.ToString();
                    }
                    catch
                    {
                    }

                    NinjaScript.Log("[TradeMonitor] Subscribed account: " + account.Name + " — PSI monitoring active. [Guard] provider=" + provider
                        + " practice=" + isPractice + " instance=" + _instanceId, LogLevel.Information);
                }
                else
                {
                    // Same account object: re-attach the handlers without doubling them.
                    account.ExecutionUpdate -= OnExecutionUpdate;
                    account.OrderUpdate -= OnOrderUpdate;
                    account.PositionUpdate -= OnPositionUpdate;
                    account.ExecutionUpdate += OnExecutionUpdate;
                    account.OrderUpdate += OnOrderUpdate;
                    account.PositionUpdate += OnPositionUpdate;
                }
            }

            // Publishing and starting the replay window happen after the lock, on both the
            // new-subscription and re-attach paths.
            PublishMonitoredAccounts();
            BeginReplayWindow();
        }
    }
}
