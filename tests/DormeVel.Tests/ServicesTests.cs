/*
 * Tests the add-on's support services one at a time: the trading clock's mode events and fill
 * anchor, a timed gate, the account classifier, and the callback recorder's tab-separated lines.
 * It also covers the integrity check that compares the shadow positions and lifecycles with
 * NinjaTrader's positions, the flatten verifier's retry loop, and the self-test runner. Several of
 * these hold process-wide state: the recorder, Account.All and the results folder. Each test that
 * touches one restores it in a finally block, so later tests don't depend on run order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using Xunit;

namespace NinjaTrader.NinjaScript.AddOns.Tests
{
    public class ServicesTests
    {
        // ── TradingClock ────────────────────────────────────────────────────

        [Fact]
        public void ClockRaisesEachModeChangeOnce()
        {
            var clock = new TradingClock();
            var seen = new List<string>();
            clock.ModeChanged += (prev, cur) => seen.Add(prev + ">" + cur);
            clock.UpdateMode(TradingMode.Live);          // the first known mode is no change
            clock.UpdateMode(TradingMode.Simulation);
            clock.UpdateMode(TradingMode.Simulation);
            clock.UpdateMode(TradingMode.Unknown);       // no information: the mode stays
            Assert.Equal(TradingMode.Simulation, clock.Mode);
            // ResetMode forgets the mode, so the next known mode is again a first mode and raises
            // nothing; only Live → Simulation was seen.
            clock.ResetMode();
            clock.UpdateMode(TradingMode.Playback);
            Assert.Equal(new[] { "Live>Simulation" }, seen);

            // Racing threads switching to the same mode raise it once.
            seen.Clear();
            // Eight threads switching to Live must produce one event, so UpdateMode has to check
            // and switch the mode as a single step.
            var threads = Enumerable.Range(0, 8).Select(_ => new Thread(() => clock.UpdateMode(TradingMode.Live))).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            Assert.Equal(new[] { "Playback>Live" }, seen);

            Assert.False(clock.IsOnMainThread);
            // CaptureMainThread records the calling thread. Before it, IsOnMainThread is false;
            // after it, only that thread gets true.
            clock.CaptureMainThread();
            Assert.True(clock.IsOnMainThread);
            bool other = true;
            var th = new Thread(() => other = clock.IsOnMainThread);
            th.Start(); th.Join();
            Assert.False(other);
        }

        [Fact]
        public void ClockFollowsFillsAndDetectsAPlaybackRewind()
        {
            var clock = new TradingClock();
            var t = new DateTime(2026, 1, 14, 10, 0, 0);
            Assert.False(clock.IsPlaybackRewind(t.AddDays(-1), 2.0));   // no anchor yet
            clock.RecordFillAnchor(t);
            Assert.Equal(t, clock.LastFillPlatformTime);
            // FillAlignedTime is asserted only to fall within five seconds after the anchor.
            DateTime aligned = clock.FillAlignedTime;
            Assert.True(aligned >= t && aligned < t.AddSeconds(5));
            // The tolerance argument is in minutes: 2 minutes back is not a rewind, 2.1 is.
            Assert.False(clock.IsPlaybackRewind(t.AddMinutes(-2), 2.0)); // within tolerance
            Assert.True(clock.IsPlaybackRewind(t.AddMinutes(-2.1), 2.0));
            clock.RecordFillAnchor(t.AddMinutes(-30));                  // a re-delivered old fill
            Assert.Equal(t, clock.LastFillPlatformTime);
            clock.ClearFillAnchor();                                     // the rewind resets the anchor
            Assert.Equal(DateTime.MinValue, clock.LastFillPlatformTime);
            Assert.False(clock.IsPlaybackRewind(t.AddMinutes(-30), 2.0));
            // With the anchor cleared, the older time is accepted as the new anchor.
            clock.RecordFillAnchor(t.AddMinutes(-30));
            Assert.Equal(t.AddMinutes(-30), clock.LastFillPlatformTime);
        }

        [Fact]
        public void ModeIsInferredFromTheAccount()
        {
            // The four cases are a playback provider, a sim name on a broker provider, a name
            // containing Live on the simulator provider, and a plain broker account.
            var accounts = new[]
            {
                new Account("Playback101") { Provider = Provider.Playback },
                new Account("SimSvc1") { Provider = Provider.Rithmic },
                new Account("SvcLive") { Provider = Provider.Simulator },
                new Account("SvcBroker") { Provider = Provider.Rithmic },
            };
            // The finally removes each created account from the global Account.All list, by
            // reference, so no later test sees them.
            try
            {
                Assert.Equal(new[] { TradingMode.Playback, TradingMode.Simulation, TradingMode.Simulation, TradingMode.Live },
                    accounts.Select(TradingClock.InferMode).ToArray());
                Assert.Equal(TradingMode.Unknown, TradingClock.InferMode(null));
            }
            finally { foreach (Account a in accounts) Account.All.RemoveAll(x => ReferenceEquals(x, a)); }
        }

        // ── WallClockGate ───────────────────────────────────────────────────

        [Fact]
        public void GateIsActiveForItsSecondsAfterSet()
        {
            // The window is 0.3 s: active after Set, off after Clear, and off once 450 ms pass
            // after a fresh Set.
            var gate = new WallClockGate(0.3);
            Assert.False(gate.IsActive());
            gate.Set();
            Assert.True(gate.IsActive());
            gate.Clear();
            Assert.False(gate.IsActive());
            gate.Set();
            Thread.Sleep(450);
            Assert.False(gate.IsActive());
        }

        // ── AccountClassifier ───────────────────────────────────────────────

        [Fact]
        public void ClassifierTellsPracticePropAndLive()
        {
            // Classify returns a class and a vendor. The sim account on the simulated feed is
            // practice with the platform as vendor, and a playback name is practice with no
            // connection info.
            var sim = AccountClassifier.Classify("Sim101", "Sim101", "Simulated Data Feed", true);
            Assert.Equal("practice", sim.Class);
            Assert.Equal("NinjaTrader", sim.Vendor);
            Assert.Equal("practice", AccountClassifier.Classify("Playback101", null, null, false).Class);

            // A prop vendor is recognised from a token in the account name.
            var apex = AccountClassifier.Classify("PA-APEX-41234-03", null, "Rithmic", false);
            Assert.Equal("prop", apex.Class);
            Assert.Equal("Apex", apex.Vendor);
            // A prop account on the simulator is still the prop firm's, not practice.
            Assert.Equal("prop", AccountClassifier.Classify("SimTopstep1", "TOPSTEP-50K", null, true).Class);
            // Short tags count only when digits or the token's end follow them.
            Assert.Equal("TakeProfitTrader", AccountClassifier.Classify("TPT10023", null, null, false).Vendor);
            // The short tag here is followed by letters, so it doesn't match. The account is live,
            // and its vendor comes from the connection name with the trailing space trimmed.
            var live = AccountClassifier.Classify("TPTRADE7", null, "Interactive Brokers ", false);
            Assert.Equal("live", live.Class);
            Assert.Equal("Interactive Brokers", live.Vendor);
            Assert.Equal("unknown", AccountClassifier.Classify("U123", null, null, false).Vendor);
        }

        // ── CallbackRecorder ────────────────────────────────────────────────

        [Fact]
        public void RecorderIsOffUnlessTurnedOnAndThenWritesPlainLines()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dv-rec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Without the switch file, Start leaves recording off, and later calls write
                // nothing, not even the recordings folder.
                CallbackRecorder.Start(dir, 7);
                Assert.False(CallbackRecorder.Enabled);
                CallbackRecorder.SubscribedAccounts(3);
                Assert.False(Directory.Exists(Path.Combine(dir, "recordings")));

                // An empty switch file enables recording at the next Start. Client info is set
                // first so it lands in the header.
                File.WriteAllText(Path.Combine(dir, CallbackRecorder.SwitchFileName), "");
                CallbackRecorder.SetClientInfo("1.7.0", "addon");
                CallbackRecorder.Start(dir, 7);
                Assert.True(CallbackRecorder.Enabled);
                var now = new DateTime(2026, 1, 14, 10, 0, 0);
                // The leading flag becomes main=1, and the null last argument becomes an empty
                // entryVerdict field.
                CallbackRecorder.RawOrder(true, "Live", now, now, "Sim101", "ES", "42", "Submitted", "Buy", "StopMarket",
                    2, 0, 5000.25, 0, "Stop1", null);
                CallbackRecorder.EngineExecution(isMainThread: false, mode: "Live", now: now, fillTime: now,
                    tradePnl: -12.5, fillQty: 1, pnlPositive: false, durationSec: 30, fillSign: -1, exitKind: "Stop",
                    safeToClearMonitorState: true, totalExitPnl: -12.5, psiAfter: 91.25,
                    snapshots: new List<PositionSnapshot> { PositionSnapshot.Create("Sim101::ES", -12.5, now.AddSeconds(-30), now, false, -1) },
                    decisionId: "d1", accountName: "Sim101", instrument: "ES", isBootstrap: false);
                // Roll writes a Roll line into the current file and opens a second file headed
                // reason=roll. Sequence numbers continue across files: 1 header, 2 order, 3
                // execution, 4 roll, 5 header, 6 guard.
                CallbackRecorder.Roll(7);
                CallbackRecorder.GuardTrigger(true, "Live", now, "r1", "PsiBelow", "Toast", 40, null, null, false, "fired");
                CallbackRecorder.Stop();
                Assert.False(CallbackRecorder.Enabled);
                CallbackRecorder.SubscribedAccounts(1);   // after Stop: nothing

                // Sorting by file name is expected to put the first recording first.
                string[] files = Directory.GetFiles(Path.Combine(dir, "recordings")).OrderBy(f => f).ToArray();
                Assert.Equal(2, files.Length);
                string[] first = File.ReadAllLines(files[0]);
                // The header carries the client version, the host and the main thread id passed to
                // Start.
                Assert.StartsWith("1\tHeader\treason=start\tclient=1.7.0\thost=addon\tmainThread=7", first[0]);
                // Each line holds a sequence number, an event name, then tab-separated key=value
                // fields; DateTimes use the round-trip format with seven fraction digits.
                Assert.Equal("2\tRawOrder\tmain=1\tmode=Live\tnow=2026-01-14T10:00:00.0000000\torderTime=2026-01-14T10:00:00.0000000"
                    + "\taccount=Sim101\tinstrument=ES\torderId=42\tstate=Submitted\taction=Buy\ttype=StopMarket\tqty=2\tfilled=0"
                    + "\tstop=5000.25\tlimit=0\tname=Stop1\tentryVerdict=", first[1]);
                // Snapshots are written inline as colon-separated fields after the position key.
                Assert.Contains("\tpsiAfter=91.25\tpositions=Sim101::ES:-1:-12.5:0:30:0\tdecisionId=d1", first[2]);
                Assert.StartsWith("4\tRoll\tthread=7", first[3]);
                string[] second = File.ReadAllLines(files[1]);
                Assert.Equal(2, second.Length);
                Assert.StartsWith("5\tHeader\treason=roll", second[0]);
                // Null decision and hold values become empty fields, and the false strict flag
                // becomes 0.
                Assert.EndsWith("\tdecisionId=\tholdUntilUtc=\tstrictLock=0\toutcome=fired", second[1]);
            }
            finally
            {
                // Stop runs again so the static recorder never stays on after a failing assert;
                // cleanup errors are ignored.
                CallbackRecorder.Stop();
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        // ── IntegrityCheck ──────────────────────────────────────────────────

        static readonly DateTime Sub = new DateTime(2026, 1, 14, 15, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// An empty world with account A subscribed at Sub and the check run five minutes later, so
        /// each test adds only the state it means to flag.
        /// </summary>
        static IntegritySnapshot Snap(bool bootstrap = false) => new IntegritySnapshot
        {
            SnapshotTime = Sub.AddMinutes(5),
            PositionQuantities = new Dictionary<string, double>(),
            PositionDirections = new Dictionary<string, MarketPosition>(),
            Lifecycles = new Dictionary<string, LifecycleSnap>(),
            RetiringLifecycles = new Dictionary<string, RetiringLifecycleSnap>(),
            PositionEntryTimes = new Dictionary<string, DateTime>(),
            Nt8Positions = new Dictionary<string, Nt8PositionSnap>(),
            AccountSubscribedAt = new Dictionary<string, DateTime> { { "A", Sub } },
            InBootstrapWindow = bootstrap
        };

        static Nt8PositionSnap Nt8(MarketPosition dir, int qty) => new Nt8PositionSnap { AccountName = "A", InstrumentName = "ES", Direction = dir, Quantity = qty };

        /// <summary>
        /// Minted 60 s after subscription by default. An unobserved origin with an early mint
        /// models a position found at bootstrap.
        /// </summary>
        static LifecycleSnap Life(MarketPosition dir, double maxQty, bool observed = true, double mintedAfterSub = 60) =>
            new LifecycleSnap { LifecycleId = Guid.NewGuid(), Direction = dir, MaxQtySeen = maxQty, OriginObserved = observed, MintedAt = Sub.AddSeconds(mintedAfterSub) };

        /// <summary>
        /// Flattens Run's result to Code:PosKey:RepairKind in Run's own order, so the tests also
        /// pin that order.
        /// </summary>
        static string Found(IntegritySnapshot s) =>
            string.Join(" ", IntegrityCheck.Run(s).Select(v => v.Code + ":" + v.PosKey + ":" + v.RepairKind));

        [Fact]
        public void IntegrityFindsShadowAndLifecycleBehindNinjaTrader()
        {
            // The shadow holds 2 long after a partial exit NinjaTrader has already applied.
            var s = Snap();
            s.PositionDirections["A::ES"] = MarketPosition.Long;
            s.PositionQuantities["A::ES"] = 2;
            s.Lifecycles["A::ES"] = Life(MarketPosition.Long, 2);
            s.Nt8Positions["A::ES"] = Nt8(MarketPosition.Long, 1);
            List<IntegrityViolation> found = IntegrityCheck.Run(s);
            // Only T3 is raised: the lifecycle's side still matches, so only the shadow is
            // repaired from NinjaTrader.
            IntegrityViolation v = Assert.Single(found);
            Assert.Equal(IntegritySeverity.Warning, v.Severity);
            Assert.Equal(IntegrityCode.T3_ShadowDiffersFromNt8, v.Code);
            Assert.Equal(IntegrityRepairKind.SetShadowFromNt8, v.RepairKind);
            // Text form: severity, code, posKey and repair, then a dash and the detail.
            Assert.Equal("[Warning] T3_ShadowDiffersFromNt8 posKey=A::ES repair=SetShadowFromNt8 — shadow Long 2 vs NT8 Long 1", v.ToString());

            // NinjaTrader scaled in and then reversed without the add-on seeing it.
            s.Nt8Positions["A::ES"] = Nt8(MarketPosition.Long, 3);
            s.PositionQuantities["A::ES"] = 3;
            // Shadow and NinjaTrader agree at 3, but the lifecycle's MaxQtySeen is still 2, so
            // only the lifecycle is flagged.
            Assert.Equal("T13_LifecycleMissedScaleIn:A::ES:ReconcileLifecycleFromNt8", Found(s));
            s.Nt8Positions["A::ES"] = Nt8(MarketPosition.Short, 3);
            // A flip to short is flagged on both the shadow and the lifecycle.
            Assert.Equal("T3_ShadowDiffersFromNt8:A::ES:SetShadowFromNt8 T11_LifecycleSideDiffersFromNt8:A::ES:ReconcileLifecycleFromNt8", Found(s));

            // Flat at NinjaTrader: the shadow is cleared and the missed Remove is recovered.
            s.Nt8Positions.Clear();
            // NinjaTrader flat while the shadow is open clears the shadow key and tries to record
            // the lifecycle's trade.
            Assert.Equal("T4_ShadowOpenNt8Flat:A::ES:ClearShadowKey T20_TradeNotRecorded:A::ES:TryRecordRetiringLifecycle", Found(s));
            // ...but not while an account is still bootstrapping.
            s.InBootstrapWindow = true;
            Assert.Equal("", Found(s));
        }

        [Fact]
        public void IntegrityRediscoversUntrackedPositionsAndDropsOrphans()
        {
            var s = Snap();
            // A NinjaTrader position with nothing tracking it gets both a shadow repair and a
            // lifecycle repair.
            s.Nt8Positions["A::NQ"] = Nt8(MarketPosition.Short, 1);
            s.PositionEntryTimes["A::CL"] = Sub;                              // left behind after a close
            s.PositionDirections["B::ES"] = MarketPosition.Long;              // B is no longer subscribed
            s.PositionQuantities["B::ES"] = 1;
            s.Lifecycles["B::ES"] = Life(MarketPosition.Long, 1);
            s.Lifecycles["A::YM"] = Life(MarketPosition.Flat, 1);
            s.PositionDirections["A::GC"] = MarketPosition.Long;              // a side with no size
            s.Nt8Positions["A::GC"] = Nt8(MarketPosition.Long, 1);
            s.Lifecycles["A::GC"] = Life(MarketPosition.Long, 1);
            // Run's order is not by code number: T2 precedes T5, T7 precedes T9, and T8 comes
            // last.
            Assert.Equal(string.Join(" ",
                "T1_ShadowOrphaned:B::ES:ClearShadowKey",
                "T2_ShadowIncoherent:A::GC:SetShadowFromNt8",
                "T5_Nt8OpenShadowMissing:A::NQ:SetShadowFromNt8",
                "T10_Nt8OpenLifecycleMissing:A::NQ:ReconcileLifecycleFromNt8",
                "T7_AuxStateOrphaned:A::CL:ClearAuxStateForPosKey",
                "T9_LifecycleOrphaned:B::ES:ClearLifecycleAndBridges",
                "T8_LifecycleMalformed:A::YM:ClearLifecycleAndBridges"), Found(s));
            Assert.Equal(IntegritySeverity.Critical, IntegrityCheck.Run(s).Single(v => v.Code == IntegrityCode.T8_LifecycleMalformed).Severity);
        }

        [Fact]
        public void IntegrityRetriesStuckAndMisflaggedTrades()
        {
            var s = Snap();
            // Expected is the quantity at the last scale-in, and closed is the quantity closed
            // since then.
            RetiringLifecycleSnap Ret(int expected, int closed, bool observed = true, double mintedAfterSub = 60) => new RetiringLifecycleSnap
            {
                LifecycleId = Guid.NewGuid(), Direction = MarketPosition.Long, IsRemoved = true, OriginObserved = observed,
                QtyAtLastScaleIn = expected, PostLastScaleInCloseQty = closed, MintedAt = Sub.AddSeconds(mintedAfterSub)
            };
            s.RetiringLifecycles["A::ES"] = Ret(2, 2);                     // all closed, never recorded
            s.RetiringLifecycles["A::NQ"] = Ret(3, 1);                     // short of its close, nothing open
            s.RetiringLifecycles["A::GC"] = Ret(3, 1);                     // still open at NinjaTrader: wait
            s.Nt8Positions["A::GC"] = Nt8(MarketPosition.Long, 2);
            s.PositionDirections["A::GC"] = MarketPosition.Long;
            s.PositionQuantities["A::GC"] = 2;
            s.Lifecycles["A::GC"] = Life(MarketPosition.Long, 2, observed: false, mintedAfterSub: 1);   // a bootstrap ghost
            s.RetiringLifecycles["A::CL"] = Ret(1, 1, observed: false);    // minted a minute after subscribing
            s.Lifecycles["A::YM"] = Life(MarketPosition.Short, 1, observed: false);
            s.PositionDirections["A::YM"] = MarketPosition.Short;
            s.PositionQuantities["A::YM"] = 1;
            s.Nt8Positions["A::YM"] = Nt8(MarketPosition.Short, 1);
            // Three recorded trades against two counted entries raise a session-level Info with no
            // posKey and no repair.
            s.TotalTrades = 3;
            s.SessionEntryCount = 2;
            // A::GC raises nothing: its retiring lifecycle waits while NinjaTrader holds the
            // position, and its ghost is not flagged. A::YM, minted a minute in, is flagged.
            Assert.Equal(string.Join(" ",
                "T22_ActiveOriginNotObserved:A::YM:SetOriginObservedAndRetry",
                "T20_TradeNotRecorded:A::ES:TryRecordRetiringLifecycle",
                "T21_RetiringStuck:A::NQ:ForceCompleteRetiringLifecycle",
                "T23_RetiringOriginNotObserved:A::CL:SetOriginObservedAndRetry",
                "T30_TradesExceedEntries::None"), Found(s));

            List<IntegrityViolation> found = IntegrityCheck.Run(s);
            string report = IntegrityCheck.FormatReport(found, new DateTime(2026, 1, 14, 10, 5, 0));
            string[] lines = report.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // The header counts violations by severity and carries the given time. Lines after it
            // are indented two spaces and don't keep Run's order: T20 comes first and the Info
            // line last.
            Assert.Equal("Integrity check 2026-01-14 10:05:00 — 5 violation(s): 0 critical, 4 warning, 1 info", lines[0]);
            Assert.StartsWith("  [Warning] T20_TradeNotRecorded posKey=A::ES", lines[1]);
            Assert.Equal("  [Info] T30_TradesExceedEntries posKey=- repair=None — trades recorded 3 > entries counted 2", lines[5]);

            // A replay report lists each step's violations under it.
            var step = new ReplayStep { Event = new ParsedPositionEvent { Time = new DateTime(2026, 1, 14, 10, 0, 0), Account = "A", Instrument = "ES" }, DerivedEdge = "ADD", Violations = found };
            // ToText joins with a plain \n and indents each violation six spaces under its
            // VIOLATIONS count.
            Assert.Contains("VIOLATIONS=5\n      [Warning] T22_ActiveOriginNotObserved posKey=A::YM", new ReplayReport { Steps = { step } }.ToText());
        }

        // ── FlattenVerifier ─────────────────────────────────────────────────

        [Fact]
        public void FlattenIsSentThenConfirmedOnTwoFlatReads()
        {
            int open = 2, sent = 0;
            // Per the results below, the arguments act as three send attempts, three ticks between
            // attempts, an 18-tick budget while a close works, and two flat reads to confirm.
            var v = new FlattenVerifier(() => open, () => { sent++; open = 0; }, 3, 3, 18, () => false, 2);
            // While a position is open, Start sends a flatten and reports Pending.
            Assert.Equal(FlattenStatus.Pending, v.Start());
            Assert.Equal(1, sent);
            Assert.Equal(FlattenStatus.Pending, v.Tick());        // one flat read is not enough
            Assert.Equal(FlattenStatus.ConfirmedFlat, v.Tick());
            Assert.Equal(FlattenStatus.ConfirmedFlat, v.Tick());  // a finished run keeps its result
            Assert.Equal(1, v.Attempts);

            // sent still counts from the first verifier. A null working callback is accepted, and
            // an already flat Start confirms at once with no send.
            var already = new FlattenVerifier(() => 0, () => sent++, 3, 3, 18, null, 2);
            Assert.Equal(FlattenStatus.ConfirmedFlat, already.Start());
            Assert.Equal(1, sent);                                // nothing sent when already flat
        }

        [Fact]
        public void FlattenRetriesAfterTheWaitThenGivesUp()
        {
            int sent = 0;
            // The position never closes and no close is working, so the verifier resends every
            // three ticks until the attempts run out.
            var v = new FlattenVerifier(() => 1, () => sent++, 3, 3, 18, () => false, 2);
            v.Start();
            var states = Enumerable.Range(0, 9).Select(_ => v.Tick()).ToList();
            Assert.Equal(3, sent);                                // attempts at start, tick 3, tick 6
            Assert.All(states.Take(8), s => Assert.Equal(FlattenStatus.Pending, s));
            Assert.Equal(FlattenStatus.GaveUp, states[8]);       // tick 9: attempts spent and waited out
        }

        [Fact]
        public void FlattenWaitsWhileACloseIsWorkingUntilItsTickBudget()
        {
            int sent = 0, open = 1;
            bool working = true;
            // A close reported as working suppresses retries; the verifier just waits until its
            // 18-tick budget runs out.
            var v = new FlattenVerifier(() => open, () => sent++, 3, 3, 18, () => working, 2);
            v.Start();
            for (int i = 0; i < 17; i++) Assert.Equal(FlattenStatus.Pending, v.Tick());
            Assert.Equal(1, sent);                                // no retry while the close works
            Assert.Equal(FlattenStatus.GaveUp, v.Tick());        // tick 18

            // A zero read between non-zero ones restarts the confirmation count.
            var seq = new Queue<int>(new[] { 1, 0, 1, 0, 0 });
            // Start consumes the first 1. The ticks then read 0, 1, 0, 0, so the flat count
            // reaches two only on the fourth tick.
            var w = new FlattenVerifier(() => seq.Count > 0 ? seq.Dequeue() : 0, () => { }, 3, 3, 18, null, 2);
            w.Start();
            Assert.Equal(new[] { FlattenStatus.Pending, FlattenStatus.Pending, FlattenStatus.Pending, FlattenStatus.ConfirmedFlat },
                new[] { w.Tick(), w.Tick(), w.Tick(), w.Tick() });
        }

        [Fact]
        public void SelfTestsWriteTheirResults()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dv-dev-" + Guid.NewGuid().ToString("N"));
            // ResultsFolder is static, so it points at a temp folder here and is reset to null in
            // finally.
            MeridianDevTools.ResultsFolder = dir;
            try
            {
                MeridianDevTools.RunFlattenTests();
                string[] lines = File.ReadAllLines(Path.Combine(dir, "FlattenVerifierTestResults.txt"));
                // The flatten self-tests write one PASS line per case and end with a summary line.
                Assert.Equal("ALL 6 PASSED", lines.Last());
                Assert.Equal(6, lines.Count(l => l.StartsWith("PASS  ")));
                MeridianDevTools.RunPsiTests();
                lines = File.ReadAllLines(Path.Combine(dir, "PsiTestResults.txt"));
                // The PSI self-tests write a title line first and a summary line last.
                Assert.Equal("ALL 8 PASSED", lines.Last());
                Assert.StartsWith("PSI engine self-test", lines[0]);
            }
            finally
            {
                MeridianDevTools.ResultsFolder = null;
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
