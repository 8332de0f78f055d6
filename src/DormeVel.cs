using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using System.Net.Http;             // For HttpClient

namespace NinjaTrader.NinjaScript.AddOns
{
	public partial class DormeVel : AddOnBase
    {
        // Guard price feed
        private GuardPriceBoard _priceBoard;
        private PriceSubscriptions _priceSubs;
        private int _priceKickPending;                                    // atomic: a price-change storm queues at most one pass
        private EventHandler<ConnectionStatusEventArgs> _onPriceConnectionStatus;
        internal const string ProductVersion = "1.7.0";

        // Update check state
        private string _updateVersion;
        private string _updateNotes;

        // Guard (license-gated)
        private GuardEngine _guardEngine;
        private PersonBook _guardBook;
        private GuardRuntime _guardRuntime;
        /// <summary>
        /// The Guard runtime used during Playback/Simulation. It shares _guardEngine (the
        /// patterns/freeze policy) but is kept apart from the live runtime.
        /// </summary>
        private GuardRuntime _guardRuntimeReplay;
        private static int _instanceSeq;
        // True while in Playback/Simulation. Volatile: written and read on different threads.
        private volatile bool _replayModeOn;
        // True once this backtest already announced its daily loss limit hit.
        private bool _dailyLossBreachFired;
        // Pause mode: low-level connection guard
        private EventHandler<ConnectionStatusEventArgs> _onConnectionStatusDuringPause;
        private List<ConnectOptions> _pausedConnections;
        private bool _pausedWasTimed;
        // True once the reconnect-attempt baseline for the current pause has been read.
        // Volatile: written and read on different threads.
        private volatile bool _pauseBaselineReady;
        // Guard acknowledge open — single-slot gate shared by every entry point that opens it.
        private bool _guardAcknowledgeOpen;
        // The WARNING/PAUSE dialog currently on screen (null when none).
        private Window _activeGuardDialog;

        private StrategyProfile _profile;
        private TradeBaseline _baseline;
        private PsiEngineV2 _engine;
        private int _lastSeenCommitCount = 0;  // engine commits already logged, so each commit is logged once
        private PsiOverlayWindow _overlayWindow;
        private MeridianDashboard _hubWindow;
        private NTMenuItem _openHudMenuItem;
        private NTMenuItem _openDashMenuItem;
        // Single-slot background save worker guard.
        private int _saveWorkerRunning;

        // Set at Terminated: no further disk IO after it.
        private int _isShuttingDown;

        // Timer-based polling
        private System.Timers.Timer _psiPollTimer;               // 5s: PSI compute-on-demand
        private System.Timers.Timer _adminTimer;                 // 30s
        private System.Timers.Timer _integrityTimer;             // 1s
        private Dispatcher _uiDispatcher;               // Cached for worker-thread UI dispatch
        /// <summary>
        /// Example: a 90-second step back in the playback clock counts as jitter, while a 3-minute
        /// step back counts as a user rewind.
        /// </summary>
        private const int PlaybackRewindToleranceMinutes = 2;  // clock jitter < 2 min is not a user rewind
        private const double PartialCloseGraceSec = 5.0;   // partial-qty events settle within this before the shield rebuild
        private const double DesyncGraceSec = 60.0;        // non-partial qty drift must persist this long before trust is cleared
        private bool _prevPollHadOpenPosition = false;     // previous poll's position state — overnight-flat session-window filter
        private double? _guardWinLeft;                     // remembered guard window position (panel reopens here)
        private double? _guardWinTop;
        // first-run detection for welcome window
        private bool _isFirstRun = false;
        // Per-account baseline recording control. When one monitored account is Replay/unknown,
        // PSI observation may continue but Baseline learning is suspended account-wide.
        private bool _baselineRecordingSuspended = false;
        private string _baselineSuspendReason = "";

        // Session history + annotation layer
        private SessionHistoryStore _historyStore;
        private PsiZone _prevAlertZone = PsiZone.PeakTilt;


