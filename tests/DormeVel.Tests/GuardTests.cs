/*
 * Drives the Guard through its jobs and the acceptance run. The jobs are: rules firing on ticks
 * and trade closes, hard limits on entry orders, holds and the Strict lock, and saving settings,
 * holds, latches and the day's book. Each test builds a GuardTestWorld in its own subfolder with
 * the clock fixed at 15:00 UTC. It then feeds PSI ticks, trades, fills and entry intents through
 * GuardRuntime and reads back GuardStep events, holds and files. Boot repeats the start-up order
 * over an existing folder to check what a restart restores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Xunit;

namespace NinjaTrader.NinjaScript.AddOns.Tests
{
    /// <summary>GuardEngine's data folder is one static setting: these classes never run side by side.</summary>
    [CollectionDefinition("GuardEngine data folder", DisableParallelization = true)]
    public class GuardEngineCollection { }

    /// <summary>
    /// The Guard's jobs through GuardRuntime and GuardEngine joined as DormeVel joins them
    /// (SetDataDir + LoadFromFile, new PersonBook, new GuardRuntime, Step, Restore), on the
    /// suite's own GuardTestWorld. Winter dates, so the 17:00 New York close is 22:00 UTC with or
    /// without the Windows zone.
    /// </summary>
    [Collection("GuardEngine data folder")]
    public class GuardTests : IDisposable
    {
        static readonly DateTime Jan14 = new DateTime(2026, 1, 14, 15, 0, 0, DateTimeKind.Utc);   // 10:00 New York
        /// <summary>
        /// 17:00 New York on the same day, which is 22:00 UTC under the five-hour winter offset; a
        /// zero-minute pause and the daily trade limit both run until this time.
        /// </summary>
        static readonly DateTime Close14 = new DateTime(2026, 1, 14, 22, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// One root folder per test instance; World makes a named subfolder under it, so a test can
        /// keep several worlds apart.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "dv-guard-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

        /// <summary>
        /// When settings are given they are XML-serialized into the config file before the world is
        /// built, so the world starts from a config already on disk; the clock is then fixed at
        /// Jan14.
        /// </summary>
        GuardTestWorld World(string name, GuardConfig settings = null)
        {
            string dir = Path.Combine(_root, name);
            Directory.CreateDirectory(dir);
            if (settings != null)
                using (var f = File.Create(Path.Combine(dir, GuardEngine.ConfigFileName)))
                    new XmlSerializer(typeof(GuardConfig)).Serialize(f, settings);
            var w = new GuardTestWorld(dir);
            w.Clock.UtcNow = Jan14;
            return w;
        }

        /// <summary>
        /// Builds a rule with one condition, named from its action and condition type; minutes sets
        /// the pause length and mode sets what the pause does.
        /// </summary>
        static GuardRule Rule(GuardActionType a, GuardConditionType t, double threshold, int minutes = 5,
                              PauseModeType mode = PauseModeType.CancelOrders)
        {
            return new GuardRule
            {
                Name = a + "_" + t, Action = a, PauseDurationMinutes = minutes, PauseMode = mode,
                Conditions = { new GuardCondition { Type = t, Threshold = threshold } }
            };
        }

        /// <summary>
        /// Sends an entry intent for account A on the world's contract, stamped with the world's
        /// clock; side +1 buys, -1 sells, and net is the position the order is judged against.
        /// </summary>
        static EntryVerdict Order(GuardTestWorld w, string id, int side, double qty, int net = 0, string type = "Limit")
        {
            return w.Rt.OnEntryOrder(new EntryIntent
            {
                Account = "A", Contract = GuardTestWorld.Contract, Root = "MNQ", OrderId = id, OrderName = "",
                OrderType = type, Side = side, Qty = qty, NetPosition = net, At = w.Clock.UtcNow
            });
        }

        // What DormeVel does at start-up, over the same folder and clock.
        static (GuardEngine engine, PersonBook book, GuardRuntime rt, List<GuardStep> steps) Boot(GuardTestWorld w)
        {
            // SetDataDir must come before LoadFromFile, and Step must be subscribed before
            // Restore, so the step that Restore raises is captured.
            GuardEngine.SetDataDir(w.Dir);
            var engine = GuardEngine.LoadFromFile(null);
            var book = new PersonBook();
            var rt = new GuardRuntime(engine, book, w.Clock, w.Dir, null);
            var steps = new List<GuardStep>();
            rt.Step += steps.Add;
            rt.Restore();
            return (engine, book, rt, steps);
        }

        // ---------------------------------------------------------------- job 1: rules

        [Fact]
        public void RulesFireOnTicksAndTradeClosesAndTheStepSaysWhatToDo()
        {
            var w = World("rules");
            var ack = w.Add(Rule(GuardActionType.Acknowledge, GuardConditionType.PsiBelow, 50));
            // A zero-minute pause that disconnects and flattens; with Any logic, one trade losing
            // more than 100 fires it on its own.
            var stop = Rule(GuardActionType.TradingPause, GuardConditionType.SingleTradeLossExceeds, 100, minutes: 0, mode: PauseModeType.Disconnect);
            stop.Logic = GuardConditionLogic.Any;
            stop.AutoFlattenOnPause = true;
            stop.Conditions.Add(new GuardCondition { Type = GuardConditionType.SessionPnlBelow, Threshold = 1000 });
            w.Add(stop);

            // PSI 40 is below 50, so the Acknowledge rule fires and leaves an AckBlock hold that
            // refuses entries until OnAcknowledged is called.
            w.Tick(40);
            GuardStep s = w.Steps.Last();
            Assert.Equal(new[] { ack }, s.Acknowledge);
            Assert.Contains(s.HoldsAfter, h => h.Source == HoldSource.AckBlock && h.RuleIds.Contains(ack.Id));
            Assert.Equal("acknowledge first", Order(w, "o1", +1, 1).Reason);
            w.Rt.OnAcknowledged(new[] { ack.Id });
            // Once acknowledged, an order of the same kind passes.
            Assert.False(Order(w, "o2", +1, 1).Cancel);

            w.Trade(-150);                                   // closes at 15:00:30, a single loss over 100
            GuardStep p = w.Steps.Single(x => x.Fired.Contains(stop));
            Assert.True(p.DisconnectNow && p.FlattenNow);
            // The rule's hold appears only in HoldsAfter, so the step that fires the rule is the
            // same step that sets its hold.
            Assert.DoesNotContain(p.HoldsBefore, h => h.Source == HoldSource.Rule);
            GuardHold hold = p.HoldsAfter.Single(h => h.Source == HoldSource.Rule);
            Assert.Equal(PauseModeType.Disconnect, hold.Mode);
            Assert.Equal(Close14, hold.UntilUtc);            // 0 minutes: until the 17:00 New York close
            Assert.Equal(1, w.Fired(ack));                   // latched: the trade's levels pass left it alone
        }

        [Fact]
        public void RuleBranchesAllAnyLatchAndMasterSwitch()
        {
            var w = World("branches");
            // Three rules on PSI below a level: both needs low PSI and a loss streak of two, any
            // needs either one, and risk raises a risk alert.
            var both = Rule(GuardActionType.Toast, GuardConditionType.PsiBelow, 50);
            both.Conditions.Add(new GuardCondition { Type = GuardConditionType.ConsecutiveLossesAtLeast, Threshold = 2 });
            var any = Rule(GuardActionType.Toast, GuardConditionType.PsiBelow, 50);
            any.Logic = GuardConditionLogic.Any;
            any.Conditions.Add(new GuardCondition { Type = GuardConditionType.ConsecutiveLossesAtLeast, Threshold = 2 });
            var risk = Rule(GuardActionType.RiskAlert, GuardConditionType.PsiBelow, 60);
            w.Add(both); w.Add(any); w.Add(risk);

            w.Tick(40);                                      // PSI met, no losses yet
            Assert.Equal(0, w.Notified(both));
            Assert.Equal(1, w.Notified(any));
            Assert.True(w.Engine.IsRiskAlertActive);
            w.Trade(-10); w.Trade(-10);                      // streak 2 with PSI still 40
            Assert.Equal(1, w.Notified(both));
            Assert.Equal(2, w.Notified(any));                // latched, but a loss streak that grows fires again
            Assert.Equal(1, w.Fired(risk));                  // latched: still met, no re-fire
            w.SetMaster(false);
            w.Tick(90); w.Tick(40);                          // not judged: the latch is untouched
            Assert.Equal(1, w.Fired(risk));
            w.SetMaster(true);
            // PSI 90 clears the risk condition, which ends the alert and resets the latch, so the
            // PSI 40 that follows fires the rule a second time.
            w.Tick(90);
            Assert.False(w.Engine.IsRiskAlertActive);
            w.Tick(40);
            Assert.Equal(2, w.Fired(risk));
        }

        [Fact]
        public void AnAcknowledgeFiredDuringAPauseWaitsForItsEnd()
        {
            var w = World("queued");
            // PSI 40 meets both rules, the 10-minute pause at 60 and the Acknowledge at 50; the
            // acknowledge is queued rather than shown while the pause holds.
            var pause = w.Add(Rule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 60, minutes: 10));
            var ack = w.Add(Rule(GuardActionType.Acknowledge, GuardConditionType.PsiBelow, 50));
            w.Tick(40);
            Assert.Empty(w.Steps.Last().Acknowledge);
            Assert.Equal(new[] { ack.Id }, w.Rt.Readout.QueuedAcknowledgeRuleIds);
            // Eleven minutes takes the clock past the 10-minute pause, so the next tick ends the
            // pause and brings out the queued acknowledge.
            w.Advance(11);
            w.Tick(40);
            GuardStep s = w.Steps.Last();
            Assert.Equal(new[] { ack }, s.Acknowledge);
            Assert.Null(w.HoldOf(pause));
            Assert.Equal(HoldSource.AckBlock, w.HoldOf(ack).Source);
            Assert.Empty(w.Rt.Readout.QueuedAcknowledgeRuleIds);
        }

        // ---------------------------------------------------------------- job 2: hard limits

        [Fact]
        public void HardLimitsRefuseEntriesWithAReasonButNeverExits()
        {
            // Order limits are on and Market entries are blocked by name; an order sent below as
            // "market" in lower case is still refused.
            var w = World("limits", new GuardConfig { EnforceOrderLimits = true, BlockedEntryOrderTypes = { "Market" } });
            // Today's direction comes back from guard_state.json at start-up.
            File.WriteAllText(w.StatePath, "{\"v\":1,\"holds\":[],\"queuedAck\":[],\"direction\":{\"side\":\"LongOnly\",\"root\":\"\","
                + "\"until\":\"" + Close14.ToString("o") + "\"}}");
            // Restart reloads from the folder and picks up the direction just written: long only
            // until Close14.
            w.Restart();
            GuardEngine e = w.Engine;
            // Each setter returns true when it accepts the value: one decision a day, two
            // contracts at most, and a ten-minute wait after each trade.
            Assert.True(e.TrySetDailyTradeLimit(1) && e.TrySetHardMaxContracts(2) && e.TrySetWaitAfterTrade(10));

            Assert.Equal("max contracts 2", Order(w, "o1", +1, 3).Reason);
            Assert.Equal("blocked order type market", Order(w, "o2", +1, 1, type: "market").Reason);
            Assert.Equal("direction", Order(w, "o3", -1, 1).Reason);
            Assert.False(Order(w, "o4", +1, 1).Cancel);
            // The fill of o4 is the day's one decision, so the daily trade limit hold starts at
            // once and lasts until Close14.
            w.Fill("A", +1, 1, 100, "o4");                   // the day's one decision
            Assert.Contains(w.Engine.HoldsAt(w.Clock.UtcNow), h => h.Source == HoldSource.DailyTradeLimit && h.UntilUtc == Close14);
            // Net 1 plus 1 is 2, within the cap of 2; the next order would add 2 to 1, making 3,
            // and is refused.
            Assert.False(Order(w, "o5", +1, 1, net: 1).Cancel);                // adds to it, 2 <= cap
            Assert.Equal("max contracts 2", Order(w, "o6", +1, 2, net: 1).Reason);
            // A sell against a long position of 1 counts as an exit here, even at 5 contracts and
            // with the blocked Market type.
            Assert.False(Order(w, "o7", -1, 5, net: 1, type: "Market").Cancel); // an exit: nothing stops it
            w.Advance(1);
            // Closing the position one minute after it opened starts the ten-minute wait from the
            // close time.
            w.Fill("A", -1, 1, 101, "o7");
            GuardHold wait = w.Engine.ActiveHolds.Single(h => h.Source == HoldSource.WaitAfterTrade);
            Assert.Equal(w.Clock.UtcNow.AddMinutes(10), wait.UntilUtc);
            Assert.Equal("daily trade limit", Order(w, "o8", +1, 1).Reason);
            Assert.Equal("direction", Order(w, "o3", -1, 1).Reason);            // a repeated id keeps its verdict
        }

        // ---------------------------------------------------------------- job 3: holds

        [Fact]
        public void HoldsEndOnTheTickAndAReFiredRuleExtendsItsOwn()
        {
            var w = World("holds");
            // LockMinutes of 5 keeps the disconnect in force for five minutes from the latest
            // firing.
            var rule = w.Add(Rule(GuardActionType.Disconnect, GuardConditionType.PsiBelow, 50));
            rule.LockMinutes = 5;
            w.Tick(40);
            // PSI 60 clears the condition and PSI 40 meets it again at 15:01, so the rule fires a
            // second time. That moves the end of the same hold to 15:06 instead of adding another
            // hold.
            w.Advance(1); w.Tick(60); w.Tick(40);           // clears, crosses again: fires again
            Assert.Equal(2, w.Fired(rule));
            GuardHold h = w.Engine.ActiveHolds.Single();
            Assert.Equal(Jan14.AddMinutes(6), h.UntilUtc);
            // Only one step asks to disconnect, because the second firing extended a hold already
            // in force.
            Assert.Equal(1, w.Steps.Count(s => s.DisconnectNow));
            w.Advance(5); w.Tick(40);                        // 15:06 is its end
            Assert.Empty(w.Engine.ActiveHolds);
            Assert.Equal(1, w.Released(rule));
            // Ending a Disconnect hold asks for a reconnect in the same step.
            Assert.True(w.Steps.Last().ReconnectNow);
            Assert.Equal(2, w.Fired(rule));                  // still met: no new lock
        }

        [Fact]
        public void StrictLockRefusesTheOverrideAndLooseningUntilItEnds()
        {
            // Strict mode with a 30-minute lock and a daily trade limit of 3; the pause rule
            // itself lasts 60 minutes.
            var w = World("strict", new GuardConfig { StrictModeEnabled = true, StrictModeLockMinutes = 30, DailyTradeLimit = 3 });
            var rule = w.Add(Rule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 50, minutes: 60));
            // With no lock engaged yet, ForceReset succeeds even though strict mode is configured.
            Assert.True(w.ForceReset());                     // nothing to refuse yet
            w.Tick(40);
            GuardEngine e = w.Engine;
            Assert.True(e.IsStrictLockActive);
            // The lock runs 30 minutes from the firing at 15:00, which is until 15:30 UTC.
            Assert.Equal(Jan14.AddMinutes(30), e.StrictLockUntil.ToUniversalTime());
            Assert.False(w.ForceReset());
            Assert.NotNull(w.HoldOf(rule));
            Assert.Equal("Strict Lock is engaged", e.AccountReleaseBlockedReason());
            // Going from a limit of 3 to 0 counts as loosening and is refused while the lock is
            // engaged.
            Assert.False(e.TrySetDailyTradeLimit(0));
            Assert.True(e.TrySetDailyTradeLimit(2));         // tightening is always allowed
            // Switching the Guard off is ignored during the lock, and the setter leaves it on.
            e.MasterEnabled = false;
            Assert.True(e.MasterEnabled);

            // 31 minutes passes the 30-minute lock but not the 60-minute pause, which is why a
            // Guard lock is still reported until ForceReset clears it.
            w.Advance(31);
            e.Tick();
            Assert.False(e.IsStrictLockActive);
            Assert.Equal("a Guard lock is in force", e.AccountReleaseBlockedReason());
            Assert.True(w.ForceReset());
            Assert.Null(w.HoldOf(rule));
            Assert.False(w.StateHasHold(rule));              // the override is saved at once
            Assert.Null(e.AccountReleaseBlockedReason());
        }

        // ---------------------------------------------------------------- job 4: persistence

        [Fact]
        public void ARestartRestoresSettingsHoldsLatchesAndTheDaysBook()
        {
            var w = World("persist");
            // These settings are set on the engine with no separate save step; the restart below
            // shows they reached the config file.
            w.Engine.EnforceOrderLimits = true;
            w.Engine.TrySetDailyTradeLimit(3);
            var pause = w.Add(Rule(GuardActionType.TradingPause, GuardConditionType.SessionPnlBelow, 100, minutes: 30));
            var toast = w.Add(Rule(GuardActionType.Toast, GuardConditionType.PsiBelow, 50));
            w.Tick(40);
            w.Trade(-200);                                   // the lock is written at once, the toast's latch with it
            DateTime until = w.HoldOf(pause).UntilUtc;
            Assert.True(w.StateHasHold(pause));
            Assert.Equal(2, File.ReadAllLines(Path.Combine(w.Dir, GuardRuntime.JournalFileName)).Length);

            var (e2, book, rt, steps) = Boot(w);             // settings were saved as they were set
            Assert.True(e2.EnforceOrderLimits);
            Assert.Equal(3, e2.DailyTradeLimit);
            Assert.Equal(new[] { pause.Id, toast.Id }, e2.Rules.Select(r => r.Id));
            // The hold comes back with its original end time, not a time recomputed at restart.
            Assert.Equal(until, e2.ActiveHolds.Single().UntilUtc);
            Assert.Contains(steps.Single().HoldsAfter, h => h.RuleIds.Contains(pause.Id));
            // The day's book is rebuilt too: one decision, and the -200 realized by the single
            // losing trade.
            Assert.Equal(1, book.DecisionsToday);
            Assert.Equal(-200, book.RealizedToday);
            // PSI 40 would fire the toast again if its latch had not been restored.
            rt.OnTick(40, null);
            Assert.DoesNotContain(steps, s => s.Fired.Count > 0); // both latches came back

            // A 1.5.8 pause file is carried over once, onto the rule's id, and deleted.
            string legacy = Path.Combine(w.Dir, GuardEngine.LegacyPauseFileName);
            // ForceReset clears the restored pause, so the legacy file is the only source of a
            // hold on the next boot.
            e2.ForceReset();
            // The legacy format is a local ISO time, a bar, then the rule's name; on load the hold
            // is matched to the rule by that name and stored under the rule's id.
            File.WriteAllText(legacy, w.Clock.UtcNow.AddMinutes(20).ToLocalTime().ToString("o") + "|" + pause.Name);
            var (e3, _, _, _) = Boot(w);
            Assert.Equal(w.Clock.UtcNow.AddMinutes(20), e3.HoldsAt(w.Clock.UtcNow).Single(h => h.RuleIds.Contains(pause.Id)).UntilUtc);
            Assert.False(File.Exists(legacy));
            Assert.True(w.StateHasHold(pause));              // now it lives in guard_state.json
        }

        [Fact]
        public void DrainingTheFillsLeavesABrokerFlatQueuedForTheJournal()
        {
            // A book used on its own, without the runtime: one buy fill, then the broker reports
            // the contract flat.
            var book = new PersonBook();
            book.Ingest(new FillFact
            {
                Account = "A", FillId = "f1", Contract = GuardTestWorld.Contract, Root = "MNQ", Side = +1, Qty = 1,
                Price = 100, PointValue = 1.0, OrderId = "o1", OrderName = "", At = Jan14, BrokerTimeUtc = Jan14
            });
            // Closing the leg on the broker's word one minute later queues one journal line for
            // the flat.
            book.CloseLegByBrokerTruth("A", GuardTestWorld.Contract, null, Jan14.AddMinutes(1));
            Assert.Single(book.PendingJournalLines());
            Assert.Single(book.DrainJournal());              // the flat, still to be written
        }

        [Fact]
        public void UnreadableFilesAreSetAsideAndTheGuardStartsClean()
        {
            var w = World("bad");
            // Truncated JSON and unfinished XML: both files are moved aside with a .bad- suffix,
            // and the Guard boots on, with no rules and no holds.
            File.WriteAllText(w.StatePath, "{\"holds\":[{");
            File.WriteAllText(Path.Combine(w.Dir, GuardEngine.ConfigFileName), "<GuardConfig><Rules>");
            var (e, _, _, _) = Boot(w);
            Assert.Empty(e.Rules);
            Assert.True(e.MasterEnabled);
            Assert.Empty(e.ActiveHolds);
            Assert.Single(Directory.GetFiles(w.Dir, "guard_state.json.bad-*"));
            Assert.Single(Directory.GetFiles(w.Dir, GuardEngine.ConfigFileName + ".bad-*"));
            Assert.False(w.StateHasHold());                  // a fresh state file was written
            // Called directly, RestoreState throws FormatException on unreadable text, unlike the
            // boot above.
            Assert.Throws<FormatException>(() => e.RestoreState("[1,2", w.Clock.UtcNow));
        }

        [Fact]
        public void StateBodyIsStableAndItsLockPartFollowsTheHolds()
        {
            var w = World("state");
            w.Add(Rule(GuardActionType.TradingPause, GuardConditionType.PsiBelow, 50));
            // SerializeState returns the state body and, through the out value, a lock part; with
            // no holds, neither one changes when the time moves an hour later.
            string a = w.Engine.SerializeState(Jan14, out string lockA);
            Assert.Equal(a, w.Engine.SerializeState(Jan14.AddHours(1), out string lockA2));
            Assert.Equal(lockA, lockA2);
            // The firing adds a five-minute hold, which must change the lock part.
            w.Tick(40);
            w.Engine.SerializeState(Jan14, out string lockB);
            Assert.NotEqual(lockA, lockB);
            // The state is parsed back as JSON to reach the single hold's until field.
            var st = (Dictionary<string, object>)MiniJson.Parse(w.Engine.SerializeState(Jan14, out _));
            var hold = (Dictionary<string, object>)MiniJson.Arr(st, "holds").Single();
            // The until field reads back as 15:05 UTC, five minutes after the firing.
            Assert.Equal(Jan14.AddMinutes(5), MiniJson.ParseT(MiniJson.Str(hold, "until")));
        }

        [Fact]
        public void JournalValuesRoundTrip()
        {
            // A tick count ending in 1 checks that T and ParseT keep full tick precision through
            // the text.
            var t = new DateTime(636000000000000001L, DateTimeKind.Utc);
            // The string holds a quote, a backslash, a newline and a control character, each of
            // which Q must escape; NaN and 0.1 test how numbers are written.
            string line = "{\"s\":" + MiniJson.Q("a\"b\\\n\u0001") + ",\"n\":" + MiniJson.N(double.NaN) + ",\"x\":" + MiniJson.N(0.1)
                          + ",\"t\":" + MiniJson.Q(MiniJson.T(t)) + ",\"z\":null,\"b\":true}";
            var m = (Dictionary<string, object>)MiniJson.Parse(line);
            Assert.Equal("a\"b\\\n\u0001", MiniJson.Str(m, "s"));
            Assert.True(double.IsNaN(MiniJson.Num(m, "n")));
            Assert.Equal(0.1, MiniJson.Num(m, "x"));
            DateTime back = MiniJson.ParseT(MiniJson.Str(m, "t"));
            Assert.Equal(t, back);
            Assert.Equal(DateTimeKind.Utc, back.Kind);
            Assert.Null(MiniJson.Str(m, "z"));
            Assert.True(MiniJson.Bool(m, "b"));
            // A field that is absent gives an empty array from Arr, not null, and ParseT of null
            // gives default(DateTime).
            Assert.Empty(MiniJson.Arr(m, "missing"));
            Assert.Equal(default(DateTime), MiniJson.ParseT(null));
            // Text after the closing brace makes Parse throw.
            Assert.Throws<FormatException>(() => MiniJson.Parse("{\"a\":1} x"));
        }

        // ---------------------------------------------------------------- job 6: the acceptance suite

        // Kept apart so the runner's desktop folder is read only after the test has set it.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static string RunSuite() => GuardTestRunner.RunAll();

        [Fact]
        public void AcceptanceSuiteRunsEveryScenarioAndWritesItsResults()
        {
            // A desktop folder under the test root keeps the results file off the real desktop
            // wherever the variable is honoured.
            string desk = Path.Combine(_root, "desktop");
            Directory.CreateDirectory(desk);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desk);   // Mono's desktop folder
            string log = RunSuite();

            // The summary line carries the passed, failed and total counts, separated by two
            // spaces.
            Match done = Regex.Match(log, @"Completed: passed=(\d+)  failed=(\d+)  total=(\d+)");
            Assert.True(done.Success);
            // Only passed and failed are compared below; total has to match the pattern but is not
            // checked.
            int passed = int.Parse(done.Groups[1].Value), failed = int.Parse(done.Groups[2].Value);
            // The results file the runner writes on the desktop must equal the log it returned.
            string results = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GuardTestResults.txt");
            Assert.Equal(log, File.ReadAllText(results));
            var fails = Regex.Matches(log, @"  FAIL  (\S+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            // Which counts to expect depends on whether all three Windows time zone ids resolve.
            bool windowsZones = new[] { "Eastern Standard Time", "GMT Standard Time", "Tokyo Standard Time" }.All(id =>
            {
                try { TimeZoneInfo.FindSystemTimeZoneById(id); return true; } catch { return false; }
            });
            // With those zones, all 244 scenarios pass.
            if (windowsZones) Assert.Equal((244, 0), (passed, failed));
            else
            {
                // Without Windows zone ids (Linux/Mono): G080 and G081 stop at their zone check, and
                // the October G082 closes fall back to EST (22:00 UTC instead of 21:00).
                Assert.Equal((195, 11), (passed, failed));
                // Every failure must be one of the three scenarios that depend on time zones.
                Assert.All(fails, id => Assert.Contains(id, new[] { "G080", "G081", "G082" }));
            }
        }
    }
}
