/*
 * Runs an acceptance suite against the guard engine and produces a plain-text PASS/FAIL report,
 * which RunAll returns and also writes to the desktop. RunAll resets the shared counters and log,
 * makes a fresh temp folder for the run, then calls every scenario in a fixed order. Each scenario
 * writes a Title and one or more checks into the shared StringBuilder, and each check raises the
 * shared pass or fail count. Most scenarios build a GuardTestWorld in their own subfolder and
 * drive it with ticks, trades, fills and clock moves; the rest call the pure decision functions of
 * GuardOrderPolicy, TradingDay, LockEndText, LockWording and DisconnectEnd directly. A failed
 * check never stops the run; it only adds a FAIL line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// All state here is static and is rebuilt by RunAll. _log is null until the first RunAll, so
    /// calling a scenario or a logging helper on its own before then throws a
    /// NullReferenceException.
    /// </summary>
    internal static class GuardTestRunner
    {
        /// <summary>
        /// Running totals of the outcomes of Assert and AssertGreater. RunAll zeroes both at its
        /// start and prints them in the closing banner, with their sum as the total.
        /// </summary>
        private static int _passed;
        private static int _failed;
        /// <summary>
        /// Holds the whole report. Every logging helper appends to it, and RunAll turns it into
        /// both the returned string and the desktop results file.
        /// </summary>
        private static StringBuilder _log;
        /// <summary>
        /// Resolved once, when the class is first used. ResultsFile combines it with a fixed file
        /// name each time it is read.
        /// </summary>
        private static readonly string DesktopDir =
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        /// <summary>
        /// Each run overwrites the file of the run before it, because the name is fixed and
        /// File.WriteAllText replaces any existing content.
        /// </summary>
        private static string ResultsFile
        {
            get { return Path.Combine(DesktopDir, "GuardTestResults.txt"); }
        }

        // A private, fresh folder per run.
        private static string _runId;
        /// <summary>
        /// Recomputed from _runId on every read, so all worlds of one run share a parent folder and
        /// the next run gets a different one. RunAll creates this folder first and deletes it, with
        /// every world subfolder, after the last scenario.
        /// </summary>
        private static string TempDir
        {
            get { return Path.Combine(Path.GetTempPath(), "GuardTestRunner_" + _runId); }
        }

        // ------------------------------------------------------------------ entry

        public static string RunAll()
        {
            // Resetting the counters and replacing the log lets RunAll be called more than once,
            // with each call reporting only its own checks.
            _passed = 0;
            _failed = 0;
            _log = new StringBuilder();
            _runId = Guid.NewGuid().ToString("N").Substring(0, 8);
            // A failure to create the folder is swallowed, so the suite still runs and the report
            // is still produced.
            try { Directory.CreateDirectory(TempDir); } catch { }

            Banner("Guard Engine Acceptance Suite");
            // The start stamp takes the local wall clock and the current culture's default date
            // format. The scenarios instead move each world's own Clock.
            Banner("Started: " + DateTime.Now.ToString());

            // G001-G012: Condition predicates
            Section("G001–G012 — Condition Predicates");
            // Each scenario builds fresh rules and, where it needs one, a world in a subfolder
            // named after its id. The order mainly shapes how the report reads.
            G001_PsiBelow_Fires();
            G002_PsiBelow_Silent();
            G003_ConsecutiveLosses_Fires();
            G004_ConsecutiveLosses_Silent();
            G005_SessionPnlBelow_Fires();
            G006_SessionPnlBelow_Silent();
            G007_SessionMinutesOver_Fires();
            G008_SessionMinutesOver_Silent();
            G009_UnrealizedPnlBelow_Fires();
            G010_UnrealizedPnlBelow_Silent();
            G011_SingleTradeLoss_Fires();
            G012_SingleTradeLoss_Silent();

            // G013-G020: Edge-trigger + cooldown latch
            Section("G013–G020 — Edge-trigger Latch (CooldownMinutes not read)");
            // In these scenarios the checks read Notified and Fired as running counts for the
            // world. A count that stays the same after more ticks is how "did not fire again" is
            // shown.
            G013_EdgeTrigger_FiresOnce_WhileConditionPersists();
            G014_EdgeTrigger_RearmAfterConditionClears();
            G015_Latch_SuppressesImmediateRefire();
            G016_EdgeTrigger_NoRefireWhileStillTrue();
            G017_CooldownZero_EdgeTriggerOnly();
            G018_CooldownZero_RearmAfterConditionClears();
            G019_Disabled_NeverFires();
            G020_NoConditions_NeverFires();

            // G021-G027: Grace/confirmation flow removed
            Section("G021–G027 — Grace/confirmation REMOVED (fire immediately)");
            // Each rule here carries a nonzero ConfirmationSeconds where that matters. It must
            // still fire, and for a pause still lock, on the very first tick, with no clock
            // advance in between.
            G021_GraceRemoved_PauseFiresImmediately();
            G022_GraceRemoved_DisconnectFiresImmediately();
            G023_Confirmation_ResetWhenConditionClears();
            G024_Confirmation_NotUsedForToast();
            G025_Confirmation_NotUsedForAcknowledge();
            G026_Confirmation_ZeroFiresImmediately();
            G027_CooldownNotRead_RefireExtendsLock();

            // G028-G032: multiple concurrent held rules — every enabled rule judged in one step;
            // nothing suppresses another rule's judging, including while a pause holds.
            Section("G028–G032 — Several Rules at Once (a pause never stops judging)");
            // These scenarios put several rules in one world and check the fired entries of each
            // step. No rule's firing, and no lock in force, may hold back the judging of another
            // rule.
            G028_RunningPause_DoesNotStopJudging();
            G029_SimultaneousRules_AllFire();
            G030_MasterEnabled_False_NeverFires();
            G031_MultipleRules_LowerPriorityAlsoFires();
            G032_PauseToastRiskAlert_AllFireOnce();

            // G033-G037: Pause/lock state machine
            Section("G033–G037 — Lock State Machine");
            // The lock lifecycle: placed on the firing tick, ended by a tick after its end time or
            // by ForceReset. The release is reported once and stays ended across a Restart.
            G033_Pause_LockInForce_AfterActivation();
            G034_Pause_Tick_ExpiresAtDuration();
            G035_Pause_Tick_ReleaseReportedOnce();
            G036_Pause_ForceReset_ClearsImmediately();
            G037_Pause_ForceReset_EndsForGood();

            // G038-G043: Lock persistence (guard_state.json)
            Section("G038–G043 — Lock Persistence (guard_state.json; 1.5.8 file read once)");
            // Restart gives the world a new engine over the same folder, and StateHasHold reads
            // guard_state.json. Together they show what survives a restart.
            G038_Persistence_SaveAndRestoreActiveFile();
            G039_Persistence_NoFileWhenNoPause();
            G040_Persistence_ExpiredFileDeletedOnRestore();
            G041_Persistence_ForceResetRemovesLock();
            G042_Persistence_NaturalExpiryRemovesLock();
            G043_Persistence_RestoredPauseIsActive();

            // G044-G048: MinLossUsdForStreak filter
            Section("G044–G048 — MinLossUsdForStreak Filter");
            // Loss-streak rules with MinLossUsdForStreak set count only the losses that reach the
            // filter. Losses below the filter neither count nor break the streak, and a win resets
            // it.
            G044_MinLoss_SmallLossNotCounted();
            G045_MinLoss_LargeLossCounted();
            G046_MinLoss_ZeroThreshold_AllLossesCounted();
            G047_MinLoss_WinClearsFilteredStreak();
            G048_MinLoss_MixedLossesAboveAndBelow();

            // G049-G053: Gate conditions
            Section("G049–G053 — Gate Conditions");
            G049_MasterDisabled_NeverFires();
            G050_RuleDisabled_NeverFires();
            G051_EmptyConditions_NeverFires();
            G052_MasterEnabled_Toggle_WorksCorrectly();
            G053_ZeroPsiThreshold_NeverFires();

            // G054-G058: Condition logic ALL vs ANY
            Section("G054–G058 — Condition Logic ALL vs ANY");
            // These checks skip the world and call Judge on a bare rule with a Levels context. The
            // result is the engine's fire decision alone.
            G054_AllLogic_BothMust_Fires();
            G055_AllLogic_OnlyOneMet_Silent();
            G056_AnyLogic_OneMet_Fires();
            G057_AnyLogic_NeitherMet_Silent();
            G058_AnyLogic_BothMet_FiresOnce();

            // G059-G062: RiskAlert persistence
            Section("G059–G062 — RiskAlert");
            // RiskAlert is checked both through the rule's own RiskAlertActive flag and through
            // the engine-wide IsRiskAlertActive. It is also checked through the world's fire
            // counts.
            G059_RiskAlert_FlagOnWhenConditionMet();
            G060_RiskAlert_FlagOffWhenConditionClears();
            G061_RiskAlert_FiresOncePerEntry();
            G062_RiskAlert_RefiresAfterClearAndReentry();

            // G063-G067: Legacy Disconnect enforcement path
            Section("G063–G067 — Legacy Disconnect Action");
            // A rule built by LegacyDisconnectRule takes its length from LockMinutes. It must show
            // up as a Disconnect-mode hold and as DisconnectNow or ReconnectNow flags on the
            // world's steps.
            G063_LegacyDisconnect_PutsLockInForce();
            G064_LegacyDisconnect_UsesLockMinutes();
            G065_LegacyDisconnect_LocksInDisconnectMode();
            G066_LegacyDisconnect_TickExpires();
            G067_LegacyDisconnect_ForceResetClears();

            // G068: Regression — edge-trigger fix (served pause no longer re-locks "until restart")
            Section("G068 — Edge-trigger: served pause does not re-lock (regression)");
            G068_EdgeTrigger_ServedPauseNoRefireWhileStillTrue();

            // G069-G072: Slipped-entry seal decision (SlippedFlattenToFlat)
            Section("G069–G072 — Slipped-entry seal decision (pure safety boundary)");
            // Pure calls into GuardOrderPolicy with no world or engine. Each check feeds fixed
            // numbers and compares the result.
            G069_Slip_FlattenWhenBaselineFlat();
            G070_Slip_NoFlattenWhenBaselineNonFlat();
            G071_Slip_NoFlattenForClosingFill();
            G072_Slip_NoFlattenWhenNoPause();

            // G073-G074: Reduce-to-baseline + ratchet (pure decision logic only)
            Section("G073–G074 — Reduce-to-baseline + ratchet (step 2 pure decision)");
            G073_Reduce_ToBaseline();
            G074_Ratchet_OnlyDown();

            // G075-G077: Hard order/position policy (ShouldRejectByPolicy, Layer 1) and the size-cap trim
            Section("G075–G076 — Hard order/position policy (ShouldRejectByPolicy, Layer 1)");
            G075_Reject_BlockedOrderType();
            G076_Reject_PerOrderSizeCap();
            G077_SizeCap_TrimToCapEitherSide();

            // G078-G079: counter-trigger edge
            G078_CounterEdge_EachNewLossRefires();
            G079_CounterEdge_PauseRefiresAfterRelease();

            Section("G080 — How a lock's end is written on screen");
            // G080 calls TradingDay and LockEndText with fixed UTC instants and named Windows
            // zones. No engine is involved.
            G080_LockEnd_AbsoluteDayDateTime();

            Section("G081 — A pause that runs past 5 PM New York is worded as a pause");
            G081_PauseOverTheClose_ReadsAsAPause();
            Section("G082 — A timed disconnect that runs past 5 PM New York reconnects at its end");
            G082_TimedDisconnectOverTheClose_Reconnects();

            // Cleanup runs before the summary is written. A failure here is swallowed, so the
            // report is still built and returned.
            try { Directory.Delete(TempDir, true); } catch { }

            // The total counts every Assert and AssertGreater call across the run, not the number
            // of scenarios. Many scenarios make several checks.
            Banner(string.Format(
                "Completed: passed={0}  failed={1}  total={2}",
                _passed, _failed, _passed + _failed));

            var result = _log.ToString();
            // Writing to the desktop is best-effort. If it fails, the caller still receives the
            // same report text.
            try { File.WriteAllText(ResultsFile, result); } catch { }
            return result;
        }

        // =========================================================
        // HELPERS
        // =========================================================

        private static GuardRule MakeRule(
            GuardActionType action,
            GuardConditionType condType,
            double threshold,
            int cooldownMin = 0,
            int pauseDuration = 5,
            PauseModeType pauseMode = PauseModeType.CancelOrders,
            int confirmationSec = 0)
        {
            // The name is "<action>_<condition>", for example "Toast_PsiBelow", so rules built
            // with the same arguments share a name. Scenarios that find a rule by name (G038,
            // G040) set Name themselves. The Conditions initializer calls Add on the rule's
            // existing list, so each rule made here has exactly one condition. The defaults are no
            // cooldown, a 5-minute CancelOrders pause and no confirmation.
            return new GuardRule
            {
                Name                = string.Format("{0}_{1}", action, condType),
                Action              = action,
                CooldownMinutes     = cooldownMin,
                PauseDurationMinutes = pauseDuration,
                PauseMode           = pauseMode,
                ConfirmationSeconds = confirmationSec,
                Conditions          =
                {
                    new GuardCondition { Type = condType, Threshold = threshold }
                }
            };
        }

        // A legacy Disconnect rule: a lock of lockMinutes once PSI drops below 80.
        private static GuardRule LegacyDisconnectRule(string name, int lockMinutes)
        {
            // The length goes in LockMinutes, not PauseDurationMinutes, and PauseMode is left
            // unset. The legacy checks expect both the lock length and the Disconnect mode to
            // follow from the Disconnect action and this field. The condition is fixed: PSI below
            // 80, so any tick at 70 fires it.
            return new GuardRule
            {
                Name = name, Action = GuardActionType.Disconnect, LockMinutes = lockMinutes,
                Conditions = { new GuardCondition { Type = GuardConditionType.PsiBelow, Threshold = 80 } },
            };
        }

        // Every scenario lives in its own folder under the run's temp folder.
        private static GuardTestWorld NewWorld(string sub)
        {
            // Each scenario passes its own id, so file-backed state such as guard_state.json or
            // the older pause file written in one world is never seen by another.
            return new GuardTestWorld(Path.Combine(TempDir, sub));
        }

        // Levels-only context: the PSI and the streak counted above one loss filter.
        private static GuardContext Levels(double psi = 100, int streak = 0, double filter = 0)
        {
            // The streak map holds one entry, keyed by the absolute filter. For example,
            // Levels(streak: 2, filter: 10) gives { 10 → 2 }, matching the MinLossUsdForStreak=10
            // rule in G078, and a filter of -10 gives the same key. With the defaults (PSI 100,
            // streak 0 under key 0) no PsiBelow threshold up to 100 is met and no streak condition
            // is met.
            return new GuardContext
            {
                Psi = psi,
                StreakByMinLoss = new Dictionary<double, int> { { Math.Abs(filter), streak } },
            };
        }

        /// <summary>
        /// Judge changes the rule's latch state, so two calls on the same rule are two judgings in
        /// a row. G058 and G078 rely on the second call returning false while nothing has changed.
        /// </summary>
        private static bool Judge(GuardRule rule, GuardContext ctx)
        {
            bool latestLogicMet;
            // Only the returned fire decision is used. The out value is discarded.
            return rule.JudgeLevels(ctx, out latestLogicMet);
        }

        // =========================================================
        // G001-G012: Condition predicates
        // =========================================================

        private static void G001_PsiBelow_Fires()
        {
            Title("G001 — PsiBelow fires when PSI < threshold");
            var w = NewWorld("g001");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80));
            // Tick's first argument is the PSI fed to the engine. 79 is below 80, and G002 covers
            // the equal case.
            w.Tick(79);
            Assert("G001 fires at PSI=79 threshold=80", w.Notified(rule) == 1);
        }

        private static void G002_PsiBelow_Silent()
        {
            Title("G002 — PsiBelow silent when PSI == threshold (boundary)");
            var w = NewWorld("g002");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80));
            // 80 is not less than 80, so PsiBelow uses a strict comparison and the boundary value
            // stays silent.
            w.Tick(80);
            Assert("G002 silent at PSI=80 threshold=80 (strict less-than)", w.Notified(rule) == 0);
        }

        private static void G003_ConsecutiveLosses_Fires()
        {
            Title("G003 — ConsecutiveLossesAtLeast fires when streak >= threshold");
            // Real trades through the book.
            var w = NewWorld("g003");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 3));
            // Three -10 trades under the default filter of 0 give a streak of 3, which meets the
            // threshold of 3. The count of exactly 1 also shows the first two trades did not fire.
            w.Trade(-10); w.Trade(-10); w.Trade(-10);
            Assert("G003 fires at streak=3 threshold=3 (three real losing trades)", w.Notified(rule) == 1);
        }

        private static void G004_ConsecutiveLosses_Silent()
        {
            Title("G004 — ConsecutiveLossesAtLeast silent when streak < threshold");
            var w = NewWorld("g004");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 3));
            // Two losses leave the streak at 2, one short of the threshold, so nothing fires.
            w.Trade(-10); w.Trade(-10);
            Assert("G004 silent at streak=2 threshold=3", w.Notified(rule) == 0);
        }

        private static void G005_SessionPnlBelow_Fires()
        {
            Title("G005 — SessionPnlBelow fires when today's P&L < −threshold");
            // SessionPnl is today's P&L from the book.
            var w = NewWorld("g005");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.SessionPnlBelow, 500));
            // SessionPnlBelow takes a positive threshold and compares today's P&L with its
            // negative. -501 is below -500 and fires; G006's -500 is equal and does not.
            w.Trade(-501);
            Assert("G005 fires at today's P&L=-501 threshold=500", w.Notified(rule) == 1);
        }

        private static void G006_SessionPnlBelow_Silent()
        {
            Title("G006 — SessionPnlBelow silent at exactly −threshold");
            var w = NewWorld("g006");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.SessionPnlBelow, 500));
            // -500 equals -threshold. The strict comparison keeps the rule silent.
            w.Trade(-500);
            Assert("G006 silent at today's P&L=-500 threshold=500 (strict)", w.Notified(rule) == 0);
        }

        private static void G007_SessionMinutesOver_Fires()
        {
            Title("G007 — SessionMinutesOver fires when minutes since the first trade opened > threshold");
            var w = NewWorld("g007");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.SessionMinutesOver, 60));
            // This opening fill on account A starts the session time that SessionMinutesOver
            // measures. Without it there is no first trade to count from.
            w.Fill("A", 1, 1, 100, "o1");
            // Advance moves the world clock by minutes. The tick after it gives the engine a
            // judging step at the new time.
            w.Advance(61);
            w.Tick(100);
            Assert("G007 fires at 61 min threshold=60", w.Notified(rule) == 1);
        }

        private static void G008_SessionMinutesOver_Silent()
        {
            Title("G008 — SessionMinutesOver silent at exactly threshold");
            var w = NewWorld("g008");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.SessionMinutesOver, 60));
            w.Fill("A", 1, 1, 100, "o1");
            // At exactly 60 minutes the elapsed time is not greater than 60, so G007's 61 is the
            // first value that fires.
            w.Advance(60);
            w.Tick(100);
            Assert("G008 silent at 60 min threshold=60 (strict greater-than)", w.Notified(rule) == 0);
        }

        private static void G009_UnrealizedPnlBelow_Fires()
        {
            Title("G009 — UnrealizedPnlBelow fires when the open trade's floating P&L < −threshold");
            var w = NewWorld("g009");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.UnrealizedPnlBelow, 200));
            w.Fill("A", 1, 1, 100, "o1");
            // Here Tick also carries account A's floating P&L of -201, which is below -200. The
            // trade is still open, so this is the only loss figure in play.
            w.Tick(100, "A", -201);
            Assert("G009 fires at unrealizedPnl=-201 threshold=200", w.Notified(rule) == 1);
        }

        private static void G010_UnrealizedPnlBelow_Silent()
        {
            Title("G010 — UnrealizedPnlBelow silent when unrealized >= −threshold");
            var w = NewWorld("g010");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.UnrealizedPnlBelow, 200));
            w.Fill("A", 1, 1, 100, "o1");
            // -200 equals -threshold, so the strict comparison keeps the rule silent.
            w.Tick(100, "A", -200);
            Assert("G010 silent at unrealizedPnl=-200 threshold=200", w.Notified(rule) == 0);
        }

        private static void G011_SingleTradeLoss_Fires()
        {
            Title("G011 — SingleTradeLossExceeds fires when a trade ends with a loss > threshold (event, per decision)");
            var w = NewWorld("g011");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.SingleTradeLossExceeds, 100));
            w.Fill("A", 1, 1, 100, "o1");
            // While the trade is open it has no final result, so a trade-end condition cannot be
            // met yet.
            Assert("G011 silent while the trade is still open", w.Notified(rule) == 0);
            // Moving the clock 30 seconds gives the closing fill a later time than the opening
            // one.
            w.Clock.UtcNow = w.Clock.UtcNow.AddSeconds(30);
            // According to the check's label, this closing fill ends the trade at -101, which is
            // past the threshold of 100. The rule fires at the close, not before.
            w.Fill("A", -1, 1, -1.0, "o1x");
            Assert("G011 fires at the close of a -101 trade (threshold 100)", w.Notified(rule) == 1);
        }

        private static void G012_SingleTradeLoss_Silent()
        {
            Title("G012 — SingleTradeLossExceeds silent on a win or a small loss");
            var w = NewWorld("g012");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.SingleTradeLossExceeds, 100));
            // Each trade is judged on its own. The +50 win is silent, and the later -99 alone
            // stays under 100, so the count stays at 0 across both.
            w.Trade(50);
            Assert("G012 silent on win (+50)", w.Notified(rule) == 0);
            w.Trade(-99);
            Assert("G012 silent on small loss (-99 threshold=100)", w.Notified(rule) == 0);
        }

        // =========================================================
        // G013-G020: Edge-trigger + cooldown latch
        // =========================================================

        private static void G013_EdgeTrigger_FiresOnce_WhileConditionPersists()
        {
            Title("G013 — Edge-trigger: fires exactly once while condition is continuously true");
            var w = NewWorld("g013");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80));
            // The count is read after each tick. All three equal to 1 means the rule fired on the
            // first tick only, while PSI stayed at 70.
            w.Tick(70);
            int first = w.Notified(rule);
            w.Tick(70);
            int second = w.Notified(rule);
            w.Tick(70);
            int third = w.Notified(rule);
            Assert("G013 first step fires", first == 1);
            Assert("G013 second step silent (still true)", second == 1);
            Assert("G013 third step silent", third == 1);
        }

        private static void G014_EdgeTrigger_RearmAfterConditionClears()
        {
            Title("G014 — Edge-trigger: re-arms after condition goes false then true again");
            var w = NewWorld("g014");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80));
            // PSI 70 crosses, 90 clears because it is not below 80, and 70 crosses again. That
            // makes two entries and two fires.
            w.Tick(70); w.Tick(90); w.Tick(70);
            Assert("G014 re-fires after condition clears and re-enters", w.Notified(rule) == 2);
        }

        private static void G015_Latch_SuppressesImmediateRefire()
        {
            Title("G015 — a still-true condition does not re-fire (the latch holds it; CooldownMinutes=10 is not read)");
            var w = NewWorld("g015");
            // A 10-minute cooldown is set but no clock moves. The second tick's silence comes from
            // the latch, since the condition never cleared.
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80, cooldownMin: 10));
            w.Tick(70);
            int fired1 = w.Notified(rule);
            w.Tick(70);
            int fired2 = w.Notified(rule);
            Assert("G015 first fires", fired1 == 1);
            Assert("G015 second suppressed (latched)", fired2 == 1);
        }

        private static void G016_EdgeTrigger_NoRefireWhileStillTrue()
        {
            Title("G016 — Edge-trigger: a still-true condition does NOT re-fire, however long ago it fired");
            var w = NewWorld("g016");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80, cooldownMin: 10));
            w.Tick(70);
            int fired1 = w.Notified(rule);
            // Eleven minutes is past the configured cooldown, so a time-based re-arm would fire
            // here. The count staying at 1 shows only a clear re-arms the rule.
            w.Advance(11);
            w.Tick(70);
            w.Tick(70);
            Assert("G016 fires once at episode start", fired1 == 1);
            Assert("G016 no re-fire while condition stays true", w.Notified(rule) == 1);
            // PSI 90 clears the condition and 70 meets it again, so the second fire comes from the
            // edge, not from the time that passed.
            w.Tick(90); w.Tick(70);                                 // a genuine clear + re-cross
            Assert("G016 re-fires once after a genuine clear + re-cross", w.Notified(rule) == 2);
        }

        private static void G017_CooldownZero_EdgeTriggerOnly()
        {
            Title("G017 — CooldownMinutes=0 uses edge-trigger: fires once per condition entry");
            var w = NewWorld("g017");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80, cooldownMin: 0));
            // Five ticks at PSI 70 without any clear. One fire in total shows that a zero cooldown
            // adds no repeats.
            for (int i = 0; i < 5; i++) w.Tick(70);
            Assert("G017 fires exactly once across 5 continuous-true steps", w.Notified(rule) == 1);
        }

        private static void G018_CooldownZero_RearmAfterConditionClears()
        {
            Title("G018 — CooldownMinutes=0 can fire again after condition clears");
            var w = NewWorld("g018");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80, cooldownMin: 0));
            w.Tick(70);
            w.Tick(90);
            w.Tick(70);
            Assert("G018 re-fires (CooldownMinutes=0) after condition clears", w.Notified(rule) == 2);
        }

        private static void G019_Disabled_NeverFires()
        {
            Title("G019 — Disabled rule never fires");
            var w = NewWorld("g019");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80);
            // Enabled is turned off before the rule is added to the world. Even PSI 1, which is
            // far below the threshold, leaves it silent.
            rule.Enabled = false;
            w.Add(rule);
            w.Tick(1);
            Assert("G019 disabled rule silent even at PSI=1", w.Fired(rule) == 0);
        }

        private static void G020_NoConditions_NeverFires()
        {
            Title("G020 — Rule with no conditions never fires");
            var w = NewWorld("g020");
            // A rule with an empty Conditions list. Neither a PSI of 1 nor a -500 trade can make
            // it fire.
            var rule = w.Add(new GuardRule { Name = "Empty", Action = GuardActionType.Toast });
            w.Tick(1);
            w.Trade(-500);
            Assert("G020 empty conditions always silent", w.Fired(rule) == 0);
        }

        // =========================================================
        // G021-G027: Grace/confirmation flow removed
        // =========================================================

        // ConfirmationSeconds is REMOVED. Pause/Acknowledge/Disconnect fire
        // immediately like Toast — there is no dwell. These tests PROVE the removal
        // (a pause with a 90s confirm STILL fires on the first step), so the old
        // behaviour cannot silently return.

        private static void G021_GraceRemoved_PauseFiresImmediately()
        {
            Title("G021 — TradingPause fires immediately despite ConfirmationSeconds (grace removed)");
            var w = NewWorld("g021");
            // ConfirmationSeconds is 90 and the clock is never advanced. A fire and a lock on this
            // single tick show there is no waiting period.
            var rule = w.Add(MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 80, confirmationSec: 90));
            w.Tick(70);
            Assert("G021 TradingPause fires on the first step despite ConfirmationSeconds=90",
                w.Fired(rule) == 1);
            Assert("G021 its lock is in force at once", w.HoldOf(rule) != null);
        }

        private static void G022_GraceRemoved_DisconnectFiresImmediately()
        {
            Title("G022 — Disconnect fires immediately despite ConfirmationSeconds (grace removed)");
            var w = NewWorld("g022");
            // PauseMode is left at MakeRule's default, CancelOrders, yet the check expects the
            // hold's Mode to be Disconnect. So the Disconnect action sets the mode of its lock.
            var rule = w.Add(MakeRule(GuardActionType.Disconnect,
                GuardConditionType.PsiBelow, 80, confirmationSec: 90));
            w.Tick(70);
            var h = w.HoldOf(rule);
            Assert("G022 Disconnect fires on the first step despite ConfirmationSeconds=90",
                w.Fired(rule) == 1 && h != null && h.Mode == PauseModeType.Disconnect);
        }

        private static void G023_Confirmation_ResetWhenConditionClears()
        {
            Title("G023 — the latch clears when the condition decisively clears (the FirstMetUtc anchor is gone)");
            var w = NewWorld("g023");
            var rule = w.Add(MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 80, confirmationSec: 10));
            w.Tick(70);
            // WasConditionMet is the rule's latch, read directly. It is set by the firing tick and
            // cleared by the tick at 90, with no time passing in between.
            Assert("G023 latched while the condition is met", rule.WasConditionMet);
            w.Tick(90);
            Assert("G023 latch cleared when condition goes false", !rule.WasConditionMet);
        }

        private static void G024_Confirmation_NotUsedForToast()
        {
            Title("G024 — Toast fires immediately regardless of ConfirmationSeconds");
            var w = NewWorld("g024");
            var rule = w.Add(MakeRule(GuardActionType.Toast,
                GuardConditionType.PsiBelow, 80, confirmationSec: 30));
            // A Toast with a 30-second confirmation still notifies on its first tick.
            w.Tick(70);
            Assert("G024 Toast fires immediately (ignores ConfirmationSeconds)",
                w.Notified(rule) == 1);
        }

        private static void G025_Confirmation_NotUsedForAcknowledge()
        {
            Title("G025 — Acknowledge fires immediately regardless of ConfirmationSeconds");
            var w = NewWorld("g025");
            var rule = w.Add(MakeRule(GuardActionType.Acknowledge,
                GuardConditionType.PsiBelow, 80, confirmationSec: 30));
            // Acknowledged is the world's count for this action, and it reaches 1 on the first
            // tick.
            w.Tick(70);
            Assert("G025 Acknowledge fires immediately (ignores ConfirmationSeconds)",
                w.Acknowledged(rule) == 1);
        }

        private static void G026_Confirmation_ZeroFiresImmediately()
        {
            Title("G026 — TradingPause with ConfirmationSeconds=0 fires immediately");
            var w = NewWorld("g026");
            var rule = w.Add(MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 80, confirmationSec: 0));
            // A zero confirmation gives the same result as the nonzero cases above: a fire and a
            // lock on the first tick.
            w.Tick(70);
            Assert("G026 TradingPause fires immediately when ConfirmationSeconds=0",
                w.Fired(rule) == 1 && w.HoldOf(rule) != null);
        }

        // CooldownMinutes is not read: a genuine clear and re-cross re-fires, and the re-fire
        // extends the rule's one lock rather than stacking a second.
        private static void G027_CooldownNotRead_RefireExtendsLock()
        {
            Title("G027 — CooldownMinutes is not read: a genuine re-cross re-fires; the re-fire extends the one lock");
            var w = NewWorld("g027");
            var rule = w.Add(MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                cooldownMin: 10, pauseDuration: 5));
            // A 5-minute pause is placed. One minute later, still well inside it, the rule clears
            // at 90 and meets its condition again at 70.
            w.Tick(70);
            Assert("G027 first step fires", w.Fired(rule) == 1);
            w.Advance(1);
            w.Tick(90);                                             // genuine clear
            w.Tick(70);                                             // genuine re-cross
            Assert("G027 a re-cross within CooldownMinutes=10 re-fires (not read)", w.Fired(rule) == 2);
            // RuleIds lets one hold name several rules. Exactly one hold naming this rule after
            // two fires means the second fire extended the running lock instead of adding another.
            Assert("G027 still exactly one lock for the rule (extended, not stacked)",
                w.Engine.ActiveHolds.Count(h => h.RuleIds.Contains(rule.Id)) == 1);
        }

        // =========================================================
        // G028-G032: Multiple concurrent holds
        // =========================================================

        // A running pause no longer gates anything: the pausing rule does NOT fire a second
        // time (latched), but judging of every other rule continues.
        private static void G028_RunningPause_DoesNotStopJudging()
        {
            Title("G028 — a running pause does NOT stop judging; the pausing rule does not fire again");
            var w = NewWorld("g028");
            var toastRule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80));
            var tradingRule = w.Add(MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 90));
            // The thresholds are chosen so that PSI 85 meets only the pause rule's 90 and not the
            // toast's 80. The two rules can then be told apart.
            w.Tick(85);                                                 // only trading-pause triggers
            Assert("G028 pause activated", w.Fired(tradingRule) == 1);
            Assert("G028 pause hold active after the step", w.HoldOf(tradingRule) != null);
            // PSI 70 now meets both rules. The toast fires for the first time while the pause
            // holds, and the pause rule, met all along, stays latched.
            w.Tick(70);
            Assert("G028 toast still fires while the pause is running (judging never skipped)", w.Notified(toastRule) == 1);
            Assert("G028 the pause rule does not fire a second time (latched)", w.Fired(tradingRule) == 1);
        }

        private static void G029_SimultaneousRules_AllFire()
        {
            Title("G029 — When multiple rules fire, all fire (each is independent)");
            var w = NewWorld("g029");
            // Toast (Info tier) and RiskAlert (Info tier) — both fire; neither preempts the other.
            w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80));
            // PSI 70 meets both 80 and 85. Steps lists the engine steps, and exactly one of them
            // must carry two fired entries.
            w.Add(MakeRule(GuardActionType.RiskAlert, GuardConditionType.PsiBelow, 85));
            w.Tick(70);
            // Both should fire (neither preempts the other)
            Assert("G029 both rules fire in one step", w.Steps.Count(step => step.Fired.Count == 2) == 1);
        }

        private static void G030_MasterEnabled_False_NeverFires()
        {
            Title("G030 — MasterEnabled=false suppresses all rule judging");
            var w = NewWorld("g030");
            // The master switch is turned off before the rule exists. Even PSI 1 then produces no
            // fired entries on any step.
            w.SetMaster(false);
            w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80));
            w.Tick(1);
            Assert("G030 no rule fires when MasterEnabled=false", w.Steps.Sum(step => step.Fired.Count) == 0);
        }

        private static void G031_MultipleRules_LowerPriorityAlsoFires()
        {
            Title("G031 — Two rules with different conditions both fire independently");
            var w = NewWorld("g031");
            var psiRule    = w.Add(MakeRule(GuardActionType.Toast,
                GuardConditionType.PsiBelow, 80));
            var lossRule   = w.Add(MakeRule(GuardActionType.Toast,
                GuardConditionType.ConsecutiveLossesAtLeast, 2));
            // Streak 2 with PSI 70 — both rules should fire
            w.Trade(-10); w.Trade(-10);
            w.Tick(70);
            Assert("G031 both independent rules fire", w.Notified(psiRule) == 1 && w.Notified(lossRule) == 1);
        }

        private static void G032_PauseToastRiskAlert_AllFireOnce()
        {
            Title("G032 — pause + toast + risk alert met together: all three fire once; nothing repeats while latched");
            var w = NewWorld("g032");
            var pauseRule = w.Add(MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 90, pauseDuration: 15));
            var toastRule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80));
            var riskRule  = w.Add(MakeRule(GuardActionType.RiskAlert, GuardConditionType.PsiBelow, 85));
            // PSI 50 meets all three thresholds (90, 80 and 85) in one step. A pause, a toast and
            // a risk alert fire together.
            w.Tick(50);
            Assert("G032 all three rules fire in the same step",
                w.Fired(pauseRule) == 1 && w.Notified(toastRule) == 1 && w.Fired(riskRule) == 1);
            // While the conditions stay true, nothing repeats.
            int before = w.Steps.Sum(step => step.Fired.Count);
            w.Tick(50);
            Assert("G032 zero repeat fires while the conditions stay met",
                w.Steps.Sum(step => step.Fired.Count) == before);
        }

        // =========================================================
        // G033-G037: Pause / lock state machine
        // =========================================================

        private static void G033_Pause_LockInForce_AfterActivation()
        {
            Title("G033 — the pause's lock is in force immediately after TradingPause fires");
            var w = NewWorld("g033");
            var rule = w.Add(MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 80, pauseDuration: 15));
            w.Tick(70);
            var h = w.HoldOf(rule);
            Assert("G033 lock in force immediately after the step", h != null);
            // Remaining time is measured on the world clock. More than 14 of the 15 minutes left
            // shows the pause counts from the firing tick, and a missing hold gives 0, so the
            // check fails.
            AssertGreater("G033 lock remaining > 14 min", h != null ? (h.UntilUtc - w.Clock.UtcNow).TotalMinutes : 0, 14.0);
        }

        private static void G034_Pause_Tick_ExpiresAtDuration()
        {
            Title("G034 — After the pause end-time passes, the lock is gone");
            var w = NewWorld("g034");
            var rule = w.Add(MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 80, pauseDuration: 1));
            w.Tick(70);
            // Two minutes pass the 1-minute pause. The tick after it is the step on which expiry
            // is checked.
            w.Advance(2);
            w.Tick(70);
            Assert("G034 no lock after the pause end-time passes", w.HoldOf(rule) == null);
        }

        private static void G035_Pause_Tick_ReleaseReportedOnce()
        {
            Title("G035 — the release reaches the host exactly once when the pause expires on the tick");
            var w = NewWorld("g035");
            var rule = w.Add(MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 80, pauseDuration: 1));
            w.Tick(70);
            w.Advance(2);
            w.Tick(70);   // expiry fires here
            // By now nothing is held, and the condition is still met at 70. Released stays at 1
            // because the latch keeps the rule from locking again.
            w.Tick(70);   // should not release again (nothing is held)
            Assert("G035 the release is reported exactly once", w.Released(rule) == 1);
        }

        private static void G036_Pause_ForceReset_ClearsImmediately()
        {
            Title("G036 — ForceReset ends the active pause immediately");
            var w = NewWorld("g036");
            var rule = w.Add(MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 80, pauseDuration: 60));
            w.Tick(70);
            Assert("G036 setup: pause is active", w.HoldOf(rule) != null);
            // ForceReset ends a 60-minute pause with no clock movement. The hold is gone at once.
            w.ForceReset();
            Assert("G036 no lock after ForceReset", w.HoldOf(rule) == null);
        }

        private static void G037_Pause_ForceReset_EndsForGood()
        {
            Title("G037 — ForceReset ends the lock once and for good (persisted; a restart does not resurrect it)");
            var w = NewWorld("g037");
            var rule = w.Add(MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 80, pauseDuration: 60));
            w.Tick(70);
            w.ForceReset();
            // The second ForceReset has nothing left to end. The checks that follow must see the
            // same state as after one reset.
            w.ForceReset();    // second call must not do anything
            Assert("G037 guard_state.json no longer holds the lock after ForceReset", !w.StateHasHold(rule));
            // Restart reloads the engine from the world folder. A lock still listed in
            // guard_state.json would come back here.
            w.Restart();
            Assert("G037 a restart does not bring the ended lock back", w.HoldOf(rule) == null);
        }

        // G038-G043: Persistence (holds round-trip through guard_state.json, by rule id)

        private static void G038_Persistence_SaveAndRestoreActiveFile()
        {
            Title("G038 — the lock is written to guard_state.json (by rule id) and restored on restart");
            var w = NewWorld("g038");
            var rule = MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 80, pauseDuration: 30);
            rule.Name = "G038Rule";
            w.Add(rule);
            w.Tick(70);
            // The end time is taken before the restart. DateTime.MinValue as a fallback makes the
            // later equality check fail if no hold was placed.
            DateTime expires = w.HoldOf(rule) != null ? w.HoldOf(rule).UntilUtc : DateTime.MinValue;
            Assert("G038 guard_state.json holds the lock by rule id", w.StateHasHold(rule));
            w.Restart();
            var after = w.HoldOf(rule);
            Assert("G038 the lock is in force on the restarted engine", after != null);
            // The restored end must equal the saved one exactly. The restart must neither restart
            // nor shift the 30-minute window.
            Assert("G038 restored end time is identical", after != null && after.UntilUtc == expires);
        }

        private static void G039_Persistence_NoFileWhenNoPause()
        {
            Title("G039 — no lock is persisted when no pause is active; the 1.5.8 pause file is never written");
            var w = NewWorld("g039");
            // No rule is added, so PSI 50 cannot lock anything. Passing null rather than a rule
            // checks for any lock at all, as the label says.
            w.Tick(50);
            Assert("G039 guard_state.json holds no lock", !w.StateHasHold(null));
            Assert("G039 guard_pause_state.dat (1.5.8) is not written", !File.Exists(w.LegacyPausePath));
        }

        private static void G040_Persistence_ExpiredFileDeletedOnRestore()
        {
            Title("G040 — first start after the upgrade: an expired 1.5.8 pause file is deleted, a live one migrates by name → id");
            var w = NewWorld("g040");
            string file = w.LegacyPausePath;
            DateTime pastUntil = w.Clock.UtcNow.AddMinutes(-1).ToLocalTime();
            // Writes the older pause file by hand: an end time in round-trip "o" format, converted
            // to local time, then '|' and a rule name. This end is one minute in the past, so it
            // has already expired.
            File.WriteAllText(file, pastUntil.ToString("o") + "|StaleRule");
            w.Restart();
            Assert("G040 an expired 1.5.8 pause restores no lock", w.Engine.ActiveHolds.Count == 0);
            Assert("G040 expired file deleted on restore", !File.Exists(w.LegacyPausePath));

            // The second half adds a rule whose name matches the one written into the file. Only
            // the name links the older file's pause to this rule's id.
            var rule = MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80, pauseDuration: 30);
            rule.Name = "G040Rule";
            w.Add(rule);
            string file2 = w.LegacyPausePath;
            // Twenty minutes ahead, so the pause is still live at restart. The restored hold must
            // belong to the rule, and the file must be gone.
            DateTime futureUntil = w.Clock.UtcNow.AddMinutes(20).ToLocalTime();
            File.WriteAllText(file2, futureUntil.ToString("o") + "|G040Rule");
            w.Restart();
            Assert("G040 a live 1.5.8 pause is migrated onto the rule's id and the old file is gone",
                w.HoldOf(rule) != null && !File.Exists(w.LegacyPausePath));
        }

        private static void G041_Persistence_ForceResetRemovesLock()
        {
            Title("G041 — ForceReset removes the lock from guard_state.json");
            var w = NewWorld("g041");
            var rule = MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 80, pauseDuration: 30);
            w.Add(rule);
            w.Tick(70);
            Assert("G041 setup: the lock is persisted", w.StateHasHold(rule));
            w.ForceReset();
            // ForceReset also rewrites the saved state, not only the engine's in-memory holds.
            Assert("G041 the lock is gone from guard_state.json after ForceReset", !w.StateHasHold(rule));
        }

        private static void G042_Persistence_NaturalExpiryRemovesLock()
        {
            Title("G042 — Natural expiry on the tick removes the lock from guard_state.json");
            var w = NewWorld("g042");
            var rule = MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 80, pauseDuration: 1);
            w.Add(rule);
            w.Tick(70);
            Assert("G042 setup: the lock is persisted", w.StateHasHold(rule));
            // Two minutes pass the 1-minute pause, and the next tick expires it. The saved state
            // must lose the lock on that tick without any reset.
            w.Advance(2);
            w.Tick(70);
            Assert("G042 the lock is gone from guard_state.json after natural expiry", !w.StateHasHold(rule));
        }

        private static void G043_Persistence_RestoredPauseIsActive()
        {
            Title("G043 — a lock restored after a restart still locks; other rules are still judged");
            var w = NewWorld("g043");
            var rule = w.Add(MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 80, pauseDuration: 60));
            w.Tick(70);                        // lock placed, file written
            w.Restart();                       // fresh engine restores the lock
            Assert("G043 the pause is restored on the new engine instance", w.HoldOf(rule) != null);
            // Add a Toast rule to verify it would fire on the restored engine
            var toast = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80));
            w.Tick(70);
            Assert("G043 a rule added after the restart is judged during the restored pause",
                w.Notified(toast) == 1);
            // The pause rule's count still being 1 means the tick at 70 after the restart did not
            // fire it again, although its condition stayed met.
            Assert("G043 the restored pause rule does not fire again (latch survived the restart)",
                w.Fired(rule) == 1);
        }

        // G044-G048: MinLossUsdForStreak filter

        private static void G044_MinLoss_SmallLossNotCounted()
        {
            Title("G044 — Small losses below MinLossUsdForStreak do not count toward streak");
            var w = NewWorld("g044");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 2);
            rule.MinLossUsdForStreak = 50.0;
            w.Add(rule);
            // -20 is below the $50 threshold, so it does not qualify and does not fire on that trade
            w.Trade(-20);
            w.Trade(-60);
            Assert("G044 does not fire: one loss above $50 < threshold=2", w.Notified(rule) == 0);
        }

        private static void G045_MinLoss_LargeLossCounted()
        {
            Title("G045 — Losses above MinLossUsdForStreak ARE counted");
            var w = NewWorld("g045");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 2);
            rule.MinLossUsdForStreak = 50.0;
            w.Add(rule);
            // Both losses reach the $50 filter, giving a qualified streak of 2, which meets the
            // threshold.
            w.Trade(-60); w.Trade(-70);
            Assert("G045 fires: two losses above $50 >= threshold=2", w.Notified(rule) == 1);
        }

        private static void G046_MinLoss_ZeroThreshold_AllLossesCounted()
        {
            Title("G046 — MinLossUsdForStreak=0 counts every loss");
            var w = NewWorld("g046");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 2);
            rule.MinLossUsdForStreak = 0.0;
            w.Add(rule);
            // With a filter of 0, even two $5 losses count, so the streak reaches 2.
            w.Trade(-5); w.Trade(-5);
            Assert("G046 fires on two small losses (MinLossUsd=0)", w.Notified(rule) == 1);
        }

        private static void G047_MinLoss_WinClearsFilteredStreak()
        {
            Title("G047 — losses below the filter neither count nor clear; a win clears the filtered streak");
            var w = NewWorld("g047");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 1);
            rule.MinLossUsdForStreak = 100.0;
            w.Add(rule);
            // 5 small losses do not qualify and do not clear the qualified streak (which is 0).
            for (int i = 0; i < 5; i++) w.Trade(-50);
            Assert("G047 silent: 5 losses but 0 above the $100 filter", w.Notified(rule) == 0);
            // A qualifying loss starts a streak of 1; a win resets it.
            w.Trade(-150); w.Trade(10);
            Assert("G047 a win clears the filtered streak (streak 0 after the win)",
                w.Book.StreakAbove(100.0) == 0 && w.Notified(rule) == 1);
        }

        private static void G048_MinLoss_MixedLossesAboveAndBelow()
        {
            Title("G048 — Mixed losses: only those above threshold are in qualified count");
            var w = NewWorld("g048");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 3);
            rule.MinLossUsdForStreak = 50.0;
            w.Add(rule);
            // Worked: -60 makes the streak 1, -10 neither counts nor breaks it, and -70 makes it
            // 2.
            w.Trade(-60); w.Trade(-10); w.Trade(-70);  // qualified: 60, 70; 10 unqualified → streak=2
            Assert("G048 does not fire with only 2 qualified losses (threshold=3)", w.Notified(rule) == 0);
            // -80 is the third qualifying loss, so the streak of 3 meets the threshold.
            w.Trade(-80); // third qualified loss → streak=3
            Assert("G048 fires with 3 qualified losses (threshold=3)", w.Notified(rule) == 1);
        }

        // G049-G053: Gate conditions

        private static void G049_MasterDisabled_NeverFires()
        {
            Title("G049 — GuardEngine.MasterEnabled=false blocks all rules");
            var w = NewWorld("g049");
            w.SetMaster(false);
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 100));
            // PSI 1 meets a PsiBelow(100) condition, and a loss follows. With master off, the
            // Fired count of 0 covers every kind of action.
            w.Tick(1);  // PSI is 1, would normally trigger
            w.Trade(-50);
            Assert("G049 no trigger when master disabled", w.Fired(rule) == 0);
        }

        private static void G050_RuleDisabled_NeverFires()
        {
            Title("G050 — Individual rule Enabled=false is silent even with condition met");
            var w = NewWorld("g050");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 100);
            rule.Enabled = false;
            w.Add(rule);
            // The threshold of 100 is met at PSI 1. The rule's own Enabled=false keeps it silent
            // while master stays on.
            w.Tick(1);
            Assert("G050 disabled rule never fires", w.Fired(rule) == 0);
        }

        private static void G051_EmptyConditions_NeverFires()
        {
            Title("G051 — Rule with zero conditions never fires");
            var w = NewWorld("g051");
            w.Add(new GuardRule { Name = "EmptyRule", Action = GuardActionType.Toast });
            w.Tick(1);
            // No rule reference is kept, so the check sums every fired entry on every step.
            Assert("G051 empty-condition rule never fires", w.Steps.Sum(step => step.Fired.Count) == 0);
        }

        private static void G052_MasterEnabled_Toggle_WorksCorrectly()
        {
            Title("G052 — MasterEnabled can be toggled; rules fire only when enabled");
            var w = NewWorld("g052");
            w.SetMaster(false);
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80));
            w.Tick(70);
            w.SetMaster(true);
            // PSI stays at 70 on both ticks, yet the rule fires on the second one. So the tick
            // taken with master off did not latch it.
            w.Tick(70);
            Assert("G052 rule fires only after MasterEnabled toggled true", w.Notified(rule) == 1);
        }

        private static void G053_ZeroPsiThreshold_NeverFires()
        {
            Title("G053 — PsiBelow=0 is always false (PSI never goes below 0)");
            // PSI is clamped to [0, 100], so Threshold=0 should never fire on PsiBelow
            var w = NewWorld("g053");
            var rule = w.Add(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 0));
            // PSI 0 is not less than 0. With PSI kept within 0 to 100, a PsiBelow threshold of 0
            // can never be met.
            w.Tick(0);   // PSI=0, not less than 0
            Assert("G053 PsiBelow(0) silent at PSI=0 (strict less-than)", w.Notified(rule) == 0);
        }

        // G054-G058: Condition logic ALL vs ANY

        private static void G054_AllLogic_BothMust_Fires()
        {
            Title("G054 — ALL logic: fires when every condition is met");
            var rule = new GuardRule
            {
                Name = "AllLogicRule", Action = GuardActionType.Toast,
                Logic = GuardConditionLogic.All,
                Conditions =
                {
                    new GuardCondition { Type = GuardConditionType.PsiBelow, Threshold = 80 },
                    new GuardCondition { Type = GuardConditionType.ConsecutiveLossesAtLeast, Threshold = 2 },
                }
            };
            // ALL: 70 < 80 and a streak of 2 ≥ 2, so both conditions hold and the rule fires.
            bool fired = Judge(rule, Levels(psi: 70, streak: 2));
            Assert("G054 ALL: both met → fires", fired);
        }

        private static void G055_AllLogic_OnlyOneMet_Silent()
        {
            Title("G055 — ALL logic: silent when only one of two conditions is met");
            var rule = new GuardRule
            {
                Name = "AllLogicRule2", Action = GuardActionType.Toast,
                Logic = GuardConditionLogic.All,
                Conditions =
                {
                    new GuardCondition { Type = GuardConditionType.PsiBelow, Threshold = 80 },
                    new GuardCondition { Type = GuardConditionType.ConsecutiveLossesAtLeast, Threshold = 3 },
                }
            };
            // A streak of 2 is below 3, so ALL fails even though the PSI condition holds.
            bool fired = Judge(rule, Levels(psi: 70, streak: 2));
            Assert("G055 ALL: only PSI met, losses not → silent", !fired);
        }

        private static void G056_AnyLogic_OneMet_Fires()
        {
            Title("G056 — ANY logic: fires when at least one condition is met");
            var rule = new GuardRule
            {
                Name = "AnyLogicRule", Action = GuardActionType.Toast,
                Logic = GuardConditionLogic.Any,
                Conditions =
                {
                    new GuardCondition { Type = GuardConditionType.PsiBelow, Threshold = 80 },
                    new GuardCondition { Type = GuardConditionType.ConsecutiveLossesAtLeast, Threshold = 5 },
                }
            };
            // ANY: PSI 70 meets its condition while a streak of 2 does not reach 5. One match is
            // enough.
            bool fired = Judge(rule, Levels(psi: 70, streak: 2));
            Assert("G056 ANY: only PSI met → fires", fired);
        }

        private static void G057_AnyLogic_NeitherMet_Silent()
        {
            Title("G057 — ANY logic: silent when no condition is met");
            var rule = new GuardRule
            {
                Name = "AnyLogicRule2", Action = GuardActionType.Toast,
                Logic = GuardConditionLogic.Any,
                Conditions =
                {
                    new GuardCondition { Type = GuardConditionType.PsiBelow, Threshold = 80 },
                    new GuardCondition { Type = GuardConditionType.ConsecutiveLossesAtLeast, Threshold = 5 },
                }
            };
            // PSI 90 is not below 80 and a streak of 3 is below 5. ANY has nothing to fire on.
            bool fired = Judge(rule, Levels(psi: 90, streak: 3));
            Assert("G057 ANY: neither met → silent", !fired);
        }

        private static void G058_AnyLogic_BothMet_FiresOnce()
        {
            Title("G058 — ANY logic: fires exactly once even when both conditions are met");
            var rule = new GuardRule
            {
                Name = "AnyBothMet", Action = GuardActionType.Toast,
                Logic = GuardConditionLogic.Any,
            };
            // Adding conditions after construction has the same effect as the initializer form
            // used in the other ALL/ANY tests.
            rule.Conditions.Add(new GuardCondition { Type = GuardConditionType.PsiBelow, Threshold = 80 });
            rule.Conditions.Add(new GuardCondition { Type = GuardConditionType.ConsecutiveLossesAtLeast, Threshold = 2 });

            bool fired = Judge(rule, Levels(psi: 70, streak: 3));
            Assert("G058 ANY with both met fires once (not twice)", fired);
            // The second call uses the same levels. The first call latched the rule, so it returns
            // false. Both conditions being met still gives a single fire decision.
            bool suppressed = Judge(rule, Levels(psi: 70, streak: 3));
            Assert("G058 second judge suppressed by latch", !suppressed);
        }

        // G059-G062: RiskAlertActive persistence

        private static void G059_RiskAlert_FlagOnWhenConditionMet()
        {
            Title("G059 — RiskAlert: RiskAlertActive flag set when condition met");
            var w = NewWorld("g059");
            var rule = w.Add(MakeRule(GuardActionType.RiskAlert, GuardConditionType.PsiBelow, 80));
            w.Tick(70);
            // Both the rule's flag and the engine-wide flag must be set by the firing tick.
            Assert("G059 RiskAlertActive=true when condition met", rule.RiskAlertActive && w.Engine.IsRiskAlertActive);
        }

        private static void G060_RiskAlert_FlagOffWhenConditionClears()
        {
            Title("G060 — RiskAlert: RiskAlertActive clears when condition goes false");
            var w = NewWorld("g060");
            var rule = w.Add(MakeRule(GuardActionType.RiskAlert, GuardConditionType.PsiBelow, 80));
            w.Tick(70);
            // PSI 90 clears the condition. Both flags must drop on that tick, not stay set until
            // some later event.
            w.Tick(90);
            Assert("G060 RiskAlertActive=false when condition no longer met", !rule.RiskAlertActive && !w.Engine.IsRiskAlertActive);
        }

        private static void G061_RiskAlert_FiresOncePerEntry()
        {
            Title("G061 — RiskAlert: fires exactly once per condition entry");
            var w = NewWorld("g061");
            var rule = w.Add(MakeRule(GuardActionType.RiskAlert, GuardConditionType.PsiBelow, 80));
            w.Tick(70);
            w.Tick(70);
            w.Tick(70);
            // Three ticks at 70 without a clear. One fire means the alert stays latched while the
            // flag stays on.
            Assert("G061 RiskAlert fires exactly once per condition entry", w.Fired(rule) == 1);
        }

        private static void G062_RiskAlert_RefiresAfterClearAndReentry()
        {
            Title("G062 — RiskAlert: fires again after condition clears then re-enters");
            var w = NewWorld("g062");
            var rule = w.Add(MakeRule(GuardActionType.RiskAlert, GuardConditionType.PsiBelow, 80));
            w.Tick(70);
            w.Tick(90);
            w.Tick(70);
            // Each clear-and-return cycle (70, 90, 70) counts as a new entry, so the rule fires
            // twice.
            Assert("G062 RiskAlert fires on each fresh condition entry", w.Fired(rule) == 2);
        }

        // G063-G067: Legacy Disconnect (the lock IS the disconnect: a Disconnect hold +
        // a DisconnectNow step to the host)

        private static void G063_LegacyDisconnect_PutsLockInForce()
        {
            Title("G063 — Legacy Disconnect action puts a lock in force");
            var w = NewWorld("g063");
            var rule = w.Add(LegacyDisconnectRule("OldDisconnect", 15));
            // PSI 70 meets the fixed PSI-below-80 condition of the legacy rule, so a lock must be
            // in force after this single tick.
            w.Tick(70);
            Assert("G063 legacy Disconnect puts a lock in force", w.HoldOf(rule) != null);
        }

        private static void G064_LegacyDisconnect_UsesLockMinutes()
        {
            Title("G064 — Legacy Disconnect uses LockMinutes for the lock duration");
            var w = NewWorld("g064");
            var rule = w.Add(LegacyDisconnectRule("OldDisconnect2", 20));
            w.Tick(70);
            var h = w.HoldOf(rule);
            // A 20-minute lock checked right after it starts. More than 19 minutes left shows the
            // length came from LockMinutes.
            AssertGreater("G064 lock remaining > 19 min (LockMinutes=20)", h != null ? (h.UntilUtc - w.Clock.UtcNow).TotalMinutes : 0, 19.0);
        }

        private static void G065_LegacyDisconnect_LocksInDisconnectMode()
        {
            Title("G065 — Legacy Disconnect locks with disconnect semantics (lock Mode + DisconnectNow to the host)");
            var w = NewWorld("g065");
            var rule = w.Add(LegacyDisconnectRule("OldDisconnect3", 15));
            w.Tick(70);
            var h = w.HoldOf(rule);
            Assert("G065 the lock's mode is Disconnect", h != null && h.Mode == PauseModeType.Disconnect);
            // Steps with DisconnectNow set are counted over the whole world. Exactly one means the
            // host was told once, on the firing tick.
            Assert("G065 the host is told to disconnect exactly once",
                w.Steps.Count(step => step.DisconnectNow) == 1);
        }

        private static void G066_LegacyDisconnect_TickExpires()
        {
            Title("G066 — Legacy Disconnect lock expires on the tick");
            var w = NewWorld("g066");
            var rule = w.Add(LegacyDisconnectRule("OldDisconnect4", 1));
            w.Tick(70);
            // Two minutes pass the 1-minute lock. The next tick must both remove the hold and set
            // ReconnectNow on exactly one step.
            w.Advance(2);
            w.Tick(70);
            Assert("G066 legacy Disconnect lock expires on the tick", w.HoldOf(rule) == null);
            Assert("G066 the host is told to reconnect exactly once",
                w.Steps.Count(step => step.ReconnectNow) == 1);
        }

        private static void G067_LegacyDisconnect_ForceResetClears()
        {
            Title("G067 — Legacy Disconnect cleared by ForceReset");
            var w = NewWorld("g067");
            var rule = w.Add(LegacyDisconnectRule("OldDisconnect5", 60));
            w.Tick(70);
            w.ForceReset();
            Assert("G067 legacy Disconnect cleared by ForceReset", w.HoldOf(rule) == null);
            // Besides the rule's own hold, no Disconnect-mode hold of any source may remain after
            // the reset.
            Assert("G067 no disconnect lock left after ForceReset",
                !w.Engine.ActiveHolds.Any(h => h.Mode == PauseModeType.Disconnect));
        }

        // G068: Regression — edge-trigger fix (served pause no longer re-locks "until restart")
        //
        // A TradingPause whose pause has been served but whose condition is STILL met used to
        // re-lock over and over; the latch is now the only gate. A still-true condition
        // NEVER re-locks, however long the pause has been served.

        private static void G068_EdgeTrigger_ServedPauseNoRefireWhileStillTrue()
        {
            Title("G068 — Edge-trigger: a served pause does NOT re-lock while the condition stays true");
            var w = NewWorld("g068");
            var pauseRule = w.Add(MakeRule(GuardActionType.TradingPause,
                GuardConditionType.PsiBelow, 80, pauseDuration: 1));
            w.Tick(70);                                                 // lock placed
            Assert("G068 setup: paused on first cross", w.HoldOf(pauseRule) != null);
            // Two minutes pass the 1-minute pause. The tick at 70 releases it although the
            // condition is still met.
            w.Advance(2);
            w.Tick(70);                                                 // expiry-on-tick releases it
            Assert("G068 pause released after its duration", w.HoldOf(pauseRule) == null);
            // Two more ticks at 70 with no clear. The latch keeps the rule from locking again, so
            // the lock stays gone.
            w.Tick(70);
            w.Tick(70);
            Assert("G068 does NOT re-lock on still-true condition (no perpetual lock)", w.HoldOf(pauseRule) == null);
            // Condition clears and re-enters → a fresh, legitimate pause.
            w.Tick(90);
            w.Tick(70);
            Assert("G068 re-locks after a genuine clear + re-cross",
                w.HoldOf(pauseRule) != null && w.Fired(pauseRule) == 2);
        }

        // G069-G072: Slipped-entry seal decision (SlippedFlattenToFlat).
        private static void G069_Slip_FlattenWhenBaselineFlat()
        {
            Title("G069 — Seal: flat baseline + entry fill while enforcing → flatten back to flat");
            // The argument order, as the labels read it: an enforcing pause, an entry fill, then
            // the baseline position. A flat baseline of 0 is the only case that flattens.
            Assert("G069 seal fires", GuardOrderPolicy.SlippedFlattenToFlat(true, true, 0));
        }

        private static void G070_Slip_NoFlattenWhenBaselineNonFlat()
        {
            Title("G070 — Seal: non-flat baseline (legit position) → do NOT full-flatten (step 2)");
            // Baselines of 2 and -3 are positions held before the pause. Flattening would close
            // those too, so the answer is false on either side.
            Assert("G070 long-2 baseline not flattened", !GuardOrderPolicy.SlippedFlattenToFlat(true, true, 2));
            Assert("G070 short-3 baseline not flattened", !GuardOrderPolicy.SlippedFlattenToFlat(true, true, -3));
        }

        private static void G071_Slip_NoFlattenForClosingFill()
        {
            Title("G071 — Seal: a closing/reducing fill is never flattened (safety boundary)");
            // isEntryFill=false → adding to / closing an existing position is allowed by policy.
            Assert("G071 closing fill never sealed", !GuardOrderPolicy.SlippedFlattenToFlat(true, false, 0));
        }

        private static void G072_Slip_NoFlattenWhenNoPause()
        {
            Title("G072 — Seal: no enforcing CancelOrders pause → never flatten");
            // With no enforcing pause the seal never applies, even to an entry fill from flat.
            Assert("G072 not enforcing → no seal", !GuardOrderPolicy.SlippedFlattenToFlat(false, true, 0));
        }

        // G073-G074: Reduce-to-baseline + ratchet (pure policy logic)
        private static void G073_Reduce_ToBaseline()
        {
            Title("G073 — SlippedReduceQty: remove only the excess over the (ratcheted) baseline");
            // Guard: no enforcing pause / closing fill → never act.
            Assert("G073 not enforcing → 0", GuardOrderPolicy.SlippedReduceQty(5, 0, false, true) == 0);
            Assert("G073 closing fill → 0",  GuardOrderPolicy.SlippedReduceQty(5, 0, true, false) == 0);
            // Flat baseline → remove the full slip.
            Assert("G073 flat baseline long slip → sell 3",   GuardOrderPolicy.SlippedReduceQty(3, 0, true, true) == -3);
            Assert("G073 flat baseline short slip → cover 3", GuardOrderPolicy.SlippedReduceQty(-3, 0, true, true) == 3);
            // Same-side reduce down to baseline; never below.
            Assert("G073 long 5 over baseline 2 → sell 3", GuardOrderPolicy.SlippedReduceQty(5, 2, true, true) == -3);
            Assert("G073 long at baseline → 0",            GuardOrderPolicy.SlippedReduceQty(2, 2, true, true) == 0);
            Assert("G073 long below baseline → 0 (never add)", GuardOrderPolicy.SlippedReduceQty(1, 2, true, true) == 0);
            Assert("G073 short -5 over baseline -2 → cover 3", GuardOrderPolicy.SlippedReduceQty(-5, -2, true, true) == 3);
            // Reversal: the position crosses zero against the baseline → remove the whole position.
            Assert("G073 reversal long vs short base → sell all 4",  GuardOrderPolicy.SlippedReduceQty(4, -2, true, true) == -4);
            Assert("G073 reversal short vs long base → cover all 4", GuardOrderPolicy.SlippedReduceQty(-4, 2, true, true) == 4);
            // Current flat → nothing to do.
            Assert("G073 flat now → 0", GuardOrderPolicy.SlippedReduceQty(0, 3, true, true) == 0);
        }

        private static void G074_Ratchet_OnlyDown()
        {
            Title("G074 — RatchetToward: cap only moves toward flat, never back up");
            // RatchetToward(old, new), as these cases pin it: a same-side value nearer to zero
            // replaces the old cap. A larger one keeps the old cap, a sign change or a flat gives
            // 0, and an old cap of 0 stays 0.
            Assert("G074 same-side reduce 5→3 = 3",        GuardOrderPolicy.RatchetToward(5, 3) == 3);
            Assert("G074 ★ regrow 3→5 stays 3 (never raise)", GuardOrderPolicy.RatchetToward(3, 5) == 3);
            Assert("G074 user flat → 0",                   GuardOrderPolicy.RatchetToward(4, 0) == 0);
            Assert("G074 reversal long→short → 0",         GuardOrderPolicy.RatchetToward(5, -2) == 0);
            Assert("G074 reversal short→long → 0",         GuardOrderPolicy.RatchetToward(-5, 2) == 0);
            Assert("G074 old 0 stays 0",                   GuardOrderPolicy.RatchetToward(0, 3) == 0);
            Assert("G074 short reduce -5→-3 = -3",         GuardOrderPolicy.RatchetToward(-5, -3) == -3);
            Assert("G074 short regrow -3→-5 stays -3",     GuardOrderPolicy.RatchetToward(-3, -5) == -3);
        }

        // ====================================================================================
        // G075-G076: Hard order/position policy (Policy Layer 1).
        //   Every new entry while enforcing is checked against (a) blocked entry TYPES and
        //   (b) the per-order SIZE cap. Exits (flatten / partial-reduce / bracket legs) are
        //   NEVER blocked and NEVER size-capped. Pure predicate tests here.
        // ====================================================================================

        // G075: a new entry (flat, or same-side add — Action != opposite-of-position) of a blocked
        // TYPE is rejected; the type is matched case-insensitively.
        private static void G075_Reject_BlockedOrderType()
        {
            Title("G075 — ShouldRejectByPolicy: blocked entry TYPE cancelled; exits/brackets/other types pass");
            // Arguments: action, OCO id, order state, position, order type, quantity, blocked
            // types, size cap. Only Submitted and Working orders are judged. An empty OCO id means the order
            // is not a bracket leg.
            var entry = NinjaTrader.Cbi.OrderState.Submitted;
            // A blocklist with a single type. It is shared by every check below that passes it.
            var market = new string[] { "Market" };
            // Flat + Market = entry (Buy action) → reject.
            Assert("G075 Market BUY entry (flat) blocked",
                GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Buy, "", entry, 0, "Market", 1, market, 0));
            // Flat + Market + Sell = manual-short ENTRY (not "opposite-of-position" at flat) → reject.
            Assert("G075 Market manual-short entry (Sell@flat) blocked",
                GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Sell, "", entry, 0, "Market", 1, market, 0));
            // Type match is case-insensitive.
            Assert("G075 case-insensitive 'market' blocked",
                GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Buy, "", entry, 0, "market", 1, market, 0));
            // Non-blocked type passes.
            Assert("G075 Limit entry NOT blocked (type not in list)",
                !GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Buy, "", entry, 0, "Limit", 1, market, 0));
            // ★ SAFETY: an EXIT of a live position is never blocked, even if it is a blocked type.
            Assert("G075 SAFETY Market SELL while LONG (exit) passes",
                !GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Sell, "", entry, 2, "Market", 1, market, 0));
            Assert("G075 SAFETY Market BuyToCover (exit) passes",
                !GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.BuyToCover, "", entry, -2, "Market", 1, market, 0));
            // ★ SAFETY: a bracket leg (OCO id set) is never blocked.
            Assert("G075 SAFETY Market bracket leg passes",
                !GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Buy, "OCO1", entry, 0, "Market", 1, market, 0));
            // Wrong state (Initialized) is not touched.
            Assert("G075 wrong state (Initialized) not touched",
                !GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Buy, "", NinjaTrader.Cbi.OrderState.Initialized, 0, "Market", 1, market, 0));
            // No blocklist and no size cap → never blocks.
            Assert("G075 null blocklist never blocks",
                !GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Buy, "", entry, 0, "Market", 1, null, 0));
        }

        // G076: a per-order qty above the size cap is rejected; at/under passes; cap 0 = check
        // disabled; exits are never size-capped.
        private static void G076_Reject_PerOrderSizeCap()
        {
            Title("G076 — ShouldRejectByPolicy: per-order qty over cap cancelled; at/under passes; exits always pass");
            var entry = NinjaTrader.Cbi.OrderState.Submitted;
            // qty 3 over cap 2 → reject. (Limit is not a blocked type here, so this isolates size.)
            Assert("G076 entry qty 3 over cap 2 → reject",
                GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Buy, "", entry, 0, "Limit", 3, null, 2));
            Assert("G076 entry qty 2 at cap 2 → pass",
                !GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Buy, "", entry, 0, "Limit", 2, null, 2));
            Assert("G076 entry qty 1 under cap 2 → pass",
                !GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Buy, "", entry, 0, "Limit", 1, null, 2));
            // cap 0 disables the size check entirely.
            Assert("G076 cap 0 disables size check → pass",
                !GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Buy, "", entry, 0, "Limit", 9, null, 0));
            // ★ SAFETY: an oversized EXIT (Sell while LONG / BuyToCover while SHORT) is NEVER size-capped.
            Assert("G076 SAFETY oversized SELL exit while long passes",
                !GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Sell, "", entry, 5, "Limit", 9, null, 2));
            Assert("G076 SAFETY oversized BuyToCover exit passes",
                !GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.BuyToCover, "", entry, -5, "Limit", 9, null, 2));
            // Blocked type with a cap set → reject.
            Assert("G076 combined blocked-type OR over-cap → reject",
                GuardOrderPolicy.ShouldRejectByPolicy(
                    NinjaTrader.Cbi.OrderAction.Buy, "", entry, 0, "Market", 1, new string[] { "Market" }, 2));
        }

        // G077: the Layer 2 CancelOrders aggregate-cap trim — "trim to cap, either side".
        private static void G077_SizeCap_TrimToCapEitherSide()
        {
            Title("G077 — SizeCapReduceQty (Layer 2 aggregate cap): trim net to ±cap on the live side; never flip");
            // Long over cap → sell the excess; short over cap → cover the excess.
            Assert("G077 long 5 cap 3 → sell 2",   GuardOrderPolicy.SizeCapReduceQty(5, 3) == -2);
            Assert("G077 short 5 cap 3 → cover 2", GuardOrderPolicy.SizeCapReduceQty(-5, 3) == 2);
            // At exactly the cap → 0 (no oscillation on a marginal breach).
            Assert("G077 long 3 AT cap → 0", GuardOrderPolicy.SizeCapReduceQty(3, 3) == 0);
            // Under cap → 0.
            Assert("G077 long 2 under cap → 0",  GuardOrderPolicy.SizeCapReduceQty(2, 3) == 0);
            Assert("G077 short 2 under cap → 0", GuardOrderPolicy.SizeCapReduceQty(-2, 3) == 0);
            // Flat → 0.
            Assert("G077 flat → 0", GuardOrderPolicy.SizeCapReduceQty(0, 3) == 0);
            // Cap <= 0 disables.
            Assert("G077 cap 0 disables → 0", GuardOrderPolicy.SizeCapReduceQty(9, 0) == 0);
            // Net 10 cap 1 → sell 9.
            Assert("G077 long 10 cap 1 → sell 9", GuardOrderPolicy.SizeCapReduceQty(10, 1) == -9);
            // Trim is bounded: it never exceeds the live magnitude (cannot flip).
            Assert("G077 SAFETY long 5 cap 3 trim |2| < live 5",
                Math.Abs(GuardOrderPolicy.SizeCapReduceQty(5, 3)) < 5);
            Assert("G077 SAFETY short 8 cap 2 trim |6| < live 8",
                Math.Abs(GuardOrderPolicy.SizeCapReduceQty(-8, 2)) < 8);
        }

        // G078 — the counter trigger re-arms on growth: every new qualifying loss past the
        // threshold fires again, while a streak held at the same count never does.
        private static void G078_CounterEdge_EachNewLossRefires()
        {
            Title("G078 — Counter-event edge: every NEW qualifying loss past the threshold re-fires; static streak never does");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 1);
            // The filter of 10 matches the Levels key used by each call below. Each call is one
            // judging of the same rule.
            rule.MinLossUsdForStreak = 10;
            // Loss #1 crosses the threshold → fires. The SAME static streak next judging never.
            Assert("G078 loss #1 (streak 1) fires", Judge(rule, Levels(streak: 1, filter: 10)));
            Assert("G078 static streak 1 silent", !Judge(rule, Levels(streak: 1, filter: 10)));
            // Loss #2 makes the streak 2 — a NEW event on a counter that stayed ≥ threshold.
            Assert("G078 loss #2 (streak 2) FIRES AGAIN", Judge(rule, Levels(streak: 2, filter: 10)));
            Assert("G078 static streak 2 silent", !Judge(rule, Levels(streak: 2, filter: 10)));
            Assert("G078 loss #3 (streak 3) fires", Judge(rule, Levels(streak: 3, filter: 10)));
            // A win clears the streak: 0 < threshold, the rule re-arms.
            Assert("G078 win (streak 0) silent", !Judge(rule, Levels(streak: 0, filter: 10)));
            // A fresh loss after the clear is a new episode → fires.
            Assert("G078 next loss (streak 1) fires fresh", Judge(rule, Levels(streak: 1, filter: 10)));
            // A streak that shrinks but stays at or above the threshold is no new event.
            var shrink = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 1);
            // The first judging at 3 fires. Dropping to 2 is not growth, so the next judging is
            // silent although 2 still meets 1.
            Judge(shrink, Levels(streak: 3));
            Assert("G078 streak 3→2 (still ≥1, not grown) silent", !Judge(shrink, Levels(streak: 2)));
            // Threshold 3, streak grows 1→2→3 incrementally: each growth past it re-fires.
            var t3 = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 3);
            // With threshold 3, streaks of 1 and 2 are silent, 3 fires, growth to 4 fires again,
            // and 4 held is silent. A reset to 0 then lets 3 fire again.
            Assert("G078 T3 streak 1 silent", !Judge(t3, Levels(streak: 1)));
            Assert("G078 T3 streak 2 silent", !Judge(t3, Levels(streak: 2)));
            Assert("G078 T3 streak 3 fires", Judge(t3, Levels(streak: 3)));
            Assert("G078 T3 streak 4 fires again", Judge(t3, Levels(streak: 4)));
            Assert("G078 T3 static 4 silent", !Judge(t3, Levels(streak: 4)));
            Assert("G078 T3 reset then 3 fires fresh", !Judge(t3, Levels(streak: 0)) && Judge(t3, Levels(streak: 3)));
            // CooldownMinutes is not read: with a 10-minute cooldown configured, a NEW qualifying
            // loss moments after a fire STILL fires.
            var cooled = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 1);
            cooled.CooldownMinutes = 10;
            Assert("G078 CooldownMinutes=10: loss #1 fires", Judge(cooled, Levels(streak: 1)));
            // The real clock stamps the last trigger, because Judge runs without a world. A
            // 10-minute cooldown, if it were applied, would surely still be running at the next
            // call.
            cooled.LastTriggeredUtc = DateTime.UtcNow;   // the fire just recorded
            Assert("G078 CooldownMinutes is not read: loss #2 a moment later re-fires", Judge(cooled, Levels(streak: 2)));
            // Genuine level conditions keep the latch: still-true stays SILENT (no regression).
            var psiRule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80);
            // PSI falling from 70 to 60 is a deeper breach but not a new event. The growth rule
            // above applies only to the loss counter.
            Judge(psiRule, Levels(psi: 70));                 // fires, latches
            Assert("G078 level condition still-true stays silent (no regression)",
                !Judge(psiRule, Levels(psi: 60)));
        }

        // G079 — a pausing rule on the loss streak: a new qualifying loss during the pause is
        // judged at once and extends the lock; a static streak after the release never re-locks.
        private static void G079_CounterEdge_PauseRefiresAfterRelease()
        {
            Title("G079 — a NEW qualifying loss locks again (during a pause: at once); a static streak never chains pauses");
            var w = NewWorld("g079");
            var rule = MakeRule(GuardActionType.TradingPause, GuardConditionType.ConsecutiveLossesAtLeast, 1);
            rule.MinLossUsdForStreak = 10;
            w.Add(rule);
            // A $20 loss passes the $10 filter and makes the streak 1, so the default 5-minute
            // pause is placed.
            w.Trade(-20);
            var first = w.HoldOf(rule);
            Assert("G079 loss #1 pauses", first != null && w.Fired(rule) == 1);
            // The first end is saved to compare with. DateTime.MaxValue as a fallback makes the
            // later "extended" check fail if there was no first hold.
            DateTime firstUntil = first != null ? first.UntilUtc : DateTime.MaxValue;
            // The second loss makes the streak 2, which is growth. The rule fires during its own
            // pause, and the one hold's end moves later.
            w.Trade(-20);
            var extended = w.HoldOf(rule);
            Assert("G079 the loss during the pause is judged at once and extends the lock",
                w.Fired(rule) == 2 && extended != null && extended.UntilUtc > firstUntil);
            // Six minutes pass the 5-minute length restarted by the second loss. The tick at PSI
            // 100 releases the lock.
            w.Advance(6);
            w.Tick(100);
            Assert("G079 pause released", w.HoldOf(rule) == null);
            // The streak stays at 2 after the release. Two more ticks must neither fire nor lock
            // again.
            w.Tick(100);
            w.Tick(100);
            Assert("G079 static streak after the release stays silent (no perpetual lock)",
                w.HoldOf(rule) == null && w.Fired(rule) == 2);
            // The +10 win resets the streak to 0, and the -20 loss makes it 1 again. That is a new
            // run, so it fires a third time and locks.
            w.Trade(10);
            w.Trade(-20);
            Assert("G079 win-reset then loss pauses fresh", w.HoldOf(rule) != null && w.Fired(rule) == 3);
        }

        // The End text of a lock is a weekday + date + 24-hour clock time on the computer's
        // clock, never relative, in English whatever the Windows culture. These tests drive
        // it against real Windows zones and pin the trading-day close at 17:00 New York.
        private static void G080_LockEnd_AbsoluteDayDateTime()
        {
            Title("G080 — a lock's end = weekday + date + time on the computer's clock, the same whenever it is read");
            // These are Windows time-zone ids. FindZone returns null when one is not found, so the
            // check fails and the scenario returns before using a null zone.
            TimeZoneInfo london = FindZone("GMT Standard Time");
            TimeZoneInfo newYork = FindZone("Eastern Standard Time");
            TimeZoneInfo tokyo = FindZone("Tokyo Standard Time");
            Assert("G080 the three test time zones resolve", london != null && newYork != null && tokyo != null);
            if (london == null || newYork == null || tokyo == null) { return; }

            // A lock to the close set Monday afternoon New York time is held to 17:00 that same
            // Monday — the evening does not move it to the next morning.
            DateTime mondayCloseUtc = TradingDay.EndUtc(new DateTime(2026, 10, 19, 14, 30, 0, DateTimeKind.Utc));
            Assert("G080 lock until close on 10-19 ends 21:00 UTC (17:00 New York)",
                mondayCloseUtc == new DateTime(2026, 10, 19, 21, 0, 0, DateTimeKind.Utc));
            // LockEndText.Of takes only the end and a zone, with no clock. Three calls must
            // therefore give the same text.
            string uk = LockEndText.Of(mondayCloseUtc, london);
            string uk2 = LockEndText.Of(mondayCloseUtc, london);
            string uk3 = LockEndText.Of(mondayCloseUtc, london);
            // London is on summer time (UTC+1) on this date, so 21:00 UTC is shown as 22:00.
            Assert("G080 Robin's computer (London, BST): \"Mon 19 Oct 22:00\" (got \"" + uk + "\")",
                uk == "Mon 19 Oct 22:00");
            Assert("G080 the text has no clock input (evening / next morning / two days on: three calls agree)",
                uk == uk2 && uk2 == uk3);
            Assert("G080 never relative (no today / tomorrow)",
                uk.IndexOf("today", StringComparison.OrdinalIgnoreCase) < 0
                && uk.IndexOf("tomorrow", StringComparison.OrdinalIgnoreCase) < 0);
            Assert("G080 New York computer: \"Mon 19 Oct 17:00\"", LockEndText.Of(mondayCloseUtc, newYork) == "Mon 19 Oct 17:00");
            // Tokyo is UTC+9, so 21:00 UTC is 06:00 the next day. Both the weekday and the date
            // move forward.
            Assert("G080 Tokyo computer: the local date, \"Tue 20 Oct 06:00\"", LockEndText.Of(mondayCloseUtc, tokyo) == "Tue 20 Oct 06:00");

            // A lock stored without telling whether it is UTC or a local time is read as UTC —
            // the label cannot shift it a day.
            DateTime undeclaredUtc = DateTime.SpecifyKind(mondayCloseUtc, DateTimeKind.Unspecified);
            // With Kind Unspecified, the text must match the Utc case exactly. So an unmarked end
            // is treated as UTC, not as local time.
            Assert("G080 an end stored without a Kind is read as UTC",
                LockEndText.Of(undeclaredUtc, london) == "Mon 19 Oct 22:00");

            // Strict Lock releases at a computer (local) time; it is never read as New York time.
            DateTime strictEnd = new DateTime(2026, 10, 19, 14, 0, 0, DateTimeKind.Local);
            Assert("G080 Strict Lock's local end time: \"Mon 19 Oct 14:00\"",
                LockEndText.OfLocal(strictEnd) == "Mon 19 Oct 14:00");

            // A timed pause is its own instant — ending 14:47 UTC, seen in London:
            DateTime timedEnd = new DateTime(2026, 10, 19, 14, 47, 0, DateTimeKind.Utc);
            // 14:47 UTC shown in London (UTC+1) is 15:47.
            Assert("G080 timed pause on Robin's computer: \"Mon 19 Oct 15:47\"",
                LockEndText.Of(timedEnd, london) == "Mon 19 Oct 15:47");
            // These cases pin IsTheClose(end, now): true only when end is the close of the trading
            // day that now falls in. A timed end a few minutes away, a 17:10 end, and an end with
            // no limit are all false.
            Assert("G080 a timed pause is not the close", !TradingDay.IsTheClose(timedEnd, new DateTime(2026, 10, 19, 14, 40, 0, DateTimeKind.Utc)));
            // The same close moment is the close whenever it is asked
            // (10:30 and 16:59 in New York both fall on Monday 19 Oct's close):
            Assert("G080 lock until close = the close (seen at 10:30 and at 16:59 New York)",
                TradingDay.IsTheClose(mondayCloseUtc, new DateTime(2026, 10, 19, 14, 30, 0, DateTimeKind.Utc))
                && TradingDay.IsTheClose(mondayCloseUtc, new DateTime(2026, 10, 19, 20, 59, 0, DateTimeKind.Utc)));
            // A pause that happens to END at 17:10 New York is its own, named instant:
            Assert("G080 a 30-min pause from 16:40 New York (ends 17:10) is not the close",
                !TradingDay.IsTheClose(
                    new DateTime(2026, 10, 19, 21, 10, 0, DateTimeKind.Utc),
                    new DateTime(2026, 10, 19, 20, 40, 0, DateTimeKind.Utc)));
            // A lock to the close that is SET after 17:00 New York is already another trading
            // day's close, and it is worded that way:
            Assert("G080 a lock until close set after 17:00 New York = the NEXT day's close",
                TradingDay.IsTheClose(
                    TradingDay.EndUtc(new DateTime(2026, 10, 19, 22, 0, 0, DateTimeKind.Utc)),
                    new DateTime(2026, 10, 19, 22, 5, 0, DateTimeKind.Utc))
                && LockEndText.Of(TradingDay.EndUtc(new DateTime(2026, 10, 19, 22, 0, 0, DateTimeKind.Utc)), london)
                   == "Tue 20 Oct 22:00");
            // A lock held with no end (acknowledge hold) is not the close.
            Assert("G080 an acknowledge hold (no end) is not the close",
                !TradingDay.IsTheClose(DateTime.MaxValue, mondayCloseUtc));

            // The day names and month names are written in English whatever language
            // Windows is set to — the text never comes out as Montag / lunes / lundi.
            CultureInfo saved = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert("G080 a German Windows still gets English day and month names",
                    LockEndText.Of(mondayCloseUtc, london) == "Mon 19 Oct 22:00");
            }
            finally { CultureInfo.CurrentCulture = saved; }
        }

        // G081/G082 support: Monday 19 Oct 2026 closes at 17:00 New York (21:00 UTC).
        private static readonly DateTime G081Close = new DateTime(2026, 10, 19, 21, 0, 0, DateTimeKind.Utc);

        // A rule-fired loss pause/disconnect: a $200 loss trade on account A at 20:54:30 UTC
        // (16:54:30 New York) on Monday — so a 10-minute pause ends at 17:05 and a 0-minute
        // pause runs to the close. Each scenario gets its own world, so none leaks holds.
        private static GuardTestWorld G081LossAt1655(string sub, int pauseMinutes, PauseModeType mode, out GuardRule rule)
        {
            // A -200 trade takes the session to -200, below -100. A pauseMinutes of 0 is the
            // setting the following scenarios expect to give a lock to the close.
            var w = NewWorld(sub);
            rule = w.Add(MakeRule(GuardActionType.TradingPause, GuardConditionType.SessionPnlBelow, 100,
                pauseDuration: pauseMinutes, pauseMode: mode));
            // The clock is set to 20:54:30 UTC. By the G082 helper's account the loss then closes
            // 30 seconds later, at 16:55 New York, which is where the later times come from.
            w.Clock.UtcNow = new DateTime(2026, 10, 19, 20, 54, 30, DateTimeKind.Utc);
            w.Trade(-200, "A");
            return w;
        }

        // A rule-fired timed pause, and a manual wait, that end AFTER 5 PM New York are still
        // pauses — worded exactly like one, and the trader is never told they are done for the
        // day. ONLY a lock that ends AT the close says pausing is over for the day.
        private static void G081_PauseOverTheClose_ReadsAsAPause()
        {
            Title("G081 — a timed pause / wait that runs past 5 PM New York reads as itself; only a lock to the close says \"for the day\"");
            TimeZoneInfo london = FindZone("GMT Standard Time");
            Assert("G081 London time zone resolves", london != null);
            if (london == null) { return; }

            // A 10-minute rule-fired pause at that moment ends at 17:05 New York — 5 minutes
            // into the next trading day.
            GuardRule rule;
            var w = G081LossAt1655("g081a", 10, PauseModeType.CancelOrders, out rule);
            DateTime now = w.Clock.UtcNow;
            // Filtering on HoldSource.Rule picks the hold the rule placed, apart from any hold of
            // another source.
            var hold = System.Linq.Enumerable.FirstOrDefault(w.Engine.ActiveHolds, h => h.Source == HoldSource.Rule);
            Assert("G081 pause 16:55 +10: the rule fired and holds", w.Fired(rule) == 1 && hold != null);
            if (hold == null) { return; }
            // 16:55 plus 10 minutes is 17:05 New York, five minutes after the close, so the end is
            // past the close rather than at it.
            Assert("G081 pause 16:55 +10: ends 17:05 New York (21:05 UTC) — past the close, not at it",
                hold.UntilUtc == G081Close.AddMinutes(5));
            Assert("G081 pause 16:55 +10: not a rest-of-day lock", !LockWording.IsRestOfDay(hold, now));

            // The banner is built from the hold, the moment it is read, and the viewer's zone. The
            // end shows as 22:05 London, and the remaining time comes from the moment passed in.
            string banner = LockWording.Banner(hold, now, london);
            Assert("G081 pause 16:55 +10: HUD banner \"🟡 Guard — new entries blocked until Mon 19 Oct 22:05 · 09:30 left\" (got \"" + banner + "\")",
                banner == "🟡 Guard — new entries blocked until Mon 19 Oct 22:05 · 09:30 left");
            Assert("G081 pause 16:55 +10: HUD banner never says \"for the day\"",
                banner.IndexOf("for the day", StringComparison.OrdinalIgnoreCase) < 0);
            Assert("G081 pause 16:55 +10: Guard page title \"Trading paused\" (got \"" + LockWording.Title(hold, now) + "\")",
                LockWording.Title(hold, now) == "Trading paused");
            Assert("G081 pause 16:55 +10: Guard page end \" · until Mon 19 Oct 22:05\" (got \"" + LockWording.EndTail(hold, now, london) + "\")",
                LockWording.EndTail(hold, now, london) == " · until Mon 19 Oct 22:05");

            // The instant before 17:00 New York, the same pause is still worded as a pause.
            DateTime justBeforeClose = G081Close.AddSeconds(-1);
            // One second before the close, the wording must still be that of a pause, because the
            // wording depends on the hold's end, not on how near the close is.
            Assert("G081 pause 16:55 +10: still worded a pause at 16:59:59 New York",
                LockWording.Title(hold, justBeforeClose) == "Trading paused"
                && LockWording.Banner(hold, justBeforeClose, london).IndexOf("for the day", StringComparison.Ordinal) < 0);

            // The same 10-minute lock in Disconnect mode — one model, one hold.
            var disc = G081LossAt1655("g081b", 10, PauseModeType.Disconnect, out rule);
            // Disconnect mode changes only the wording (offline, locked). The end time stays the
            // same 17:05 as the CancelOrders pause.
            var discHold = System.Linq.Enumerable.FirstOrDefault(disc.Engine.ActiveHolds, h => h.Source == HoldSource.Rule);
            Assert("G081 disconnect 16:55 +10: holds in disconnect mode until 17:05 New York",
                discHold != null && discHold.Mode == PauseModeType.Disconnect && discHold.UntilUtc == G081Close.AddMinutes(5));
            if (discHold != null)
            {
                DateTime discNow = disc.Clock.UtcNow;
                Assert("G081 disconnect 16:55 +10: banner \"🔒 Guard — all order tools offline · until Mon 19 Oct 22:05\" (got \"" + LockWording.Banner(discHold, discNow, london) + "\")",
                    LockWording.Banner(discHold, discNow, london) == "🔒 Guard — all order tools offline · until Mon 19 Oct 22:05");
                Assert("G081 disconnect 16:55 +10: Guard page title \"Trading locked\"", LockWording.Title(discHold, discNow) == "Trading locked");
                Assert("G081 disconnect 16:55 +10: toast \"Still locked — until Mon 19 Oct 22:05\" (got \"" + LockWording.StillLocked(discHold, discNow, london) + "\")",
                    LockWording.StillLocked(discHold, discNow, london) == "Still locked — until Mon 19 Oct 22:05");
            }

            // A manual 10-minute wait after a trade at 16:54:30 New York ends at 17:05 too — past the close.
            var nw = NewWorld("g081c");
            // Set first, because the following TrySetWaitAfterTrade is expected to succeed only
            // with this on.
            nw.Engine.EnforceOrderLimits = true;
            Assert("G081 wait: set 10 minutes", nw.Engine.TrySetWaitAfterTrade(10));
            nw.Clock.UtcNow = new DateTime(2026, 10, 19, 20, 54, 30, DateTimeKind.Utc);
            // Only a trade is needed here, no rule. A hold with source WaitAfterTrade, ten minutes
            // from the loss, ends at 17:05 New York.
            nw.Trade(-50, "A");
            var waitHold = System.Linq.Enumerable.FirstOrDefault(nw.Engine.ActiveHolds, h => h.Source == HoldSource.WaitAfterTrade);
            Assert("G081 wait 16:55 +10: a wait until 17:05 New York", waitHold != null && waitHold.UntilUtc == G081Close.AddMinutes(5));
            if (waitHold != null)
            {
                Assert("G081 wait 16:55 +10: not a rest-of-day lock (the Guard page keeps its progress bar)",
                    !LockWording.IsRestOfDay(waitHold, nw.Clock.UtcNow));
            }

            // A lock held to the close is the only "for the day" text.
            var day = G081LossAt1655("g081d", 0, PauseModeType.CancelOrders, out rule);
            var dayHold = System.Linq.Enumerable.FirstOrDefault(day.Engine.ActiveHolds, h => h.Source == HoldSource.Rule);
            Assert("G081 daily-loss lock at 16:55: ends at the close (17:00 New York)", dayHold != null && dayHold.UntilUtc == G081Close);
            if (dayHold != null)
            {
                DateTime dayNow = day.Clock.UtcNow;
                Assert("G081 daily-loss lock at 16:55: rest-of-day", LockWording.IsRestOfDay(dayHold, dayNow));
                Assert("G081 daily-loss lock at 16:55: banner \"🔒 Guard — locked for the day · resumes Mon 19 Oct 22:00\" (got \"" + LockWording.Banner(dayHold, dayNow, london) + "\")",
                    LockWording.Banner(dayHold, dayNow, london) == "🔒 Guard — locked for the day · resumes Mon 19 Oct 22:00");
                Assert("G081 daily-loss lock at 16:55: Guard page \"Day lock\" + \" · resumes Mon 19 Oct 22:00\"",
                    LockWording.Title(dayHold, dayNow) == "Day lock" && LockWording.EndTail(dayHold, dayNow, london) == " · resumes Mon 19 Oct 22:00");
                Assert("G081 daily-loss lock at 16:55: toast \"Still locked for the day — resumes Mon 19 Oct 22:00\"",
                    LockWording.StillLocked(dayHold, dayNow, london) == "Still locked for the day — resumes Mon 19 Oct 22:00");
            }
            // The same lock set at 10:30 New York is a day lock that resumes at the close.
            var dayShort = NewWorld("g081e");
            dayShort.Add(MakeRule(GuardActionType.TradingPause, GuardConditionType.SessionPnlBelow, 100,
                pauseDuration: 0, pauseMode: PauseModeType.CancelOrders));
            // 14:29:30 UTC puts the loss close at about 10:30 New York. The day lock still runs to
            // 17:00, so "for the day" depends on ending at the close, not on starting late.
            dayShort.Clock.UtcNow = new DateTime(2026, 10, 19, 14, 29, 30, DateTimeKind.Utc);
            dayShort.Trade(-200, "A");
            var dayShortHold = System.Linq.Enumerable.FirstOrDefault(dayShort.Engine.ActiveHolds, h => h.Source == HoldSource.Rule);
            Assert("G081 daily-loss lock at 10:30: \"Day lock\", resumes at the close",
                dayShortHold != null && dayShortHold.UntilUtc == G081Close
                && LockWording.Title(dayShortHold, dayShort.Clock.UtcNow) == "Day lock"
                && LockWording.Banner(dayShortHold, dayShort.Clock.UtcNow, london) == "🔒 Guard — locked for the day · resumes Mon 19 Oct 22:00");
            // A rest-of-day DISCONNECT also ends at the close — banner and toast say the day.
            var disc2 = G081LossAt1655("g081f", 0, PauseModeType.Disconnect, out rule);
            var disc2Hold = System.Linq.Enumerable.FirstOrDefault(disc2.Engine.ActiveHolds, h => h.Source == HoldSource.Rule);
            Assert("G081 rest-of-day disconnect: \"locked for the day\" banner and toast",
                disc2Hold != null && disc2Hold.Mode == PauseModeType.Disconnect
                && LockWording.Banner(disc2Hold, disc2.Clock.UtcNow, london).Contains("locked for the day")
                && LockWording.StillLocked(disc2Hold, disc2.Clock.UtcNow, london).StartsWith("Still locked for the day", System.StringComparison.Ordinal));

            // A hold with no end (an acknowledge hold): no end text, not a day lock.
            var ack = new GuardHold { Source = HoldSource.Rule, UntilUtc = DateTime.MaxValue };
            Assert("G081 a hold with no end: not a day lock, no end text",
                !LockWording.IsRestOfDay(ack, now) && LockWording.EndTail(ack, now, london) == "");
        }

        // A rule-fired disconnect of the given minutes from a $200 loss on the given account,
        // 30 seconds before lossClosesUtc.
        private static GuardTestWorld G082Disconnect(string sub, int minutes, DateTime lossClosesUtc, out GuardRule rule, string acct = "A")
        {
            var w = NewWorld(sub);
            rule = w.Add(MakeRule(GuardActionType.TradingPause, GuardConditionType.SessionPnlBelow, 100,
                pauseDuration: minutes, pauseMode: PauseModeType.Disconnect));
            // The clock starts 30 seconds before lossClosesUtc, so the loss closes at that moment
            // and the duration counts from there.
            w.Clock.UtcNow = lossClosesUtc.AddSeconds(-30);
            w.Trade(-200, acct);
            return w;
        }

        // A rule-fired timed DISCONNECT reconnects at the END OF ITS PAUSE, wherever that end
        // falls against the close; only a disconnect to the close stays down until the close.
        private static void G082_TimedDisconnectOverTheClose_Reconnects()
        {
            Title("G082 — a timed disconnect reconnects at its end wherever it falls vs 5 PM New York; only a lock to the close stays down");
            DateTime close = G081Close;
            GuardRule rule;

            // A 10-minute disconnect started just before 16:55 ends at 17:05 New York — past the close.
            var timed = G082Disconnect("g082a", 10, close.AddMinutes(-5), out rule);
            var timedHold = timed.HoldOf(rule);
            Assert("G082 disconnect 16:55 +10: holds in disconnect mode until 17:05 New York",
                timedHold != null && timedHold.Mode == PauseModeType.Disconnect && timedHold.UntilUtc == close.AddMinutes(5));
            // The same holds, asked at 16:55:30, 16:59:59 and 17:02, all answer reconnect.
            // Crossing the close does not change the decision.
            Assert("G082 disconnect 16:55 +10: reconnects at its end (decided at 16:55:30)",
                DisconnectEnd.Reconnects(timed.Engine.ActiveHolds, timed.Clock.UtcNow));
            Assert("G082 disconnect 16:55 +10: reconnects at its end (decided at 16:59:59)",
                DisconnectEnd.Reconnects(timed.Engine.ActiveHolds, close.AddSeconds(-1)));
            Assert("G082 disconnect 16:55 +10: reconnects at its end (decided at 17:02, the new trading day)",
                DisconnectEnd.Reconnects(timed.Engine.ActiveHolds, close.AddMinutes(2)));

            // A 60-minute disconnect from 16:30 New York ends at 17:30.
            var sixty = G082Disconnect("g082b", 60, close.AddMinutes(-30), out rule);
            Assert("G082 disconnect 16:30 +60 (ends 17:30): reconnects",
                sixty.HoldOf(rule) != null && DisconnectEnd.Reconnects(sixty.Engine.ActiveHolds, sixty.Clock.UtcNow));

            // A loss on another account reconnects at its end too.
            var otherAccount = G082Disconnect("g082c", 10, close.AddMinutes(-5), out rule, acct: "B");
            Assert("G082 disconnect 16:55 +10 from a loss on account B: reconnects",
                otherAccount.HoldOf(rule) != null && DisconnectEnd.Reconnects(otherAccount.Engine.ActiveHolds, otherAccount.Clock.UtcNow));

            // A 30-minute timed disconnect whose end falls before the close (16:30 New York)
            // also reconnects.
            var inside = G082Disconnect("g082d", 30, close.AddMinutes(-60), out rule);
            Assert("G082 disconnect 16:00 +30 (ends 16:30): reconnects",
                inside.HoldOf(rule) != null && DisconnectEnd.Reconnects(inside.Engine.ActiveHolds, inside.Clock.UtcNow));

            // A disconnect to the close ("rest of day") only ends at the close, and stays down
            // until then.
            var uncleared = G082Disconnect("g082e", 0, close.AddMinutes(-5), out rule);
            var closeHold = uncleared.HoldOf(rule);
            Assert("G082 rest-of-day disconnect at 16:55: ends at the close",
                closeHold != null && closeHold.Mode == PauseModeType.Disconnect && closeHold.UntilUtc == close);
            Assert("G082 rest-of-day disconnect at 16:55: stays down",
                !DisconnectEnd.Reconnects(uncleared.Engine.ActiveHolds, uncleared.Clock.UtcNow));
            Assert("G082 rest-of-day disconnect at 16:55: stays down (decided at 16:59:59)",
                !DisconnectEnd.Reconnects(uncleared.Engine.ActiveHolds, close.AddSeconds(-1)));
            // Six and a half hours before 21:00 UTC is 14:30 UTC, which is 10:30 New York. The
            // same rest-of-day lock placed early also stays down.
            var day = G082Disconnect("g082f", 0, close.AddHours(-6.5), out rule);
            Assert("G082 rest-of-day disconnect at 10:30: stays down",
                day.HoldOf(rule) != null && !DisconnectEnd.Reconnects(day.Engine.ActiveHolds, day.Clock.UtcNow));

            // A timed disconnect ending exactly at the close is NOT past it — it stays down.
            var whole = G082Disconnect("g082g", 10, close.AddMinutes(-10), out rule);
            Assert("G082 disconnect 16:50 +10 ends exactly at the close: stays down",
                whole.HoldOf(rule) != null && whole.HoldOf(rule).UntilUtc == close
                && !DisconnectEnd.Reconnects(whole.Engine.ActiveHolds, whole.Clock.UtcNow));

            // A rest-of-day disconnect joined by a timed one that runs past the close reconnects
            // at the timed end; a rest-of-day one joining a running timed one stays down.
            var joined = NewWorld("g082h");
            var restOfDay = joined.Add(MakeRule(GuardActionType.TradingPause, GuardConditionType.SessionPnlBelow, 100,
                pauseDuration: 0, pauseMode: PauseModeType.Disconnect));
            var timed30 = joined.Add(MakeRule(GuardActionType.TradingPause, GuardConditionType.SessionPnlBelow, 300,
                pauseDuration: 30, pauseMode: PauseModeType.Disconnect));
            // Worked times: the first -200 loss closes at 20:30 UTC and takes the session to -200,
            // below -100, so restOfDay locks to the 21:00 close. The second closes at 20:55 and
            // takes it to -400, below -300, so timed30 locks 30 minutes, to 21:25.
            joined.Clock.UtcNow = close.AddMinutes(-30).AddSeconds(-30);
            joined.Trade(-200, "A");   // starts the rest-of-day lock (to the close)
            joined.Clock.UtcNow = close.AddMinutes(-5).AddSeconds(-30);
            joined.Trade(-200, "A");   // joins it with the timed 30-minute one (to 17:25)
            Assert("G082 rest-of-day (to 17:00) then 30-min (to 17:25): both in force",
                joined.HoldOf(restOfDay) != null && joined.HoldOf(restOfDay).UntilUtc == close
                && joined.HoldOf(timed30) != null && joined.HoldOf(timed30).UntilUtc == close.AddMinutes(25));
            // Both holds are in force. Reconnect is expected because the hold that ends last is
            // the timed one, past the close.
            Assert("G082 rest-of-day then a 30-min disconnect to 17:25: reconnects at 17:25",
                DisconnectEnd.Reconnects(joined.Engine.ActiveHolds, joined.Clock.UtcNow));
            var joinedFinishing = NewWorld("g082i");
            var timedFirst = joinedFinishing.Add(MakeRule(GuardActionType.TradingPause, GuardConditionType.SessionPnlBelow, 100,
                pauseDuration: 30, pauseMode: PauseModeType.Disconnect));
            var closerLater = joinedFinishing.Add(MakeRule(GuardActionType.TradingPause, GuardConditionType.SessionPnlBelow, 300,
                pauseDuration: 0, pauseMode: PauseModeType.Disconnect));
            // The first loss closes at 16:20 New York, taking the session to -200, so the
            // 30-minute lock ends at 16:50. The second closes at 16:30, taking it to -400 and
            // below -300, so the other lock runs to the close.
            joinedFinishing.Clock.UtcNow = close.AddMinutes(-40).AddSeconds(-30);
            joinedFinishing.Trade(-200, "A");  // 30-min ending at 16:50 starts first
            joinedFinishing.Clock.UtcNow = close.AddMinutes(-30).AddSeconds(-30);
            joinedFinishing.Trade(-200, "A");  // rest-of-day ending at the close joins it
            Assert("G082 30-min (to 16:50) then rest-of-day (to 17:00): both in force",
                joinedFinishing.HoldOf(timedFirst) != null && joinedFinishing.HoldOf(closerLater) != null);
            // Here the hold that ends last is the one at the close, so the computer stays down
            // even though a timed disconnect started first.
            Assert("G082 a rest-of-day disconnect that joins a running 30-min one: stays down at 17:00",
                !DisconnectEnd.Reconnects(joinedFinishing.Engine.ActiveHolds, joinedFinishing.Clock.UtcNow));

            // The legacy Disconnect action is the same: a 10-minute lock from 16:55 New York
            // ends at 17:05 and reconnects.
            var legacy = NewWorld("g082j");
            var legacyRule = legacy.Add(LegacyDisconnectRule("OldDisconnect1655", 10));
            // The PSI tick is made at 16:55 New York directly, with no trade, so the lock counts
            // from 16:55 and ends at 17:05.
            legacy.Clock.UtcNow = close.AddMinutes(-5);
            legacy.Tick(70);
            Assert("G082 legacy Disconnect (10 min) at 16:55: until 17:05 and reconnects",
                legacy.HoldOf(legacyRule) != null && legacy.HoldOf(legacyRule).UntilUtc == close.AddMinutes(5)
                && DisconnectEnd.Reconnects(legacy.Engine.ActiveHolds, legacy.Clock.UtcNow));

            // Friday 23 Oct closes at 21:00 UTC.
            var friday = new DateTime(2026, 10, 23, 21, 0, 0, DateTimeKind.Utc);
            var friday10 = G082Disconnect("g082k", 10, friday.AddMinutes(-5), out rule);
            Assert("G082 Friday 16:55 +10: reconnects at 17:05",
                friday10.HoldOf(rule) != null && friday10.HoldOf(rule).UntilUtc == friday.AddMinutes(5)
                && DisconnectEnd.Reconnects(friday10.Engine.ActiveHolds, friday10.Clock.UtcNow));
            var friday0 = G082Disconnect("g082l", 0, friday.AddMinutes(-5), out rule);
            Assert("G082 Friday rest-of-day: stays down",
                friday0.HoldOf(rule) != null && friday0.HoldOf(rule).UntilUtc == friday && !DisconnectEnd.Reconnects(friday0.Engine.ActiveHolds, friday0.Clock.UtcNow));

            // In December (EST) the close is 22:00 UTC.
            var winter = new DateTime(2026, 12, 7, 22, 0, 0, DateTimeKind.Utc);
            var winter10 = G082Disconnect("g082m", 10, winter.AddMinutes(-5), out rule);
            Assert("G082 December 16:55 +10 (EST): until 17:05 and reconnects",
                winter10.HoldOf(rule) != null && winter10.HoldOf(rule).UntilUtc == winter.AddMinutes(5)
                && DisconnectEnd.Reconnects(winter10.Engine.ActiveHolds, winter10.Clock.UtcNow));

            // Nothing locked blocks nothing.
            Assert("G082 no locks: nothing to keep down", DisconnectEnd.Reconnects(null, close) && DisconnectEnd.Reconnects(new List<GuardHold>(), close));
            // A cancel-entries lock is not minded by the disconnect gate at all.
            var cancel = new GuardHold { Source = HoldSource.Rule, Mode = PauseModeType.CancelOrders, UntilUtc = close };
            Assert("G082 a cancel-entries pause to the close is not a disconnect",
                DisconnectEnd.Reconnects(new[] { cancel }, close.AddMinutes(-5)));

            // A rest-of-day lock still listed after the close keeps the computer down.
            var staleRestOfDay = new List<GuardHold>
            {
                new GuardHold { Source = HoldSource.Rule, Mode = PauseModeType.Disconnect,
                                UntilUtc = close }
            };
            // A rest-of-day hold still listed after its own end keeps the answer at stay-down.
            // Asked 1 ms or 5 s after the close, it is still the close.
            Assert("G082 rest-of-day lock still listed, asked at 17:00:00.001: stays down",
                !DisconnectEnd.Reconnects(staleRestOfDay, close.AddMilliseconds(1)));
            Assert("G082 rest-of-day lock still listed, asked at 17:00:05 (a late tick): stays down",
                !DisconnectEnd.Reconnects(staleRestOfDay, close.AddSeconds(5)));
            var staleFridayRestOfDay = new List<GuardHold>
            {
                new GuardHold { Source = HoldSource.Rule, Mode = PauseModeType.Disconnect,
                                UntilUtc = friday }
            };
            Assert("G082 Friday rest-of-day lock still listed, asked at 17:00:00.001: stays down",
                !DisconnectEnd.Reconnects(staleFridayRestOfDay, friday.AddMilliseconds(1)));
            // Together with the next case, this pins the width of the close: an end 0.9 s after
            // 21:00 UTC still counts as the close and stays down, while one 1.1 s after it
            // reconnects.
            Assert("G082 a lock ending 17:00:00.9: stays down",
                !DisconnectEnd.Reconnects(new[]
                {
                    new GuardHold { Source = HoldSource.Rule, Mode = PauseModeType.Disconnect,
                                    UntilUtc = close.AddMilliseconds(900) }
                }, close.AddMinutes(-1)));
            Assert("G082 a lock ending 17:00:01.1: reconnects",
                DisconnectEnd.Reconnects(new[]
                {
                    new GuardHold { Source = HoldSource.Rule, Mode = PauseModeType.Disconnect,
                                    UntilUtc = close.AddMilliseconds(1100) }
                }, close.AddMinutes(-1)));

            // Once the trading day moves on, the old close is no longer a wall the computer is
            // held behind.
            Assert("G082 16:55 +10 asked at 17:04:59 (new trading day, lock still in force): reconnects",
                DisconnectEnd.Reconnects(new[]
                {
                    new GuardHold { Source = HoldSource.Rule, Mode = PauseModeType.Disconnect, UntilUtc = close.AddMinutes(5) }
                }, close.AddMinutes(5).AddSeconds(-1)));
        }

        private static TimeZoneInfo FindZone(string id)
        {
            // FindSystemTimeZoneById throws when the id is not known on this system. Returning
            // null lets the callers check for it and return.
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch { return null; }
        }

        // =========================================================
        // Logging
        // =========================================================

        private static void Assert(string label, bool condition)
        {
            // Assert never throws. It logs the label with PASS or FAIL and raises the matching
            // counter, so every check leaves one report line.
            if (condition)
            {
                _passed++;
                _log.AppendLine("  PASS  " + label);
                return;
            }
            _failed++;
            _log.AppendLine("  FAIL  " + label);
        }

        private static void AssertGreater(string label, double actual, double expected)
        {
            // The comparison is strict, so a value equal to expected fails. The actual value is
            // printed to three decimals either way, and expected is added only on failure.
            if (actual > expected)
            {
                _passed++;
                _log.AppendLine(string.Format("  PASS  {0}  (actual={1:F3})", label, actual));
                return;
            }
            _failed++;
            _log.AppendLine(string.Format("  FAIL  {0}  (actual={1:F3} expected > {2})", label, actual, expected));
        }

        private static void Banner(string text)
        {
            // A blank line, then the text between two rules of 72 '=' characters. RunAll uses it
            // for the start and completion lines.
            _log.AppendLine();
            _log.AppendLine(new string('=', 72));
            _log.AppendLine("  " + text);
            _log.AppendLine(new string('=', 72));
        }

        private static void Section(string text)
        {
            _log.AppendLine();
            // Pads the heading with box-drawing dashes up to 66 characters; a 40-character heading
            // gets 26 dashes. Math.Max keeps the count at 0 for longer headings, because a
            // negative count makes the string constructor throw.
            _log.AppendLine("── " + text + " " + new string('─', Math.Max(0, 66 - text.Length)));
        }

        private static void Title(string text)
        {
            _log.AppendLine();
            // Each scenario begins with a blank line and its indented title. The PASS and FAIL
            // lines that follow are grouped under it.
            _log.AppendLine("  " + text);
        }

        private static void Warn(string text)
        {
            // Adds one indented line marked WARN to the same log. It does not touch either
            // counter.
            _log.AppendLine("  WARN  " + text);
        }
    }
}