        private void StartPriceFeed()
        {
            try
            {
                // No engine or runtime, or the feed already runs — nothing to start.
                if (_guardEngine == null || _guardRuntime == null || _priceBoard != null) { return; }

                _priceBoard = new GuardPriceBoard();
                // The runtime and the engine receive the same board instance, so a price written
                // by the subscriptions is seen by both.
                _guardRuntime.UsePrices(_priceBoard);
                _guardEngine.PriceBoard = _priceBoard;

                // Source warnings are logged at Warning and subscription messages at Information.
                // KickPriceJudge is called on every price change.
                _priceSubs = new PriceSubscriptions(
                    // Prices are watched in every mode except Playback.
                    new NtPriceSource(() => _clock == null || _clock.Mode != TradingMode.Playback,
                        msg => NinjaScript.Log(msg, LogLevel.Warning)),
                    _priceBoard,
                    msg => NinjaScript.Log(msg, LogLevel.Information),
                    KickPriceJudge);

                // When a connection's price feed comes back, the subscriptions are dropped and
                // rebuilt on the dispatcher; when it goes away, the watched prices become unknown.
                _onPriceConnectionStatus = (_, e) =>
                {
                    try
                    {
                        if (_priceBoard == null || e == null) { return; }

                        if (e.PriceStatus != ConnectionStatus.Connected)
                        {
                            // the feed went down: its last prices are gone
                            if (_priceSubs != null) _priceSubs.MarkAllUnknown();
                            else _priceBoard.MarkAllUnknown();
                            NinjaScript.Log("[Guard] Price: the price feed of " + (e.Connection?.Options?.Name ?? "a connection")
                                            + " is " + e.PriceStatus.ToString()
                                            + " - price rules are not guarding until prices come back.", LogLevel.Information);
                        }
                        else
                        {
                            // Both references are captured when the event fires. The deferred
                            // resync uses them even if the fields change before the dispatcher
                            // runs it.
                            var subs = _priceSubs;
                            var disp = _uiDispatcher;
                            Action resync = () =>
                            {
                                // Every subscription is dropped before Sync rebuilds them from
                                // _guardEngine, so nothing from the lost feed is kept. Errors are
                                // swallowed because this runs detached from the handler.
                                try { subs?.UnsubscribeAll(); SyncPriceFeed(); } catch { }
                            };
                            // When there is no dispatcher, or it is shutting down, the resync runs
                            // inline on the thread that raised the event.
                            if (disp != null && !disp.HasShutdownStarted) disp.BeginInvoke(resync);
                            else resync();
                        }
                    }
                    catch { }
                };
                // The handler is hooked before the first sync, so a status change during that sync
                // still reaches it.
                Connection.ConnectionStatusUpdate += _onPriceConnectionStatus;
                SyncPriceFeed();
            }
            catch (Exception ex) { LogMonitorException("StartPriceFeed", ex); }
        }

        // Watch exactly the guarded instruments — nothing else.
        private void SyncPriceFeed()
        {
            try
            {
                if (_priceSubs == null || _guardEngine == null) { return; }
                // A lapsed licence releases the subscriptions.
                if (!_licenseManager.HasGuard) { if (_priceSubs.Subscribed.Count > 0) _priceSubs.UnsubscribeAll(); return; }
                _priceSubs.Sync(_guardEngine);
            }
            catch (Exception ex) { LogMonitorException("SyncPriceFeed", ex); }
        }

        // A price changed: the judge runs on a pool thread right away. A storm of
        // callbacks is coalesced to one pending pass.
        private void KickPriceJudge()
        {
            // Only the caller that flips the flag from 0 to 1 queues a pass; the rest return at
            // once. Fifty price callbacks that arrive before the pool thread starts still produce
            // a single OnPrices call.
            if (Interlocked.CompareExchange(ref _priceKickPending, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The flag is cleared before OnPrices runs, not after. A price change that lands
                // during the pass therefore queues one more pass instead of being dropped, so at
                // most one pass is running and one is pending.
                Interlocked.Exchange(ref _priceKickPending, 0);
                try { _guardRuntime?.OnPrices(); } catch (Exception ex) { LogMonitorException("KickPriceJudge", ex); }
            });
        }

        // Stop the feed and erase what was watched.
        private void StopPriceFeed()
        {
            try
            {
                // The status handler is removed before UnsubscribeAll, so a late "Connected" event
                // cannot queue a resync that subscribes again once the feed is down.
                if (_onPriceConnectionStatus != null) Connection.ConnectionStatusUpdate -= _onPriceConnectionStatus;
                _onPriceConnectionStatus = null;
                _priceSubs?.UnsubscribeAll();
            }
            catch { }
        }

