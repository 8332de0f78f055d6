/*
 * Runs a fixed sequence of sixty-seven acceptance checks against GuardRule and GuardEngine and
 * returns a plain-text report of the results. RunAll resets the shared counters and log, creates a
 * per-run temp folder, then calls each test in order. Every test writes a title and one or more
 * PASS or FAIL lines through Assert or AssertGreater, and those two methods update the static pass
 * and fail counts. Rule-level tests call GuardRule.Evaluate directly, while engine-level tests
 * first point GuardEngine's static data folder at a test-specific subfolder, which keeps each
 * test's pause state files apart. At the end the temp folder is deleted, a summary banner is
 * appended, and the report is written to the desktop and returned.
 */
using System;
using System.IO;
using System.Text;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// All state lives in static fields, so RunAll must not run on two threads at once. A second
    /// call also resets the counts and log of the first, so only the latest run's report survives
    /// in memory.
    /// </summary>
    internal static class GuardTestRunner
    {
        /// <summary>
        /// Resolved once, when the class is first used. The report file is placed directly in the
        /// current user's desktop folder, not in a subfolder.
        /// </summary>
        private static readonly string DesktopDir =
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        /// <summary>
        /// Recomputed on each access from DesktopDir. Each run overwrites the report left by the
        /// previous run, because the file name never changes.
        /// </summary>
        private static string ResultsFile =>
            Path.Combine(DesktopDir, "GuardTestResults.txt");
        /// <summary>
        /// These count assertions, not test methods. A test that calls Assert twice, such as G012
        /// or G048, adds two to these totals.
        /// </summary>
        private static int _passed, _failed;
        /// <summary>
        /// Null until RunAll assigns it. Assert, AssertGreater, Banner, Section, Title and Warn all
        /// append to it, so they may only be called from inside a run.
        /// </summary>
        private static StringBuilder _log;
        /// <summary>
        /// Holds the first eight hex digits of a new GUID. It only serves to give each run its own
        /// temp folder name.
        /// </summary>
        private static string _runId;
        /// <summary>
        /// Built from _runId on every access. It names the same folder throughout one run and a new
        /// folder after the next RunAll, for example GuardTestRunner_ followed by the eight hex
        /// digits under the system temp path.
        /// </summary>
        private static string TempDir =>
            Path.Combine(Path.GetTempPath(), "GuardTestRunner_" + _runId);

        /// <summary>
        /// Resets state, runs every test in a fixed order and returns the full report text. A
        /// failed check becomes a FAIL line, but nothing here catches exceptions from the tests. An
        /// exception thrown by a test would therefore leave RunAll before the temp folder is
        /// deleted and before the report file is written.
        /// </summary>
        public static string RunAll()
        {
            // All three parts of run state are reset first. This way a second run never carries
            // counts or log lines over from an earlier one.
            _passed = 0; _failed = 0;
            _log    = new StringBuilder();
            // The "N" format gives 32 hex digits without hyphens, of which the first eight are
            // kept. This must run before TempDir is first read just below, because TempDir is
            // built from _runId.
            _runId  = Guid.NewGuid().ToString("N").Substring(0, 8);

            // Ensure isolated temp dir exists at start of run
            try { Directory.CreateDirectory(TempDir); } catch { }

            // Each banner is preceded by a blank line and framed above and below by 72 equals
            // signs. The start time uses local time, as DateTime.Now gives it.
            Banner("Guard Engine Acceptance Suite");
            Banner("Started: " + DateTime.Now);

            // ── G001–G012: Condition predicates ──────────────────────
            Section("G001–G012 — Condition Predicates");
            // Tests run strictly in this order and share no rule objects. Engine tests still
            // depend on the static GuardEngine data folder, which each one sets for itself through
            // NewEngine or SetDataDir just before loading an engine.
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

            // ── G013–G020: Edge-trigger latch & cooldown ─────────────
            Section("G013–G020 — Edge-trigger Latch & Cooldown");
            // Tests in this group call GuardRule.Evaluate repeatedly on the same rule object. Its
            // latch and cooldown fields therefore carry state from one call to the next.
            G013_EdgeTrigger_FiresOnce_WhileConditionPersists();
            G014_EdgeTrigger_RearmAfterConditionClears();
            G015_Cooldown_SuppressesImmediateRefire();
            G016_Cooldown_RearmAfterExpiry();
            G017_CooldownZero_EdgeTriggerOnly();
            G018_CooldownZero_RearmAfterConditionClears();
            G019_Disabled_NeverFires();
            G020_NoConditions_NeverFires();

            // ── G021–G027: ConfirmationSeconds ───────────────────────
            Section("G021–G027 — ConfirmationSeconds Window");
            // These tests use TradingPause, Toast and Acknowledge rules to check which actions
            // wait for ConfirmationSeconds before firing.
            G021_Confirmation_NotFiredBeforeWindow();
            G022_Confirmation_FiredAfterWindow();
            G023_Confirmation_ResetWhenConditionClears();
            G024_Confirmation_NotUsedForToast();
            G025_Confirmation_NotUsedForAcknowledge();
            G026_Confirmation_ZeroFiresImmediately();
            G027_Confirmation_SuppressedDuringCooldown();

            // ── G028–G032: Action priority ────────────────────────────
            Section("G028–G032 — Action Priority & Pause Suppression");
            // From this group on, most tests go through GuardEngine. Each one uses its own
            // subfolder of TempDir so that no pause file from one test can be restored by another.
            G028_Priority_PauseSuppressesEvaluation();
            G029_Priority_HigherActionWinsSimultaneous();
            G030_MasterEnabled_False_NeverFires();
            G031_MultipleRules_LowerPriorityAlsoFires();
            G032_PauseSuppressesAllRules();

            // ── G033–G037: Pause state machine ───────────────────────
            Section("G033–G037 — Pause State Machine");
            G033_Pause_IsPauseActive_AfterActivation();
            G034_Pause_Tick_ExpiresAtDuration();
            G035_Pause_Tick_PauseExpiredEventFiredOnce();
            G036_Pause_ForceReset_ClearsImmediately();
            G037_Pause_ForceReset_PauseExpiredFiredOnce();

            // ── G038–G043: Pause persistence ─────────────────────────
            Section("G038–G043 — Pause Persistence");
            // The persistence tests check the pause state file directly on disk, under the fixed
            // name guard_pause_state.dat inside each test's folder.
            G038_Persistence_SaveAndRestoreActiveFile();
            G039_Persistence_NoFileWhenNoPause();
            G040_Persistence_ExpiredFileDeletedOnRestore();
            G041_Persistence_ForceResetDeletesFile();
            G042_Persistence_NaturalExpiryDeletesFile();
            G043_Persistence_RestoredPauseIsActive();

            // ── G044–G048: MinLossUsdForStreak filter ─────────────────
            Section("G044–G048 — MinLossUsdForStreak Filter");
            // In these tests the context supplies both the raw streak and the count of losses
            // above the minimum. The rule decides which of the two to read based on
            // MinLossUsdForStreak.
            G044_MinLoss_SmallLossNotCounted();
            G045_MinLoss_LargeLossCounted();
            G046_MinLoss_ZeroThreshold_AllLossesCounted();
            G047_MinLoss_WinDoesNotClearFilteredStreak();
            G048_MinLoss_MixedLossesAboveAndBelow();

            // ── G049–G053: Master/rule gate conditions ────────────────
            Section("G049–G053 — Gate Conditions");
            G049_MasterDisabled_NeverFires();
            G050_RuleDisabled_NeverFires();
            G051_EmptyConditions_NeverFires();
            G052_MasterEnabled_Toggle_WorksCorrectly();
            G053_ZeroPsiThreshold_AlwaysFires();

            // ── G054–G058: Condition logic ALL vs ANY ─────────────────
            Section("G054–G058 — Condition Logic ALL vs ANY");
            G054_AllLogic_BothMust_Fires();
            G055_AllLogic_OnlyOneMet_Silent();
            G056_AnyLogic_OneMet_Fires();
            G057_AnyLogic_NeitherMet_Silent();
            G058_AnyLogic_BothMet_FiresOnce();

            // ── G059–G062: RiskAlert action ───────────────────────────
            Section("G059–G062 — RiskAlert");
            G059_RiskAlert_FlagOnWhenConditionMet();
            G060_RiskAlert_FlagOffWhenConditionClears();
            G061_RiskAlert_FiresOncePerEntry();
            G062_RiskAlert_RefiresAfterClearAndReentry();

            // ── G063–G067: Legacy Disconnect backward compat ──────────
            Section("G063–G067 — Legacy Disconnect Action");
            // The legacy Disconnect tests build rules by hand with LockMinutes instead of using
            // MakeRule, which only sets PauseDurationMinutes.
            G063_LegacyDisconnect_SetsIsPauseActive();
            G064_LegacyDisconnect_UsesLockMinutes();
            G065_LegacyDisconnect_IsDisconnectActive();
            G066_LegacyDisconnect_TickExpires();
            G067_LegacyDisconnect_ForceResetClears();

            // Cleanup temp dir
            try { Directory.Delete(TempDir, recursive: true); } catch { }

            // The total counts assertions, so it is larger than the number of test methods,
            // because several tests assert twice.
            Banner($"Completed: passed={_passed}  failed={_failed}  total={_passed + _failed}");

            // The report text is taken before the file write. The caller therefore gets it even
            // when writing to the desktop fails, since that error is swallowed.
            string result = _log.ToString();
            try { File.WriteAllText(ResultsFile, result); } catch { }
            return result;
        }

        // =================================================================
        // Helpers
        // =================================================================

        /// <summary>Create a GuardEngine in isolated temp folder.</summary>
        private static GuardEngine NewEngine(string tempSubDir = null)
        {
            // SetDataDir is static, so this call redirects every engine loaded afterwards, not
            // only the one returned here. Passing a per-test subfolder keeps each test's pause
            // file separate. The folder is not created here; the persistence tests create theirs
            // before calling this.
            GuardEngine.SetDataDir(tempSubDir ?? TempDir);
            // LoadFromFile is called with null right after the data folder is set. G038, G040 and
            // G043 perform the same two steps by hand for their second engine.
            return GuardEngine.LoadFromFile(null);
        }

        /// <summary>Build a single-condition rule.</summary>
        private static GuardRule MakeRule(
            GuardActionType     action,
            GuardConditionType  condType,
            double              threshold,
            int                 cooldownMin       = 0,
            int                 pauseDuration      = 5,
            PauseModeType       pauseMode          = PauseModeType.CancelOrders,
            int                 confirmationSec    = 0)
        {
            // The name joins the two enum names, so Toast and PsiBelow give "Toast_PsiBelow". The
            // Conditions block is a collection initializer without new, so it adds one condition
            // to the list the GuardRule already holds rather than replacing it. The defaults are
            // no cooldown, a five-minute CancelOrders pause and no confirmation window.
            return new GuardRule
            {
                Name               = $"{action}_{condType}",
                Action             = action,
                CooldownMinutes    = cooldownMin,
                PauseDurationMinutes = pauseDuration,
                PauseMode          = pauseMode,
                ConfirmationSeconds = confirmationSec,
                Conditions =
                {
                    new GuardCondition { Type = condType, Threshold = threshold }
                }
            };
        }

        /// <summary>Build a GuardContext with all fields.</summary>
        private static GuardContext Ctx(
            double psi               = 100,
            double losses            = 0,
            double sessionPnl        = 0,
            double sessionMin        = 0,
            double unrealizedPnl     = 0,
            double lastTradePnl      = 0,
            double lossesAboveMin    = 0)
        {
            // The defaults give PSI 100 and zero for every other metric, so only the arguments a
            // test passes decide which conditions hold. The lossesAboveMin argument feeds
            // ConsecutiveLossesAboveMin, which the MinLoss tests set separately from the raw
            // streak.
            return new GuardContext
            {
                Psi                        = psi,
                ConsecutiveLosses          = losses,
                SessionPnl                 = sessionPnl,
                SessionMinutes             = sessionMin,
                UnrealizedPnl              = unrealizedPnl,
                LastTradePnl               = lastTradePnl,
                ConsecutiveLossesAboveMin  = lossesAboveMin,
            };
        }

        /// <summary>Simulate elapsed confirmation time by back-dating FirstMetUtc.</summary>
        private static bool EvalWithConfirmation(GuardRule rule, GuardContext ctx, int confirmSec)
        {
            rule.Evaluate(ctx); // first eval — starts anchor
            // The anchor is back-dated only when the first call set it. If FirstMetUtc is still
            // MinValue, for example because the rule is in cooldown, the second call sees no
            // elapsed time. With confirmSec 10 the anchor moves to 11 seconds ago, one second past
            // the window, so both a strict and an inclusive comparison count the window as
            // elapsed.
            if (rule.FirstMetUtc != DateTime.MinValue)
                rule.FirstMetUtc = DateTime.UtcNow.AddSeconds(-(confirmSec + 1));
            bool fired = rule.Evaluate(ctx); // second eval — fires if elapsed
            // LastTriggeredUtc is stamped here on a fire. A rule with a cooldown is then seen as
            // just triggered by its next Evaluate, and G027 depends on this.
            if (fired) rule.LastTriggeredUtc = DateTime.UtcNow;
            return fired;
        }

        // =================================================================
        // G001–G012 : Condition predicates
        // =================================================================

        private static void G001_PsiBelow_Fires()
        {
            // PSI 79 is one below the threshold of 80, the smallest whole step that meets a strict
            // less-than comparison.
            Title("G001 — PsiBelow fires when PSI < threshold");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80);
            bool fired = rule.Evaluate(Ctx(psi: 79));
            Assert("G001 fires at PSI=79 threshold=80", fired);
        }

        private static void G002_PsiBelow_Silent()
        {
            // This pairs with G001. The same threshold with PSI exactly equal to it checks that
            // equality does not count as below.
            Title("G002 — PsiBelow silent when PSI == threshold (boundary)");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80);
            bool fired = rule.Evaluate(Ctx(psi: 80));
            Assert("G002 silent at PSI=80 threshold=80 (strict less-than)", !fired);
        }

        private static void G003_ConsecutiveLosses_Fires()
        {
            // ConsecutiveLossesAtLeast is inclusive, so a streak equal to the threshold must fire.
            // This differs from the strict PSI, P&L and minutes checks.
            Title("G003 — ConsecutiveLossesAtLeast fires when streak >= threshold");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 3);
            bool fired = rule.Evaluate(Ctx(losses: 3));
            Assert("G003 fires at streak=3 threshold=3", fired);
        }

        private static void G004_ConsecutiveLosses_Silent()
        {
            Title("G004 — ConsecutiveLossesAtLeast silent when streak < threshold");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 3);
            bool fired = rule.Evaluate(Ctx(losses: 2));
            Assert("G004 silent at streak=2 threshold=3", !fired);
        }

        private static void G005_SessionPnlBelow_Fires()
        {
            // The threshold is given as a positive loss size and compared against a negative P&L.
            // Since -501 is below -500, the rule fires.
            Title("G005 — SessionPnlBelow fires when session P&L < −threshold");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.SessionPnlBelow, 500);
            bool fired = rule.Evaluate(Ctx(sessionPnl: -501));
            Assert("G005 fires at sessionPnl=-501 threshold=500", fired);
        }

        private static void G006_SessionPnlBelow_Silent()
        {
            // A P&L of -500 equals the negative threshold, so the strict comparison must stay
            // silent.
            Title("G006 — SessionPnlBelow silent at exactly −threshold");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.SessionPnlBelow, 500);
            bool fired = rule.Evaluate(Ctx(sessionPnl: -500));
            Assert("G006 silent at sessionPnl=-500 threshold=500 (strict)", !fired);
        }

        private static void G007_SessionMinutesOver_Fires()
        {
            // At 61 minutes the session is one minute past the 60-minute threshold.
            Title("G007 — SessionMinutesOver fires when minutes > threshold");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.SessionMinutesOver, 60);
            bool fired = rule.Evaluate(Ctx(sessionMin: 61));
            Assert("G007 fires at 61 min threshold=60", fired);
        }

        private static void G008_SessionMinutesOver_Silent()
        {
            // This is the boundary case for G007: exactly 60 minutes must not count as over 60.
            Title("G008 — SessionMinutesOver silent at exactly threshold");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.SessionMinutesOver, 60);
            bool fired = rule.Evaluate(Ctx(sessionMin: 60));
            Assert("G008 silent at 60 min threshold=60 (strict greater-than)", !fired);
        }

        private static void G009_UnrealizedPnlBelow_Fires()
        {
            // The sign convention matches SessionPnlBelow: a threshold of 200 means an unrealized
            // loss worse than -200.
            Title("G009 — UnrealizedPnlBelow fires when unrealized < −threshold");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.UnrealizedPnlBelow, 200);
            bool fired = rule.Evaluate(Ctx(unrealizedPnl: -201));
            Assert("G009 fires at unrealizedPnl=-201 threshold=200", fired);
        }

        private static void G010_UnrealizedPnlBelow_Silent()
        {
            // An unrealized P&L of exactly -200 is the boundary and must not fire.
            Title("G010 — UnrealizedPnlBelow silent when unrealized >= −threshold");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.UnrealizedPnlBelow, 200);
            bool fired = rule.Evaluate(Ctx(unrealizedPnl: -200));
            Assert("G010 silent at unrealizedPnl=-200 threshold=200", !fired);
        }

        private static void G011_SingleTradeLoss_Fires()
        {
            // The threshold of 100 is a loss size. A last trade of -101 is a loss of 101, which
            // exceeds it.
            Title("G011 — SingleTradeLossExceeds fires when last trade loss > threshold");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.SingleTradeLossExceeds, 100);
            bool fired = rule.Evaluate(Ctx(lastTradePnl: -101));
            Assert("G011 fires at lastTradePnl=-101 threshold=100", fired);
        }

        private static void G012_SingleTradeLoss_Silent()
        {
            Title("G012 — SingleTradeLossExceeds silent on win or small loss");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.SingleTradeLossExceeds, 100);
            bool fired1 = rule.Evaluate(Ctx(lastTradePnl: 50));  // positive trade
            // Clears both the latch and the cooldown stamp between the two calls. The small-loss
            // case is then judged on its own input, whatever the positive-trade call left behind.
            rule.WasConditionMet = false; rule.LastTriggeredUtc = DateTime.MinValue;
            bool fired2 = rule.Evaluate(Ctx(lastTradePnl: -99)); // small loss
            Assert("G012 silent on win (+50)", !fired1);
            Assert("G012 silent on small loss (-99 threshold=100)", !fired2);
        }

        // =================================================================
        // G013–G020 : Edge-trigger latch & cooldown
        // =================================================================

        private static void G013_EdgeTrigger_FiresOnce_WhileConditionPersists()
        {
            Title("G013 — Edge-trigger: fires exactly once while condition is continuously true");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80);
            // One context object is reused, so the condition stays true and unchanged across all
            // three calls. With a cooldown of 0, only the entry edge may fire.
            var ctx  = Ctx(psi: 70);

            bool f1 = rule.Evaluate(ctx);
            bool f2 = rule.Evaluate(ctx);
            bool f3 = rule.Evaluate(ctx);

            Assert("G013 first eval fires",        f1);
            Assert("G013 second eval silent (still true, no cooldown)",  !f2);
            Assert("G013 third eval silent",       !f3);
        }

        private static void G014_EdgeTrigger_RearmAfterConditionClears()
        {
            Title("G014 — Edge-trigger: re-arms after condition goes false then true again");
            // The middle call at PSI 90, which is not below 80, is the step that re-arms the rule.
            // The third call is then treated as a fresh entry.
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80);

            rule.Evaluate(Ctx(psi: 70));  // first entry: fires
            rule.Evaluate(Ctx(psi: 90));  // exit: clears latch
            bool fireAgain = rule.Evaluate(Ctx(psi: 70)); // new entry: fires again

            Assert("G014 re-fires after condition clears and re-enters", fireAgain);
        }

        private static void G015_Cooldown_SuppressesImmediateRefire()
        {
            Title("G015 — Cooldown > 0 suppresses re-fire while condition stays true");
            // With a 10-minute cooldown, the second call comes well inside the window. The
            // cooldown and the latch would each hold it back.
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80,
                                cooldownMin: 10);
            var ctx  = Ctx(psi: 70);

            bool f1 = rule.Evaluate(ctx);
            bool f2 = rule.Evaluate(ctx); // within cooldown

            Assert("G015 first fires",               f1);
            Assert("G015 second suppressed by cooldown", !f2);
        }

        private static void G016_Cooldown_RearmAfterExpiry()
        {
            Title("G016 — Cooldown re-arms after window expires");
            // Back-dating by 11 minutes puts the last trigger one minute outside the 10-minute
            // cooldown. The test then expects two more calls: one that runs while the latch is
            // still set, and one that fires.
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80,
                                cooldownMin: 10);
            var ctx  = Ctx(psi: 70);

            rule.Evaluate(ctx); // first fire
            // Back-date LastTriggeredUtc to 11 min ago (past the 10-min cooldown)
            rule.LastTriggeredUtc = DateTime.UtcNow.AddMinutes(-11);

            rule.Evaluate(ctx);                        // clears latch while WasConditionMet=true
            bool fired = rule.Evaluate(ctx);           // condition still true, cooldown elapsed

            Assert("G016 re-fires after cooldown expiry", fired);
        }

        private static void G017_CooldownZero_EdgeTriggerOnly()
        {
            Title("G017 — CooldownMinutes=0 uses edge-trigger: fires once per condition entry");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80, cooldownMin: 0);
            var ctx  = Ctx(psi: 70);

            int fireCount = 0;
            // Fires are counted over five identical evaluations rather than checked one by one.
            // Any extra fire on a later call breaks the single count of one.
            for (int i = 0; i < 5; i++)
                if (rule.Evaluate(ctx)) fireCount++;

            Assert("G017 fires exactly once across 5 continuous-true evals", fireCount == 1);
        }

        private static void G018_CooldownZero_RearmAfterConditionClears()
        {
            Title("G018 — CooldownMinutes=0 can fire again after condition clears");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80, cooldownMin: 0);

            rule.Evaluate(Ctx(psi: 70));  // entry 1: fires
            rule.Evaluate(Ctx(psi: 90));  // exit: clears latch
            bool fire2 = rule.Evaluate(Ctx(psi: 70)); // entry 2: fires again

            Assert("G018 re-fires (CooldownMinutes=0) after condition clears", fire2);
        }

        private static void G019_Disabled_NeverFires()
        {
            Title("G019 — Disabled rule never fires");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80);
            // Enabled is switched off after MakeRule builds the rule. PSI 1 meets the condition by
            // a wide margin, so silence can only come from the disabled flag.
            rule.Enabled = false;
            bool fired = rule.Evaluate(Ctx(psi: 1)); // condition met
            Assert("G019 disabled rule silent even at PSI=1", !fired);
        }

        private static void G020_NoConditions_NeverFires()
        {
            Title("G020 — Rule with no conditions never fires");
            // Built without MakeRule, so no condition is ever added. The test expects a rule with
            // an empty list to stay silent rather than treat "no conditions" as all met.
            var rule = new GuardRule { Name = "Empty", Action = GuardActionType.Toast };
            bool fired = rule.Evaluate(Ctx(psi: 1));
            Assert("G020 empty conditions always silent", !fired);
        }

        // =================================================================
        // G021–G027 : ConfirmationSeconds
        // =================================================================

        private static void G021_Confirmation_NotFiredBeforeWindow()
        {
            Title("G021 — TradingPause does not fire before ConfirmationSeconds elapses");
            // TradingPause is an action that waits for the confirmation window. A single call
            // cannot have spent 10 seconds, so it must stay silent.
            var rule = MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                confirmationSec: 10);
            var ctx  = Ctx(psi: 70);

            // Evaluate only once — confirmation window has NOT elapsed yet
            bool fired = rule.Evaluate(ctx);
            Assert("G021 not fired on first eval (confirmation=10s)", !fired);
        }

        private static void G022_Confirmation_FiredAfterWindow()
        {
            Title("G022 — TradingPause fires after ConfirmationSeconds elapses");
            var rule = MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                confirmationSec: 10);
            var ctx  = Ctx(psi: 70);

            // EvalWithConfirmation makes two calls and back-dates the anchor between them. This
            // simulates 11 seconds of a continuously met condition against a 10-second window.
            bool fired = EvalWithConfirmation(rule, ctx, 10);
            Assert("G022 fires after 10s confirmation window satisfied", fired);
        }

        private static void G023_Confirmation_ResetWhenConditionClears()
        {
            Title("G023 — ConfirmationSeconds anchor resets when condition goes false");
            var rule = MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                confirmationSec: 10);

            rule.Evaluate(Ctx(psi: 70));         // anchor set
            rule.Evaluate(Ctx(psi: 90));         // condition false — anchor cleared
            // The check reads FirstMetUtc directly. MinValue is the value that means no anchor, so
            // the next entry has to restart the 10-second wait from zero.
            Assert("G023 FirstMetUtc cleared when condition goes false",
                   rule.FirstMetUtc == DateTime.MinValue);
        }

        private static void G024_Confirmation_NotUsedForToast()
        {
            Title("G024 — Toast fires immediately regardless of ConfirmationSeconds");
            // This Toast rule has a 30-second window, yet its single call must fire. The window
            // therefore applies only to some actions.
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80,
                                confirmationSec: 30);
            bool fired = rule.Evaluate(Ctx(psi: 70));
            Assert("G024 Toast fires immediately (ignores ConfirmationSeconds)", fired);
        }

        private static void G025_Confirmation_NotUsedForAcknowledge()
        {
            Title("G025 — Acknowledge fires immediately regardless of ConfirmationSeconds");
            // This is the Acknowledge counterpart of G024, with the same 30-second window and the
            // same expectation of an immediate fire.
            var rule = MakeRule(GuardActionType.Acknowledge, GuardConditionType.PsiBelow, 80,
                                confirmationSec: 30);
            bool fired = rule.Evaluate(Ctx(psi: 70));
            Assert("G025 Acknowledge fires immediately (ignores ConfirmationSeconds)", fired);
        }

        private static void G026_Confirmation_ZeroFiresImmediately()
        {
            Title("G026 — TradingPause with ConfirmationSeconds=0 fires immediately");
            // A window of zero makes TradingPause behave like Toast, firing on the first call with
            // no back-dating needed.
            var rule = MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                confirmationSec: 0);
            bool fired = rule.Evaluate(Ctx(psi: 70));
            Assert("G026 TradingPause fires immediately when ConfirmationSeconds=0", fired);
        }

        private static void G027_Confirmation_SuppressedDuringCooldown()
        {
            Title("G027 — ConfirmationSeconds anchor NOT advanced while rule is in cooldown");
            // The test first makes a confirmed fire that stamps LastTriggeredUtc, then clears the
            // condition at PSI 90, then re-enters at PSI 70 inside the 10-minute cooldown. It
            // expects cooldown to be checked before the anchor is set, leaving FirstMetUtc at
            // MinValue.
            var rule = MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                cooldownMin: 10, confirmationSec: 5);

            // Fire rule (sets LastTriggeredUtc = now, advances cooldown)
            EvalWithConfirmation(rule, Ctx(psi: 70), 5);
            rule.Evaluate(Ctx(psi: 90)); // clear condition

            // Condition goes true again immediately — within cooldown window
            rule.Evaluate(Ctx(psi: 70));

            // Anchor must still be MinValue because rule is in cooldown
            Assert("G027 confirmation anchor not set while in cooldown",
                   rule.FirstMetUtc == DateTime.MinValue);
        }

        // =================================================================
        // G028–G032 : Action priority
        // =================================================================

        private static void G028_Priority_PauseSuppressesEvaluation()
        {
            Title("G028 — Evaluate() returns no triggers while a pause is active");
            // The rule named pauseRule is a Toast at 80, and pauseRule2 is a TradingPause at 90.
            // PSI 85 meets only the pause rule, so the first Evaluate activates the pause without
            // firing the Toast.
            var engine = NewEngine(Path.Combine(TempDir, "g028"));
            engine.MasterEnabled = true;

            // Rule 1: Toast; rule 2: activates pause
            var pauseRule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80);
            engine.AddRule(pauseRule);
            var pauseRule2 = MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 90);
            engine.AddRule(pauseRule2);

            bool pauseActivated = false;
            engine.PauseActivated += _ => pauseActivated = true;

            engine.Evaluate(Ctx(psi: 85));
            Assert("G028 pause activated", pauseActivated);
            Assert("G028 IsPauseActive after Evaluate", engine.IsPauseActive);

            // Now fire again with pause active — nothing should trigger
            bool secondFire = false;
            // The handler is attached after the first Evaluate, so only triggers from the second
            // call are counted. At PSI 70 the Toast condition would also be met.
            engine.Triggered += _ => secondFire = true;
            engine.Evaluate(Ctx(psi: 70)); // would normally trigger Toast

            Assert("G028 no triggers fired while pause is active", !secondFire);
        }

        private static void G029_Priority_HigherActionWinsSimultaneous()
        {
            Title("G029 — When multiple rules fire, all fire (each is independent)");
            // PSI 70 is below both 80 and 85, so each rule meets its own condition in the same
            // call. Triggered is expected once per rule, two in total.
            var engine = NewEngine(Path.Combine(TempDir, "g029"));
            engine.MasterEnabled = true;

            engine.AddRule(MakeRule(GuardActionType.Toast,      GuardConditionType.PsiBelow, 80));
            engine.AddRule(MakeRule(GuardActionType.RiskAlert,  GuardConditionType.PsiBelow, 85));

            int fireCount = 0;
            engine.Triggered += _ => fireCount++;
            engine.Evaluate(Ctx(psi: 70));

            Assert("G029 both rules fire in one Evaluate call", fireCount == 2);
        }

        private static void G030_MasterEnabled_False_NeverFires()
        {
            Title("G030 — MasterEnabled=false suppresses all rule evaluation");
            // This uses the same setup as G049 but with threshold 80. MasterEnabled is set before
            // the rule is added, so the order of the two settings does not matter to the test.
            var engine = NewEngine(Path.Combine(TempDir, "g030"));
            engine.MasterEnabled = false;
            engine.AddRule(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80));

            bool fired = false;
            engine.Triggered += _ => fired = true;
            engine.Evaluate(Ctx(psi: 1));

            Assert("G030 no rule fires when MasterEnabled=false", !fired);
        }

        private static void G031_MultipleRules_LowerPriorityAlsoFires()
        {
            Title("G031 — Two rules with different conditions both fire independently");
            // The two rules use different condition types. PSI 70 meets the first rule, and a
            // streak of 3 meets the second rule's threshold of 2, so both are expected to fire.
            var engine = NewEngine(Path.Combine(TempDir, "g031"));
            engine.MasterEnabled = true;

            var r1 = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80);
            var r2 = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 2);
            engine.AddRule(r1);
            engine.AddRule(r2);

            int fires = 0;
            engine.Triggered += _ => fires++;
            engine.Evaluate(Ctx(psi: 70, losses: 3));

            Assert("G031 both independent rules fire", fires == 2);
        }

        private static void G032_PauseSuppressesAllRules()
        {
            Title("G032 — Pause suppresses ALL rules including lower-priority ones");
            // All three thresholds (90, 80 and 85) are above PSI 50, so every rule meets its
            // condition on both calls. The 15-minute pause from the first call is still running
            // during the second.
            var engine = NewEngine(Path.Combine(TempDir, "g032"));
            engine.MasterEnabled = true;

            // TradingPause rule
            var pauseRule = MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 90,
                                     pauseDuration: 15);
            engine.AddRule(pauseRule);

            // Lower-priority Toast rule
            var toastRule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80);
            engine.AddRule(toastRule);

            // RiskAlert rule
            var riskRule = MakeRule(GuardActionType.RiskAlert, GuardConditionType.PsiBelow, 85);
            engine.AddRule(riskRule);

            // First eval triggers the pause
            engine.Evaluate(Ctx(psi: 50));

            // Second eval — no rules should fire
            int fires = 0;
            // The handler is attached after the activating call, so fires from the first Evaluate
            // are not counted, however many there are.
            engine.Triggered += _ => fires++;
            engine.Evaluate(Ctx(psi: 50));

            Assert("G032 zero rules fire while pause active", fires == 0);
        }

        // =================================================================
        // G033–G037 : Pause state machine
        // =================================================================

        private static void G033_Pause_IsPauseActive_AfterActivation()
        {
            Title("G033 — IsPauseActive is true immediately after TradingPause activation");
            // The pause lasts 15 minutes. Requiring more than 14 minutes remaining leaves room for
            // the time spent between activation and the check.
            var engine = NewEngine(Path.Combine(TempDir, "g033"));
            engine.MasterEnabled = true;
            engine.AddRule(MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                    pauseDuration: 15));
            engine.Evaluate(Ctx(psi: 70));

            Assert("G033 IsPauseActive immediately after Evaluate", engine.IsPauseActive);
            AssertGreater("G033 PauseRemaining > 14 min", engine.PauseRemaining.TotalMinutes, 14);
        }

        private static void G034_Pause_Tick_ExpiresAtDuration()
        {
            Title("G034 — After pause end-time passes, IsPauseActive returns false");
            var engine = NewEngine(Path.Combine(TempDir, "g034"));
            engine.MasterEnabled = true;
            // A one-minute pause is used so that only the reflection back-date, not real waiting,
            // can end it before Tick runs.
            engine.AddRule(MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                    pauseDuration: 1));
            engine.Evaluate(Ctx(psi: 70));

            // Force pause expiry by back-dating _pauseUntil via reflection
            SetPauseUntilPast(engine);
            // Tick is the call expected to notice the past end time. IsPauseActive is read only
            // after it.
            engine.Tick();

            Assert("G034 IsPauseActive false after pause end-time passes", !engine.IsPauseActive);
        }

        private static void G035_Pause_Tick_PauseExpiredEventFiredOnce()
        {
            Title("G035 — PauseExpired event fires exactly once when pause expires via Tick()");
            var engine = NewEngine(Path.Combine(TempDir, "g035"));
            engine.MasterEnabled = true;
            engine.AddRule(MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                    pauseDuration: 1));
            engine.Evaluate(Ctx(psi: 70));
            SetPauseUntilPast(engine);

            int expiredCount = 0;
            // The handler is attached after Evaluate, so only expiry events are counted. The two
            // Ticks check that expiry is reported once, on the transition, and not again while the
            // engine is already unpaused.
            engine.PauseExpired += () => expiredCount++;

            engine.Tick();   // should fire expiry
            engine.Tick();   // second tick must NOT fire again

            Assert("G035 PauseExpired fires exactly once", expiredCount == 1);
        }

        private static void G036_Pause_ForceReset_ClearsImmediately()
        {
            Title("G036 — ForceReset clears the active pause immediately");
            var engine = NewEngine(Path.Combine(TempDir, "g036"));
            engine.MasterEnabled = true;
            // A 60-minute pause rules out natural expiry during the test, so only ForceReset can
            // clear it.
            engine.AddRule(MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                    pauseDuration: 60));
            engine.Evaluate(Ctx(psi: 70));
            Assert("G036 setup: pause is active", engine.IsPauseActive);

            engine.ForceReset();
            Assert("G036 IsPauseActive false after ForceReset", !engine.IsPauseActive);
        }

        private static void G037_Pause_ForceReset_PauseExpiredFiredOnce()
        {
            Title("G037 — ForceReset fires PauseExpired exactly once");
            var engine = NewEngine(Path.Combine(TempDir, "g037"));
            engine.MasterEnabled = true;
            engine.AddRule(MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                    pauseDuration: 60));
            engine.Evaluate(Ctx(psi: 70));

            int expiredCount = 0;
            // The second ForceReset runs with no pause active, so the count must stay at one.
            engine.PauseExpired += () => expiredCount++;
            engine.ForceReset();
            engine.ForceReset(); // second call should NOT fire again

            Assert("G037 PauseExpired fires exactly once from ForceReset", expiredCount == 1);
        }

        // =================================================================
        // G038–G043 : Pause persistence
        // =================================================================

        private static void G038_Persistence_SaveAndRestoreActiveFile()
        {
            Title("G038 — SavePauseState writes a file; TryRestorePauseState reads it back");
            string dir = Path.Combine(TempDir, "g038");
            // The folder is created before the engine is loaded, because NewEngine does not create
            // it.
            Directory.CreateDirectory(dir);

            var engine1 = NewEngine(dir);
            engine1.MasterEnabled = true;
            var pauseRule = MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                     pauseDuration: 30);
            pauseRule.Name = "G038Rule";
            engine1.AddRule(pauseRule);
            engine1.Evaluate(Ctx(psi: 70));

            // The file name is fixed by GuardEngine. The test only checks that the file exists
            // once the pause is active.
            string sidecarPath = Path.Combine(dir, "guard_pause_state.dat");
            Assert("G038 pause state file created", File.Exists(sidecarPath));

            // New engine — restore from same file
            GuardEngine.SetDataDir(dir);
            // A second engine loaded from the same folder models a restart. No rules are added to
            // it, so an active pause can only come from the restored file.
            var engine2  = GuardEngine.LoadFromFile(null);
            bool restored = engine2.TryRestorePauseState();

            Assert("G038 TryRestorePauseState returns true", restored);
            Assert("G038 IsPauseActive on restored engine", engine2.IsPauseActive);
        }

        private static void G039_Persistence_NoFileWhenNoPause()
        {
            Title("G039 — No pause state file when engine has no active pause");
            string dir = Path.Combine(TempDir, "g039");
            Directory.CreateDirectory(dir);

            var engine = NewEngine(dir);
            // Called directly with no pause ever activated, so the only way to pass is to leave
            // the folder without a pause file.
            engine.SavePauseState(); // nothing active — should be no-op

            string sidecarPath = Path.Combine(dir, "guard_pause_state.dat");
            Assert("G039 no file created when no pause active", !File.Exists(sidecarPath));
        }

        private static void G040_Persistence_ExpiredFileDeletedOnRestore()
        {
            Title("G040 — TryRestorePauseState deletes a stale (expired) file and returns false");
            string dir = Path.Combine(TempDir, "g040");
            Directory.CreateDirectory(dir);

            // Write a file whose timestamp is in the past
            string sidecarPath = Path.Combine(dir, "guard_pause_state.dat");
            // The file is written by hand as a round-trip timestamp, a bar and a rule name. With
            // the "o" format, a local time carries its UTC offset. A time one minute in the past
            // marks the pause as already expired.
            var stale = DateTime.Now.AddMinutes(-1);
            File.WriteAllText(sidecarPath,
                stale.ToString("o") + "|StaleRule");

            GuardEngine.SetDataDir(dir);
            var engine  = GuardEngine.LoadFromFile(null);
            // Restore is expected both to report false and to remove the stale file, so the next
            // start does not try it again.
            bool restored = engine.TryRestorePauseState();

            Assert("G040 TryRestorePauseState returns false for expired file", !restored);
            Assert("G040 expired file deleted on restore", !File.Exists(sidecarPath));
        }

        private static void G041_Persistence_ForceResetDeletesFile()
        {
            Title("G041 — ForceReset deletes the pause state file");
            string dir = Path.Combine(TempDir, "g041");
            Directory.CreateDirectory(dir);

            var engine = NewEngine(dir);
            engine.MasterEnabled = true;
            engine.AddRule(MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                    pauseDuration: 30));
            engine.Evaluate(Ctx(psi: 70));

            string sidecarPath = Path.Combine(dir, "guard_pause_state.dat");
            Assert("G041 setup: file exists", File.Exists(sidecarPath));

            // The pause still has 30 minutes to run, so only ForceReset can account for the file
            // disappearing.
            engine.ForceReset();
            Assert("G041 pause state file deleted after ForceReset", !File.Exists(sidecarPath));
        }

        private static void G042_Persistence_NaturalExpiryDeletesFile()
        {
            Title("G042 — Natural expiry via Tick() deletes the pause state file");
            string dir = Path.Combine(TempDir, "g042");
            Directory.CreateDirectory(dir);

            var engine = NewEngine(dir);
            engine.MasterEnabled = true;
            engine.AddRule(MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                    pauseDuration: 1));
            engine.Evaluate(Ctx(psi: 70));

            string sidecarPath = Path.Combine(dir, "guard_pause_state.dat");
            Assert("G042 setup: file exists", File.Exists(sidecarPath));

            // Expiry is forced the same way as in G034. The file must be gone after the Tick that
            // ends the pause.
            SetPauseUntilPast(engine);
            engine.Tick();

            Assert("G042 pause state file deleted after natural Tick() expiry", !File.Exists(sidecarPath));
        }

        private static void G043_Persistence_RestoredPauseIsActive()
        {
            Title("G043 — Restored pause correctly blocks Evaluate from firing new rules");
            string dir = Path.Combine(TempDir, "g043");
            Directory.CreateDirectory(dir);

            var engine1 = NewEngine(dir);
            engine1.MasterEnabled = true;
            engine1.AddRule(MakeRule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 80,
                                      pauseDuration: 60));
            engine1.Evaluate(Ctx(psi: 70)); // activates pause, writes file

            // New engine restores pause state
            GuardEngine.SetDataDir(dir);
            var engine2 = GuardEngine.LoadFromFile(null);
            // The return value is not checked here, because G038 covers it. The Toast rule is
            // added only after the restore, and PSI 70 meets its condition, so any silence must
            // come from the restored pause.
            engine2.TryRestorePauseState();
            engine2.AddRule(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80));

            bool fired = false;
            engine2.Triggered += _ => fired = true;
            engine2.Evaluate(Ctx(psi: 70));

            Assert("G043 restored pause suppresses Evaluate on second engine instance", !fired);
        }

        // =================================================================
        // G044–G048 : MinLossUsdForStreak filter
        // =================================================================

        private static void G044_MinLoss_SmallLossNotCounted()
        {
            Title("G044 — Small losses below MinLossUsdForStreak do not count toward streak");
            // The raw streak of 3 would meet the threshold of 2. With MinLossUsdForStreak set,
            // though, the rule is expected to read only ConsecutiveLossesAboveMin, which is 1.
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 2);
            rule.MinLossUsdForStreak = 50.0; // only counts losses bigger than $50

            // Engine tracks 3 raw losses but only 1 above threshold
            var ctx = Ctx(losses: 3, lossesAboveMin: 1);
            bool fired = rule.Evaluate(ctx);

            Assert("G044 does not fire: lossesAboveMin=1 < threshold=2", !fired);
        }

        private static void G045_MinLoss_LargeLossCounted()
        {
            Title("G045 — Losses above MinLossUsdForStreak ARE counted");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 2);
            rule.MinLossUsdForStreak = 50.0;

            // Engine tracks 3 raw losses, 2 above threshold
            var ctx = Ctx(losses: 3, lossesAboveMin: 2);
            // The qualified count of 2 meets the threshold of 2 because the comparison is
            // inclusive. The raw count of 3 is irrelevant here.
            bool fired = rule.Evaluate(ctx);

            Assert("G045 fires: lossesAboveMin=2 >= threshold=2", fired);
        }

        private static void G046_MinLoss_ZeroThreshold_AllLossesCounted()
        {
            Title("G046 — MinLossUsdForStreak=0 uses raw ConsecutiveLosses (backward compat)");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 2);
            rule.MinLossUsdForStreak = 0.0; // no filtering

            var ctx = Ctx(losses: 2, lossesAboveMin: 0); // lossesAboveMin ignored when threshold=0
            // With MinLossUsdForStreak at 0, the raw count of 2 is compared and 2 >= 2 fires. The
            // qualified count of 0 would have kept the rule silent.
            bool fired = rule.Evaluate(ctx);

            Assert("G046 fires using raw streak (MinLossUsd=0)", fired);
        }

        private static void G047_MinLoss_WinDoesNotClearFilteredStreak()
        {
            Title("G047 — Filter logic is stateless in GuardRule (streak supplied by caller)");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 1);
            rule.MinLossUsdForStreak = 100.0;

            // qualifiedLosses = 0 (all losses were small) — rule should NOT fire
            var ctx = Ctx(losses: 5, lossesAboveMin: 0);
            // There are five raw losses but none qualifies. This shows the rule takes the
            // qualified count from the context as given, with no streak memory of its own.
            bool fired = rule.Evaluate(ctx);
            Assert("G047 silent: 5 raw losses but 0 above MinLoss threshold", !fired);
        }

        private static void G048_MinLoss_MixedLossesAboveAndBelow()
        {
            Title("G048 — Mixed losses: only those above threshold are in qualified count");
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.ConsecutiveLossesAtLeast, 3);
            rule.MinLossUsdForStreak = 50.0;

            bool firedLow  = rule.Evaluate(Ctx(losses: 3, lossesAboveMin: 2)); // only 2 qualified
            // The latch is reset between the two calls so it cannot mask the second. The first
            // call is not expected to fire, so the reset matters only if it does.
            rule.WasConditionMet = false;
            bool firedHigh = rule.Evaluate(Ctx(losses: 4, lossesAboveMin: 3)); // 3 qualified

            Assert("G048 does not fire with only 2 qualified losses (threshold=3)",  !firedLow);
            Assert("G048 fires with 3 qualified losses (threshold=3)",                firedHigh);
        }

        // =================================================================
        // G049–G053 : Master / rule gate conditions
        // =================================================================

        private static void G049_MasterDisabled_NeverFires()
        {
            Title("G049 — GuardEngine.MasterEnabled=false blocks all rules");
            var engine = NewEngine(Path.Combine(TempDir, "g049"));
            engine.MasterEnabled = false;
            // A threshold of 100 with PSI 1 makes the condition as easy to meet as possible, so
            // only MasterEnabled can keep the rule silent.
            engine.AddRule(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 100));

            bool fired = false;
            engine.Triggered += _ => fired = true;
            engine.Evaluate(Ctx(psi: 1));

            Assert("G049 no trigger when master disabled", !fired);
        }

        private static void G050_RuleDisabled_NeverFires()
        {
            Title("G050 — Individual rule Enabled=false is silent even with condition met");
            var engine = NewEngine(Path.Combine(TempDir, "g050"));
            engine.MasterEnabled = true;
            // Here the engine is enabled and only the rule is disabled. This is the engine-level
            // counterpart of G019.
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 100);
            rule.Enabled = false;
            engine.AddRule(rule);

            bool fired = false;
            engine.Triggered += _ => fired = true;
            engine.Evaluate(Ctx(psi: 1));

            Assert("G050 disabled rule never fires", !fired);
        }

        private static void G051_EmptyConditions_NeverFires()
        {
            Title("G051 — Rule with zero conditions never fires");
            var engine = NewEngine(Path.Combine(TempDir, "g051"));
            engine.MasterEnabled = true;
            // This is the same empty rule as G020, but evaluated through the engine and its
            // Triggered event.
            engine.AddRule(new GuardRule { Name = "EmptyRule", Action = GuardActionType.Toast });

            bool fired = false;
            engine.Triggered += _ => fired = true;
            engine.Evaluate(Ctx(psi: 1));

            Assert("G051 empty-condition rule never fires", !fired);
        }

        private static void G052_MasterEnabled_Toggle_WorksCorrectly()
        {
            Title("G052 — MasterEnabled can be toggled; rules fire only when enabled");
            var engine = NewEngine(Path.Combine(TempDir, "g052"));
            engine.MasterEnabled = false;
            engine.AddRule(MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 80));

            int fires = 0;
            // One counter spans both calls. A final value of 1 means the disabled call fired
            // nothing and the enabled call fired exactly once.
            engine.Triggered += _ => fires++;

            engine.Evaluate(Ctx(psi: 70));  // disabled — no fire
            engine.MasterEnabled = true;
            engine.Evaluate(Ctx(psi: 70));  // enabled — fires

            Assert("G052 rule fires only after MasterEnabled toggled true", fires == 1);
        }

        private static void G053_ZeroPsiThreshold_AlwaysFires()
        {
            Title("G053 — PsiBelow=0 is always false (PSI never goes below 0)");
            // Threshold 0 with PSI 0 is checked under strict less-than, where equal values never
            // meet the condition. The rule must therefore stay silent.
            var rule = MakeRule(GuardActionType.Toast, GuardConditionType.PsiBelow, 0);
            bool fired = rule.Evaluate(Ctx(psi: 0));
            Assert("G053 PsiBelow(0) silent at PSI=0 (strict less-than)", !fired);
        }

        // =================================================================
        // G054–G058 : Condition logic All vs Any
        // =================================================================

        private static void G054_AllLogic_BothMust_Fires()
        {
            Title("G054 — ALL logic: fires when every condition is met");
            // Under ALL logic, PSI 70 < 80 and streak 2 >= 2, so both conditions hold and the rule
            // fires.
            var rule = new GuardRule
            {
                Name  = "AllLogicRule",
                Action = GuardActionType.Toast,
                Logic  = GuardConditionLogic.All,
                Conditions =
                {
                    new GuardCondition { Type = GuardConditionType.PsiBelow,               Threshold = 80 },
                    new GuardCondition { Type = GuardConditionType.ConsecutiveLossesAtLeast, Threshold = 2  },
                }
            };
            bool fired = rule.Evaluate(Ctx(psi: 70, losses: 2));
            Assert("G054 ALL: both met → fires", fired);
        }

        private static void G055_AllLogic_OnlyOneMet_Silent()
        {
            Title("G055 — ALL logic: silent when only one of two conditions is met");
            // The losses threshold is raised to 3, so the streak of 2 misses it while PSI 70 still
            // meets the threshold of 80.
            var rule = new GuardRule
            {
                Name  = "AllLogicRule2",
                Action = GuardActionType.Toast,
                Logic  = GuardConditionLogic.All,
                Conditions =
                {
                    new GuardCondition { Type = GuardConditionType.PsiBelow,                Threshold = 80 },
                    new GuardCondition { Type = GuardConditionType.ConsecutiveLossesAtLeast, Threshold = 3  },
                }
            };
            // PSI met, losses NOT met
            bool fired = rule.Evaluate(Ctx(psi: 70, losses: 2));
            Assert("G055 ALL: only PSI met, losses not → silent", !fired);
        }

        private static void G056_AnyLogic_OneMet_Fires()
        {
            Title("G056 — ANY logic: fires when at least one condition is met");
            // The losses threshold of 5 is not met by a streak of 2. ANY logic needs only the PSI
            // condition.
            var rule = new GuardRule
            {
                Name   = "AnyLogicRule",
                Action = GuardActionType.Toast,
                Logic  = GuardConditionLogic.Any,
                Conditions =
                {
                    new GuardCondition { Type = GuardConditionType.PsiBelow,                Threshold = 80 },
                    new GuardCondition { Type = GuardConditionType.ConsecutiveLossesAtLeast, Threshold = 5  },
                }
            };
            // PSI met, losses NOT met — ANY fires
            bool fired = rule.Evaluate(Ctx(psi: 70, losses: 2));
            Assert("G056 ANY: only PSI met → fires", fired);
        }

        private static void G057_AnyLogic_NeitherMet_Silent()
        {
            Title("G057 — ANY logic: silent when no condition is met");
            var rule = new GuardRule
            {
                Name   = "AnyLogicRule2",
                Action = GuardActionType.Toast,
                Logic  = GuardConditionLogic.Any,
                Conditions =
                {
                    new GuardCondition { Type = GuardConditionType.PsiBelow,                Threshold = 80 },
                    new GuardCondition { Type = GuardConditionType.ConsecutiveLossesAtLeast, Threshold = 5  },
                }
            };
            // PSI 90 is above 80 and the streak of 3 is below 5, so no condition holds.
            bool fired = rule.Evaluate(Ctx(psi: 90, losses: 3));
            Assert("G057 ANY: neither met → silent", !fired);
        }

        private static void G058_AnyLogic_BothMet_FiresOnce()
        {
            Title("G058 — ANY logic: fires exactly once even when both conditions are met");
            // Evaluate returns one bool per call, so "fires once" here means the first call
            // returns true and the latch silences the identical second call.
            var rule = new GuardRule
            {
                Name   = "AnyBothMet",
                Action = GuardActionType.Toast,
                Logic  = GuardConditionLogic.Any,
                Conditions =
                {
                    new GuardCondition { Type = GuardConditionType.PsiBelow,                Threshold = 80 },
                    new GuardCondition { Type = GuardConditionType.ConsecutiveLossesAtLeast, Threshold = 2  },
                }
            };
            // Both met simultaneously
            bool fired = rule.Evaluate(Ctx(psi: 70, losses: 3));
            Assert("G058 ANY with both met fires once (not twice)", fired);

            // Second eval — should be silent due to latch
            bool fired2 = rule.Evaluate(Ctx(psi: 70, losses: 3));
            Assert("G058 second eval suppressed by latch", !fired2);
        }

        // =================================================================
        // G059–G062 : RiskAlert action
        // =================================================================

        private static void G059_RiskAlert_FlagOnWhenConditionMet()
        {
            Title("G059 — RiskAlert: RiskAlertActive flag set when condition met");
            // RiskAlertActive is read from the rule itself, with no engine involved.
            var rule = MakeRule(GuardActionType.RiskAlert, GuardConditionType.PsiBelow, 80);
            rule.Evaluate(Ctx(psi: 70));
            Assert("G059 RiskAlertActive=true when condition met", rule.RiskAlertActive);
        }

        private static void G060_RiskAlert_FlagOffWhenConditionClears()
        {
            Title("G060 — RiskAlert: RiskAlertActive clears when condition goes false");
            // The flag is expected to follow the condition, dropping as soon as PSI rises to 90.
            var rule = MakeRule(GuardActionType.RiskAlert, GuardConditionType.PsiBelow, 80);
            rule.Evaluate(Ctx(psi: 70));   // fires, sets flag
            rule.Evaluate(Ctx(psi: 90));   // condition false, clears flag
            Assert("G060 RiskAlertActive=false when condition no longer met", !rule.RiskAlertActive);
        }

        private static void G061_RiskAlert_FiresOncePerEntry()
        {
            Title("G061 — RiskAlert: Triggered event fires exactly once per condition entry");
            // This is the same latch behaviour as G013, but counted through the engine's Triggered
            // event for a RiskAlert rule.
            var engine = NewEngine(Path.Combine(TempDir, "g061"));
            engine.MasterEnabled = true;
            engine.AddRule(MakeRule(GuardActionType.RiskAlert, GuardConditionType.PsiBelow, 80));

            int fires = 0;
            engine.Triggered += _ => fires++;

            // Rapid-fire the same condition three times — latch should prevent extras
            engine.Evaluate(Ctx(psi: 70));
            engine.Evaluate(Ctx(psi: 70));
            engine.Evaluate(Ctx(psi: 70));

            Assert("G061 RiskAlert Triggered fires exactly once per condition entry", fires == 1);
        }

        private static void G062_RiskAlert_RefiresAfterClearAndReentry()
        {
            Title("G062 — RiskAlert: Triggered fires again after condition clears then re-enters");
            var engine = NewEngine(Path.Combine(TempDir, "g062"));
            engine.MasterEnabled = true;
            engine.AddRule(MakeRule(GuardActionType.RiskAlert, GuardConditionType.PsiBelow, 80));

            int fires = 0;
            // The expected count is 2: one fire per entry and none for the exit call in between.
            engine.Triggered += _ => fires++;

            engine.Evaluate(Ctx(psi: 70));   // entry 1 → fires
            engine.Evaluate(Ctx(psi: 90));   // exit (condition clears)
            engine.Evaluate(Ctx(psi: 70));   // entry 2 → fires again

            Assert("G062 RiskAlert fires on each fresh condition entry", fires == 2);
        }

        // =================================================================
        // G063–G067 : Legacy Disconnect backward compat
        // =================================================================

        private static void G063_LegacyDisconnect_SetsIsPauseActive()
        {
            Title("G063 — Legacy Disconnect action sets IsPauseActive");
            var engine = NewEngine(Path.Combine(TempDir, "g063"));
            engine.MasterEnabled = true;
            // Legacy Disconnect uses LockMinutes, not PauseDurationMinutes
            var rule = new GuardRule
            {
                Name        = "OldDisconnect",
                Action      = GuardActionType.Disconnect,
                LockMinutes = 15,
            };
            // Conditions is filled with Add after the object initializer. No PauseDurationMinutes
            // or ConfirmationSeconds is set on this rule, only LockMinutes.
            rule.Conditions.Add(new GuardCondition { Type = GuardConditionType.PsiBelow, Threshold = 80 });
            engine.AddRule(rule);
            // PSI 70 meets the condition on the first call, and the pause is expected to be active
            // immediately afterwards.
            engine.Evaluate(Ctx(psi: 70));

            Assert("G063 legacy Disconnect sets IsPauseActive", engine.IsPauseActive);
        }

        private static void G064_LegacyDisconnect_UsesLockMinutes()
        {
            Title("G064 — Legacy Disconnect uses LockMinutes for pause duration");
            var engine = NewEngine(Path.Combine(TempDir, "g064"));
            engine.MasterEnabled = true;
            var rule = new GuardRule
            {
                Name        = "OldDisconnect2",
                Action      = GuardActionType.Disconnect,
                LockMinutes = 20,
            };
            rule.Conditions.Add(new GuardCondition { Type = GuardConditionType.PsiBelow, Threshold = 80 });
            engine.AddRule(rule);
            engine.Evaluate(Ctx(psi: 70));

            // LockMinutes is 20 against a 19-minute floor, and the extra minute absorbs elapsed
            // time. A pause taken from any shorter duration would fail this check.
            AssertGreater("G064 PauseRemaining > 19 min (LockMinutes=20)", engine.PauseRemaining.TotalMinutes, 19);
        }

        private static void G065_LegacyDisconnect_IsDisconnectActive()
        {
            Title("G065 — Legacy Disconnect sets IsDisconnectActive for backward compat");
            var engine = NewEngine(Path.Combine(TempDir, "g065"));
            engine.MasterEnabled = true;
            var rule = new GuardRule
            {
                Name        = "OldDisconnect3",
                Action      = GuardActionType.Disconnect,
                LockMinutes = 15,
            };
            rule.Conditions.Add(new GuardCondition { Type = GuardConditionType.PsiBelow, Threshold = 80 });
            engine.AddRule(rule);
            engine.Evaluate(Ctx(psi: 70));

            // This checks the separate IsDisconnectActive flag rather than IsPauseActive, with the
            // same legacy rule shape as G063.
            Assert("G065 IsDisconnectActive true for legacy Disconnect", engine.IsDisconnectActive);
        }

        private static void G066_LegacyDisconnect_TickExpires()
        {
            Title("G066 — Legacy Disconnect pause expires via Tick()");
            var engine = NewEngine(Path.Combine(TempDir, "g066"));
            engine.MasterEnabled = true;
            var rule = new GuardRule
            {
                Name        = "OldDisconnect4",
                Action      = GuardActionType.Disconnect,
                LockMinutes = 1,
            };
            rule.Conditions.Add(new GuardCondition { Type = GuardConditionType.PsiBelow, Threshold = 80 });
            engine.AddRule(rule);
            engine.Evaluate(Ctx(psi: 70));

            // The back-date and Tick steps are the same as in G034, applied to a pause started by
            // LockMinutes.
            SetPauseUntilPast(engine);
            engine.Tick();

            Assert("G066 legacy Disconnect pause expires via Tick()", !engine.IsPauseActive);
        }

        private static void G067_LegacyDisconnect_ForceResetClears()
        {
            Title("G067 — Legacy Disconnect cleared by ForceReset");
            var engine = NewEngine(Path.Combine(TempDir, "g067"));
            engine.MasterEnabled = true;
            var rule = new GuardRule
            {
                Name        = "OldDisconnect5",
                Action      = GuardActionType.Disconnect,
                LockMinutes = 60,
            };
            rule.Conditions.Add(new GuardCondition { Type = GuardConditionType.PsiBelow, Threshold = 80 });
            engine.AddRule(rule);
            engine.Evaluate(Ctx(psi: 70));

            engine.ForceReset();
            // Both flags must be cleared by ForceReset. Checking only IsPauseActive would miss a
            // leftover disconnect flag.
            Assert("G067 legacy Disconnect cleared by ForceReset", !engine.IsPauseActive);
            Assert("G067 IsDisconnectActive false after ForceReset", !engine.IsDisconnectActive);
        }

        // =================================================================
        // Shared reflection helper — back-dates _pauseUntil for Tick tests
        // =================================================================

        private static void SetPauseUntilPast(GuardEngine engine)
        {
            try
            {
                // Looks up a private instance field by name. Renaming _pauseUntil in GuardEngine
                // therefore turns this helper into a no-op.
                var field = typeof(GuardEngine).GetField(
                    "_pauseUntil",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance);
                // A missing field returns without logging anything. The calling tests then run
                // against the real end time.
                if (field == null) return;
                // Sets the end time to one second after DateTime.MinValue, which is in the past
                // for any current clock.
                field.SetValue(engine, DateTime.MinValue.AddSeconds(1));
            }
            catch (Exception ex)
            {
                // Failures from GetField or SetValue, such as a field of a different type, are
                // logged as WARN lines. WARN lines do not change the pass or fail counts.
                Warn("SetPauseUntilPast via reflection failed: " + ex.Message);
            }
        }

        // =================================================================
        // Assert / logging primitives
        // =================================================================

        private static void Assert(string label, bool condition)
        {
            // Each call adds exactly one line and one count. The label is the only record of which
            // test produced the line.
            if (condition) { _passed++; _log.AppendLine($"  PASS  {label}"); }
            else           { _failed++; _log.AppendLine($"  FAIL  {label}"); }
        }

        private static void AssertGreater(string label, double actual, double expected)
        {
            // The comparison is strict greater-than, matching labels such as "PauseRemaining > 14
            // min". The actual value is logged with three decimals, for example 14.998.
            if (actual > expected)
            {
                _passed++;
                _log.AppendLine($"  PASS  {label}  (actual={actual:F3})");
            }
            else
            {
                _failed++;
                // The FAIL line also shows the bound. An actual of 13.500 against 14 reads
                // "actual=13.500 expected > 14".
                _log.AppendLine($"  FAIL  {label}  (actual={actual:F3} expected > {expected})");
            }
        }

        private static void Banner(string text)
        {
            _log.AppendLine();
            // The framing lines are 72 characters wide and do not depend on the text length.
            _log.AppendLine(new string('=', 72));
            _log.AppendLine("  " + text);
            _log.AppendLine(new string('=', 72));
        }

        private static void Section(string text)
        {
            _log.AppendLine();
            // Pads the header with box-drawing dashes to a fixed width, so a 40-character title
            // gets 26 dashes. Math.Max clamps the count at zero, because new string with a
            // negative count throws for titles longer than 66 characters.
            _log.AppendLine("── " + text + " " +
                            new string('─', Math.Max(0, 66 - text.Length)));
        }

        private static void Title(string text)
        {
            _log.AppendLine();
            // Titles are indented two spaces, the same as PASS and FAIL lines, with a blank line
            // before each test.
            _log.AppendLine("  " + text);
        }

        private static void Warn(string text)
        {
            // Warnings are indented like PASS lines but add to neither count.
            _log.AppendLine("  WARN  " + text);
        }
    }
}