        // OnStateChange: defaults, Configure init, Terminated save
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = "Real-time Psychological Stability Index (PSI) monitor for day traders.";
                Name        = "TradeMonitor";
            }
            else if (State == State.Configure)
            {
                string dataDir = Path.Combine(Globals.UserDataDir, "bin", "Custom", "AddOns", "TradeMonitorData");
                // Bind every store to this data directory.
                StrategyProfile.SetDataDir(dataDir);
                // Every store gets its directory before any LoadFromFile call below. Loading first
                // would read from an unset location.
                TradeBaseline.SetDataDir(dataDir);
                SessionHistoryStore.SetDataDir(dataDir);
                LicenseManager.SetDataDir(dataDir);
                GuardEngine.SetDataDir(dataDir);
                MeridianDashboard.SetDataDir(dataDir);

                // The callback recorder captures the add-on's NT callbacks for replay.
                CallbackRecorder.SetClientInfo(ProductVersion, "addon");
                // The recorder is given the managed thread id of the thread running Configure.
                CallbackRecorder.Start(dataDir, Thread.CurrentThread.ManagedThreadId);

                // Load display settings (before panel is created)
                _displaySettings = DisplaySettings.Load(DisplaySettingsPath);

                // Machine ID for the license screen.
                try { LicenseManager.SetMachineId(Globals.GenerateLicenseCode()); }
                catch { }

                // Async license check on startup (non-blocking)
                _licenseManager.InitialiseAsync();
                CheckForUpdateAsync();

                // First-run detection: no saved profile yet.
                _isFirstRun = !File.Exists(StrategyProfile.ProfilePath);

                {
                    var _ntVer = typeof(Globals).Assembly.GetName().Version;
                    NinjaScript.Log($"[TradeMonitor] PSI v{ProductVersion} initializing (NinjaTrader {_ntVer})",
                        LogLevel.Information);
                    _profile   = StrategyProfile.LoadFromFile(LogWarning);
                    _baseline  = TradeBaseline.LoadFromFile(LogWarning);
                    _historyStore = SessionHistoryStore.LoadFromFile(LogWarning);
                    // The engine config is derived from the same profile instance that is passed
                    // to the engine.
                    _engine    = new PsiEngineV2(_profile, _baseline, PsiEngineV2Config.FromProfile(_profile));
                    _engine.SetDebugLogger(msg => NinjaScript.Log(msg, LogLevel.Information));
                    if (CallbackRecorder.Enabled && _profile != null)
                    {
                        var sensitivity = _profile.Sensitivity;
                        // Profile + PSI constants for exact-state backtest reproduction.
                        CallbackRecorder.ProfileSnapshot(sensitivity.ToString(), _profile.RecoverySpeedMultiplier,
                            _profile.MaxDailyLossUsd, _profile.PauseAfterNLosses,
                            _profile.TradesPerSessionMin, _profile.TradesPerSessionMax,
                            _profile.SizeMin, _profile.SizeMax, _profile.MaxHoldMinutes,
                            _profile.SlTicksMax, _profile.NoStopGraceSeconds, _profile.NoStopLossTrader,
                            _profile.SessionWindowEnabled, _profile.SessionStartHour, _profile.SessionStartMinute,
                            _profile.SessionEndHour, _profile.SessionEndMinute,
                            _profile.ColdStartInterTradeGapPriorSec, _profile.ReversalPenaltyFactor,
                            _profile.FalsePositiveRate);
                    }

                    // Guard Engine (license-gated)
                    _guardEngine  = GuardEngine.LoadFromFile(LogWarning);
                    _guardBook    = new PersonBook();
                    // The live runtime; the replay runtime is built separately below.
                    _guardRuntime = new GuardRuntime(_guardEngine, _guardBook, SystemGuardClock.Instance, dataDir,
                        msg => NinjaScript.Log(msg, LogLevel.Information));
                    _guardRuntime.Step += OnGuardStep;
                    // Step is hooked before Restore, so any Step raised while restoring reaches
                    // OnGuardStep.
                    _guardRuntime.Restore();                                   // boot recovery (no price needed)
                    // The replay runtime arrives already armed via NewReplayRuntime.
                    _guardRuntimeReplay = NewReplayRuntime();
                    // The feed starts after both runtimes exist. StartPriceFeed returns without
                    // doing anything while _guardRuntime is null.
                    StartPriceFeed();
                    // Guard locks restored at startup.
                    var bootHolds = CurrentHolds();
                    _lastHolds = bootHolds;
                    if (bootHolds.Count > 0)
                        NinjaScript.Log("[Guard] " + bootHolds.Count + " lock(s) restored on startup: "
                                        + DescribeHolds(bootHolds), LogLevel.Information);
                    // A restored Disconnect lock that blocks reconnect must keep being enforced
                    // across every connection change.
                    if (bootHolds.Any(h => h.Mode == PauseModeType.Disconnect && h.BlockReconnect))
                        SubscribeReconnectGuard();
                    if (_guardEngine.IsStrictLockActive)
                        NinjaScript.Log("[Guard] Strict Lock restored on startup — active until "
                                        + LockEndText.OfLocal(_guardEngine.StrictLockUntil), LogLevel.Information);

                    _clock.ModeChanged += OnTradingModeChanged;
                    // The main thread is captured here on the Configure thread, before any timer
                    // starts.
                    _clock.CaptureMainThread();
                    // Without a WPF Application, the dispatcher of the current thread is used
                    // instead, so later worker-thread UI dispatch still has a target.
                    _uiDispatcher = Application.Current != null ? Application.Current.Dispatcher : Dispatcher.CurrentDispatcher;
                    // The new session is seeded with the final PSI of the last saved session
                    // rather than starting cold.
                    _engine.StartNewSession(_baseline.LastSessionFinalPsi);
                    _prevPollHadOpenPosition = false;
                    ResetCommitAttributionTracking();

                    // Manual diagnostics, run once at startup when enabled in MeridianDevTools.
                    if (MeridianDevTools.PsiRunOnStartup)
                    {
                        try { MeridianDevTools.RunPsiTests(); LogWarning("[TradeMonitor] PsiTestRunner complete — see Desktop/PsiTestResults.txt"); }
                        catch (Exception psiTestEx) { LogWarning($"[TradeMonitor] PsiTestRunner exception: {psiTestEx.Message}"); }
                    }

                    if (MeridianDevTools.FlattenRunOnStartup)
                    {
                        try { MeridianDevTools.RunFlattenTests(); LogWarning("[TradeMonitor] FlattenVerifierTests complete — see Desktop/FlattenVerifierTestResults.txt"); }
                        catch (Exception acctEx) { LogWarning($"[TradeMonitor] FlattenVerifierTests exception: {acctEx.Message}"); }
                    }

                    // Global account-status subscription — fires when the user toggles
                    // "Actively trading on this account" on any NT account. Combined with
                    // the per-account event subscriptions below, this keeps _activeAccountRefs in sync.
                    Account.AccountStatusUpdate += OnAccountStatusUpdate;

                    // The Guard veto on releasing a monitored account.
                    ProfileSettingsWindow.AccountReleaseBlocked = () =>
                        _licenseManager != null && _licenseManager.HasGuard ? _guardEngine?.AccountReleaseBlockedReason() : null;
                    ProfileSettingsWindow.MonitoredAccountsSaved = ApplyMonitoredAccounts;

                    // Subscribe to every account currently known to NT so we can track whichever
                    // account the user has flipped to "active."
                    lock (_accountsLock)
                    {
                        // This runs under the same lock that Terminated holds while it unhooks and
                        // clears these accounts.
                        foreach (Account acct in Account.All)
                            TrySubscribeAccount(acct);
                    }

                    // PSI poll at 5s
                    _psiPollTimer = new System.Timers.Timer(5000);
                    _psiPollTimer.AutoReset = true;
                    _psiPollTimer.Elapsed += OnPsiPollTimerElapsed;
                    _psiPollTimer.Start();

                    // Admin timer at 30s
                    _adminTimer = new System.Timers.Timer(30000);
                    _adminTimer.AutoReset = true;
                    _adminTimer.Elapsed += OnAdminTimerElapsed;
                    _adminTimer.Start();

                    // Integrity check at 1s
                    _integrityTimer = new System.Timers.Timer(1000);
                    _integrityTimer.AutoReset = true;
                    _integrityTimer.Elapsed += OnIntegrityTimerElapsed;
                    _integrityTimer.Start();

                    RefreshBaselineSuspendStatus();

                    // Warn if baseline has data but SessionCount is 0 — likely Playback-era data bloat
                    // MuSize.N + MuLoss.N is the trade-count proxy.
                    int totalTrades = _baseline.MuSize.N + _baseline.MuLoss.N;
                    // Example: MuSize.N = 8 and MuLoss.N = 5 give 13 points, which is above 10, so
                    // with SessionCount = 0 the warning is logged. A total of 10 or fewer stays
                    // quiet.
                    if (_baseline.SessionCount == 0 && totalTrades > 10)
                    {
                        NinjaScript.Log($"[TradeMonitor] WARNING: Your baseline contains {totalTrades} data points but SessionCount=0. " +
                            "This likely means Playback/Simulation data leaked into your baseline before " +
                            "the auto-detection feature was added. Open Control Center > New > " +
                            "TradeMonitor Profile to review your data, and use the Reset Baseline " +
                            "button if needed.", LogLevel.Warning);
                    }

                    // Show the HUD by default whenever NinjaTrader starts
                    ShowOrActivateHud();
                }
            }
            else if (State is State.Terminated)
            {
                CallbackRecorder.Stop();

                // Stop and unhook the timers before disposing.
                if (_psiPollTimer != null)
                { _psiPollTimer.Stop(); _psiPollTimer.Elapsed -= OnPsiPollTimerElapsed; _psiPollTimer.Dispose(); _psiPollTimer = null; }
                if (_adminTimer != null)
                { _adminTimer.Stop(); _adminTimer.Elapsed -= OnAdminTimerElapsed; _adminTimer.Dispose(); _adminTimer = null; }
                if (_integrityTimer != null)
                { _integrityTimer.Stop(); _integrityTimer.Elapsed -= OnIntegrityTimerElapsed; _integrityTimer.Dispose(); _integrityTimer = null; }

                // Unsubscribe from global account-status events.
                Account.AccountStatusUpdate -= OnAccountStatusUpdate;

                // Unhook the lifecycle callbacks — the settings window is static and outlives this instance.
                if (ProfileSettingsWindow.MonitoredAccountsSaved == (Action)ApplyMonitoredAccounts) ProfileSettingsWindow.MonitoredAccountsSaved = null;
                ProfileSettingsWindow.AccountReleaseBlocked = null;

                // Unsubscribe from per-account execution/order/position events.
                lock (_accountsLock)
                {
                    foreach (Account acct in _subscribedAccounts)
                    {
                        acct.ExecutionUpdate -= OnExecutionUpdate;
                        acct.OrderUpdate -= OnOrderUpdate;
                        acct.PositionUpdate -= OnPositionUpdate;
                    }
                    // Both lists are emptied while still under the lock, so no other path sees an
                    // account that has already been unhooked.
                    _subscribedAccounts.Clear();
                    _activeAccountRefs.Clear();
                }

                // Tear down the price feed first.
                StopPriceFeed();

                // Unsubscribe the Step handler from both runtimes; the replay one under
                // _replayRuntimeLock, the same lock its build/dispose swaps hold.
                if (_guardRuntime != null) _guardRuntime.Step -= OnGuardStep;
                lock (_replayRuntimeLock)
                    if (_guardRuntimeReplay != null) _guardRuntimeReplay.Step -= OnGuardStep;
                if (_guardEngine != null)
                {
                    UnsubscribeReconnectGuard();
                }

                // The baseline is saved on every termination, whether or not this session recorded
                // trades.
                _baseline?.SaveToFile(LogWarning);

                if (_currentSession.HasRecordedTrades() && _historyStore != null)
                {
                    // Terminal: no more disk IO after this point.
                    Interlocked.Exchange(ref _isShuttingDown, 1);
                    // Session history bridge (even if PSI/baseline recording disabled)
                    // MUST use wall-clock. Flush(SessionData.SessionEndTime) would store DateTime.MinValue.
                    var terminatedAt = Globals.Now;
                    _currentSession.Flush(terminatedAt);
                    // Flush runs first, so the history entry and the detail file both carry the
                    // end time set just above.
                    _historyStore.Append(_currentSession.ToHistoryEntry(), LogWarning);
                    SessionDetailStore.Save(_currentSession, LogWarning);
                }

                // Unhook our Control Center menu items.
                if (_openHudMenuItem != null) { _openHudMenuItem.Click -= OnOpenHudMenuItemClick; _openHudMenuItem = null; }
                if (_openDashMenuItem != null) { _openDashMenuItem.Click -= OnOpenDashMenuItemClick; _openDashMenuItem = null; }
                // Without a WPF Application there is no dispatcher, so the windows are neither
                // persisted nor closed here.
                if (Application.Current == null) return;
                // Persist the overlay layout before the windows close.
                Application.Current.Dispatcher.Invoke(() => { _overlayWindow?.PersistLayout(); });
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (_overlayWindow != null) { _overlayWindow.Close(); _overlayWindow = null; }
                    if (_hubWindow != null) { _hubWindow.Close(); _hubWindow = null; }
                });
            }
        }

        // Add our entries to NinjaTrader's Control Center ▸ New menu.
        protected override void OnWindowCreated(Window window)
        {
            base.OnWindowCreated(window);
            // Menu entries are added only to Control Center windows. Every other window returns
            // here.
            if (!(window is ControlCenter cc)) return;

            // NT's "New" menu parent is a static key in NT's own EN_US.xaml.
            if (!(cc.FindFirst("ControlCenterMenuItemNew") is MenuItem newMenu)) return;

            // Remove entries left by an earlier instance so they are never doubled.
            for (int i = newMenu.Items.Count - 1; i >= 0; i--)
                if (newMenu.Items[i] is MenuItem mi && mi.Header is string h
                        && (h.StartsWith("DormeVel") || h.StartsWith("Meridian Dashboard")))
                    newMenu.Items.RemoveAt(i);
            // Unhook any previous items.
            if (_openHudMenuItem != null) { _openHudMenuItem.Click -= OnOpenHudMenuItemClick; _openHudMenuItem = null; }
            if (_openDashMenuItem != null) { _openDashMenuItem.Click -= OnOpenDashMenuItemClick; _openDashMenuItem = null; }

            // TryFindResource returns null when the style is absent, and the item then falls back
            // to the default menu style.
            _openHudMenuItem = new NTMenuItem { Header = "DormeVel", Style = Application.Current.TryFindResource("MainMenuItem") as System.Windows.Style };
            _openHudMenuItem.Click += OnOpenHudMenuItemClick;
            newMenu.Items.Add(_openHudMenuItem);
            _openDashMenuItem = new NTMenuItem { Header = "Meridian Dashboard", Style = Application.Current.TryFindResource("MainMenuItem") as System.Windows.Style };
            _openDashMenuItem.Click += OnOpenDashMenuItemClick;
            newMenu.Items.Add(_openDashMenuItem);

            // First run: open the guided setup a beat after the window has rendered. Its
            // completion raises the hub onto the License page.
            if (_isFirstRun)
            {
                _isFirstRun = false;   // show ONCE per load — closing the welcome window must not reopen it
                // DispatcherTimer ticks on the UI thread. The 900 ms delay lets the Control Center
                // render first.
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                t.Tick += (_s, _e) =>
                {
                    // The timer is stopped in its first tick, which makes it one-shot.
                    t.Stop();
                    FirstRunSetupWindow.Show(_profile, _guardEngine,
                        () => { ReconfigureEngineFromProfile(); ShowOrActivateHub(HubPage.License); },
                        msg => NinjaScript.Log(msg, LogLevel.Information));
                };
                t.Start();
            }
        }

        protected override void OnWindowDestroyed(Window window)
        {
            base.OnWindowDestroyed(window);

            if (!(window is ControlCenter cc)) return;

            // Sweep this closing window's items, then unhook the shared items so their
            // handlers release the window.
            if (cc.FindFirst("ControlCenterMenuItemNew") is MenuItem newMenu)
            {
                // This uses the same prefix sweep as OnWindowCreated, so the items leave the
                // closing window's menu.
                for (int i = newMenu.Items.Count - 1; i >= 0; i--)
                    if (newMenu.Items[i] is MenuItem mi && mi.Header is string h
                            && (h.StartsWith("DormeVel") || h.StartsWith("Meridian Dashboard")))
                        newMenu.Items.RemoveAt(i);
            }

            // The shared items are unhooked and cleared so their click handlers no longer hold the
            // closed window. The next OnWindowCreated then builds fresh ones.
            if (_openHudMenuItem != null)
            {
                _openHudMenuItem.Click -= OnOpenHudMenuItemClick;
                _openHudMenuItem = null;
            }

            if (_openDashMenuItem != null)
            {
                _openDashMenuItem.Click -= OnOpenDashMenuItemClick;
                _openDashMenuItem = null;
            }
        }
    }
}
