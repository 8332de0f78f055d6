/*
 * Drives the PSI engine through its public calls and pins each score change to a worked number, so
 * a changed weight, severity curve or decay rate shows up as a concrete mismatch. Each test builds
 * a fresh engine with Engine, which opens a session at 100. It then feeds fills through Enter and
 * Exit, stop distances through ProcessOrderChange and open positions through PollPositions. It
 * reads back CurrentPsi, the per-dimension debts, evidence and scores, and RecentCommits. Order
 * matters: an Exit before an Enter is what makes the entry a revenge candidate, and each poll's
 * time drives recovery.
 */
using System;
using System.Linq;
using Xunit;

namespace NinjaTrader.NinjaScript.AddOns.Tests
{
    /// <summary>
    /// The PSI engine, fed as DormeVel feeds it: fills (ProcessExecution, OnLifecycleAdd), stop
    /// orders, position polls, the daily loss breach, the overnight gap and new sessions.
    /// Profile defaults: SizeMax 2, SlTicksMax 20, MaxHoldMinutes 30, TradesPerSessionMax 10,
    /// PauseAfterNLosses 3, NoStopGraceSeconds 20, gap prior 300 s, Medium sensitivity.
    /// </summary>
    public class PsiEngineTests
    {
        /// <summary>
        /// 10:00 sits inside the default 09:30–16:00 session window, so no test trips the session
        /// rule unless it moves the clock.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 1, 14, 10, 0, 0);
        /// <summary>
        /// Position key in the account::instrument form that PositionSnapshot and the integrity
        /// check also use.
        /// </summary>
        const string Key = "Sim101::ES";

        /// <summary>
        /// The config is derived from the same profile, so one profile field set in a test changes
        /// both rule limits and config rates. StartNewSession(100.0) leaves every debt at zero, the
        /// baseline all asserted numbers are measured from.
        /// </summary>
        static PsiEngineV2 Engine(StrategyProfile p = null, TradeBaseline b = null)
        {
            p = p ?? new StrategyProfile();
            var e = new PsiEngineV2(p, b ?? new TradeBaseline(), PsiEngineV2Config.FromProfile(p));
            e.StartNewSession(100.0);
            return e;
        }

        // A whole-book exit of one contract held `hold` seconds on `side`.
        static double Exit(PsiEngineV2 e, DateTime t, double pnl, int side = 1, bool whole = true, double hold = 60,
            ExitKind kind = ExitKind.Manual)
            => e.ProcessExecution(pnl, 1, t, pnl > 0, hold, null, side, kind, whole, pnl);

        // An entry fill that opens a new trade.
        static double Enter(PsiEngineV2 e, DateTime t, double qty = 1, int side = 1, params PositionSnapshot[] open)
        {
            // The entry goes in first as a zero-PnL execution with ExitKind.None so the engine
            // sees the open snapshots. OnLifecycleAdd then registers the trade and returns PSI
            // after the entry rules have run.
            e.ProcessExecution(0, qty, t, false, 0, open, side, ExitKind.None, true, 0);
            return e.OnLifecycleAdd(t);
        }

        /// <summary>
        /// `stop` says whether a protective stop is working, which the naked rule checks; entry
        /// versus now sets the held time that the hold rule checks.
        /// </summary>
        static PositionSnapshot Pos(DateTime entry, DateTime now, double qty = 1, bool stop = true, string key = Key)
            => PositionSnapshot.Create(key, 0, entry, now, stop, qty);

        /// <summary>
        /// Feeds each sample through Welford's running mean update; five equal samples give a mean
        /// equal to that sample, which pins a learned gap, size or loser hold.
        /// </summary>
        static WelfordStat Learned(params double[] xs)
        {
            var s = new WelfordStat();
            foreach (double x in xs) s.Update(x);
            return s;
        }

        /// <summary>
        /// Sum of the debts on D1–D7, compared with 100 − PSI to check that the debts account for
        /// the whole deficit.
        /// </summary>
        static double Debts(PsiEngineV2 e)
            => e.DebtD1 + e.DebtD2 + e.DebtD3 + e.DebtD4 + e.DebtD5 + e.DebtD6 + e.DebtD7;

        // ── One per job ───────────────────────────────────────────────────

        [Fact]
        public void RevengeReEntryAfterALossLowersPsi()
        {
            var e = Engine();
            Exit(e, T0, -100);
            // 30 s after the loss against the 300 s prior gap: severity 0.9 × D1 weight 15.
            double psi = Enter(e, T0.AddSeconds(30));
            // 86.5 = 100 − 13.5. Evidence keeps the raw 0.9 while the debt carries it times the
            // weight, and a graded severity is reported as class B.
            Assert.Equal(86.5, psi, 6);
            Assert.Equal(13.5, e.DebtD1, 6);
            Assert.Equal(0.9, e.EvidenceD1, 6);
            Assert.Equal(CommitClass.B, e.GetDimLastClass(1));
            CommitEvent c = e.RecentCommits.Single();
            Assert.Equal(1, c.Dim);
            Assert.Equal(0.9, c.Amount, 6);
        }

        [Fact]
        public void OversizedEntryLowersPsi()
        {
            var e = Engine();
            // 3 contracts, SizeMax 2: severity 0.625 × D3 weight 10.
            double psi = Enter(e, T0, 3, 1, Pos(T0, T0, 3));
            // 93.75 = 100 − 6.25. Breaking the configured SizeMax is class A, so the session's
            // class-A counter reaches 1.
            Assert.Equal(93.75, psi, 6);
            Assert.Equal(0.625, e.ScoreD3, 6);
            Assert.Equal(CommitClass.A, e.GetDimLastClass(3));
            Assert.Equal(1, e.ClassACommitCountThisSession);
        }

        [Fact]
        public void PositionWithoutAStopIsNakedAndCostsPsiAfterTheGrace()
        {
            var e = Engine();
            // Inside the 20 s grace the position is already flagged naked, but PSI stays at 100.
            Assert.Equal(100, e.PollPositions(new[] { Pos(T0, T0, 1, false) }, T0, out bool naked));
            Assert.True(naked);
            // At exactly 20 s the grace ends and the full D2 weight of 12 is charged: 100 − 12 =
            // 88.
            Assert.Equal(88, e.PollPositions(new[] { Pos(T0, T0.AddSeconds(20), 1, false) }, T0.AddSeconds(20), out naked), 6);
            Assert.True(naked);
            Assert.Equal(CommitClass.A, e.GetDimLastClass(2));
        }

        [Fact]
        public void MaxDailyLossBreachForcesPsiIntoCritical()
        {
            var e = Engine();
            Exit(e, T0, -600);
            Assert.Equal(-600, e.SessionNetPnl);
            // The breach sets D6 debt to 75 and drops PSI straight to 25, whatever the earlier
            // score was.
            e.MarkMaxDailyLossBreach(T0);
            Assert.Equal(25, e.CurrentPsi, 6);
            Assert.Equal(75, e.DebtD6, 6);
            Assert.StartsWith("Daily loss limit hit", e.LastD6ViolationDetail);
        }

        [Fact]
        public void PsiRecoversOverTimeAndPaysTheDebtBack()
        {
            var e = Engine();
            e.MarkMaxDailyLossBreach(T0);
            // 40 minutes at 0.25 points a minute; the score halves every 15 minutes.
            Assert.Equal(35, e.PollPositions(null, T0.AddMinutes(40), out bool naked), 6);
            Assert.False(naked);
            Assert.Equal(65, e.DebtD6, 6);
            // The score decays apart from the debt: 40/15 half-lives gives 0.5^2.667 ≈ 0.157,
            // while PeakPressure keeps its maximum of 1.0.
            Assert.Equal(Math.Pow(0.5, 40.0 / 15.0), e.ScoreD6, 6);
            Assert.Equal(1.0, e.PeakPressure, 6);
        }

        [Fact]
        public void OvernightDecayHalvesTheDeficitAndStartsTheNextSession()
        {
            var e = Engine();
            Exit(e, T0, -600);
            e.MarkMaxDailyLossBreach(T0);
            e.ApplyOvernightDecay(8);                  // one half-life
            // The 75-point deficit halves to 37.5, and D6 debt follows it. The decay also opens
            // the next session, so commits and net PnL are cleared.
            Assert.Equal(62.5, e.CurrentPsi, 6);
            Assert.Equal(37.5, e.DebtD6, 6);
            Assert.Empty(e.RecentCommits);
            Assert.Equal(0, e.SessionNetPnl);
            Assert.Equal(17.5, e.Config.OvernightEstimatedHours, 6);   // 16:00 → 09:30
        }

        // ── Rules and branches ────────────────────────────────────────────

        [Fact]
        public void RevengeWeighsTheReversalAndUsesTheLearnedGap()
        {
            // The other side of the loser: 13.5 × ReversalPenaltyFactor 1.5.
            var e = Engine();
            Exit(e, T0, -100, side: 1);
            // A short entry after a long loser is a reversal: 100 − 20.25 = 79.75.
            Assert.Equal(79.75, Enter(e, T0.AddSeconds(30), 1, -1), 6);

            // A reversal fill closes the loser and opens the other side at once: severity 1.
            e = Engine();
            // The reversal fill closes and reopens at the same instant, so no gap elapses: 1 × 15
            // × 1.5 = 22.5 is charged, leaving 77.5.
            Exit(e, T0, -100, side: 1, kind: ExitKind.Reversal);
            Assert.Equal(77.5, e.OnLifecycleAdd(T0), 6);

            // Learned gap of 60 s: 30 s is half of it, 90 s is no revenge; one trade per loss.
            var b = new TradeBaseline { InterTradeGapSec = Learned(60, 60, 60, 60, 60) };
            e = Engine(null, b);
            Exit(e, T0, -100);
            // The 30 s re-entry against a 60 s learned gap has severity 0.5, where the 300 s prior
            // gave 0.9. It costs 7.5, leaving 92.5.
            Assert.Equal(92.5, Enter(e, T0.AddSeconds(30)), 6);
            Assert.Single(e.RecentCommits);
            // A second entry after the same loss adds no commit.
            Enter(e, T0.AddSeconds(31));
            Assert.Single(e.RecentCommits);
            Exit(e, T0.AddSeconds(40), -100);
            // This entry comes 90 s after the second loss, beyond the 60 s gap, so that loss
            // triggers nothing.
            Enter(e, T0.AddSeconds(130));
            Assert.Single(e.RecentCommits);
        }

        [Fact]
        public void PauseRuleAndWinsFollowTheLosingRun()
        {
            var p = new StrategyProfile { PauseAfterNLosses = 2 };
            var e = Engine(p);
            Exit(e, T0, -50);
            Exit(e, T0.AddMinutes(10), -50, whole: false);     // a partial exit: no trade yet
            // The partial exit adds its −50 to session PnL but not to the losing streak, which
            // counts whole trades only.
            Assert.Equal(1, e.ConsecutiveLosses);
            Assert.Equal(-100, e.SessionNetPnl);
            Exit(e, T0.AddMinutes(20), -50);
            Assert.Equal(2, e.ConsecutiveLosses);
            Enter(e, T0.AddMinutes(40));                        // past the gap, yet after 2 losses
            // Once the streak reaches PauseAfterNLosses, an entry breaks the rule outright: class
            // A with the full D1 weight of 15, whatever the gap.
            Assert.Equal(CommitClass.A, e.GetDimLastClass(1));
            Assert.Equal(15, e.DebtD1, 6);
            double before = e.CurrentPsi;
            Exit(e, T0.AddMinutes(40), 80);                     // a win gives 2 points back
            Assert.Equal(before + 2, e.CurrentPsi, 6);
            Assert.Equal(0, e.ConsecutiveLosses);
        }

        [Fact]
        public void StopsWiderThanTheLimitCountOncePerOrderUnlessWidened()
        {
            var e = Engine();
            e.ProcessOrderChange("1", 20);                      // at the limit
            // Neither a null order id nor a NaN distance costs anything.
            e.ProcessOrderChange(null, 50);
            e.ProcessOrderChange("1", double.NaN);
            Assert.Equal(100, e.CurrentPsi);
            e.ProcessOrderChange("1", 30);                      // 0.625 × 12
            // The same 30-tick distance on order 1 again charges nothing.
            e.ProcessOrderChange("1", 30);
            Assert.Equal(92.5, e.CurrentPsi, 6);
            // Widening order 1 to 40 costs the full 12 (80.5), and order 2 is charged on its own,
            // 7.5, giving 73.
            e.ProcessOrderChange("1", 40);                      // widened to twice the limit: 12
            e.ProcessOrderChange("2", 30);
            Assert.Equal(73, e.CurrentPsi, 6);
            Assert.Equal(3, e.RecentCommits.Count(c => c.Dim == 2));
        }

        [Fact]
        public void NoStopLossTraderIsNeverNakedAndAStopEndsTheEpisode()
        {
            var e = Engine(new StrategyProfile { NoStopLossTrader = true });
            // With NoStopLossTrader set, a stopless position held a minute, past the grace, is
            // neither flagged nor charged.
            e.PollPositions(new[] { Pos(T0, T0.AddMinutes(1), 1, false) }, T0.AddMinutes(1), out bool naked);
            Assert.False(naked);
            Assert.Equal(100, e.CurrentPsi);

            e = Engine(new StrategyProfile { NoStopGraceSeconds = 0 });
            e.PollPositions(new[] { Pos(T0, T0, 1, false) }, T0, out naked);
            e.PollPositions(new[] { Pos(T0, T0, 1, false) }, T0, out naked);
            Assert.Single(e.RecentCommits);            // once per episode
            // A poll that sees the stop ends the episode, so pulling it again starts a new episode
            // and a second commit.
            e.PollPositions(new[] { Pos(T0, T0, 1, true) }, T0, out naked);
            Assert.False(naked);
            e.PollPositions(new[] { Pos(T0, T0, 1, false) }, T0, out naked);
            Assert.Equal(2, e.RecentCommits.Length);            // stop pulled again
        }

        [Fact]
        public void HoldingTooLongAndPastTheSessionCountOncePerPosition()
        {
            var e = Engine();
            DateTime now = T0.AddMinutes(31);                   // MaxHoldMinutes 30
            // Two polls of the same position past 31 minutes give one class-A D5 commit.
            e.PollPositions(new[] { Pos(T0, now) }, now, out _);
            e.PollPositions(new[] { Pos(T0, now) }, now, out _);
            Assert.Single(e.RecentCommits);
            Assert.Equal(CommitClass.A, e.GetDimLastClass(5));
            // An entry time one minute later marks a different position on the same key.
            e.PollPositions(new[] { Pos(T0.AddMinutes(1), now.AddMinutes(31)) }, now.AddMinutes(31), out _);
            Assert.Equal(2, e.RecentCommits.Length);            // a new position on the same key

            e = Engine(new StrategyProfile { SessionWindowEnabled = true, MaxHoldMinutes = 0 });
            DateTime entry = T0.Date.AddHours(15).AddMinutes(50), late = T0.Date.AddHours(16).AddMinutes(5);
            // With MaxHoldMinutes 0, the 15:50 position polled at once charges nothing, and the
            // 16:05 poll after the 16:00 close gives a single D5 commit.
            e.PollPositions(new[] { Pos(entry, entry) }, entry, out _);
            Assert.Empty(e.RecentCommits);
            e.PollPositions(new[] { Pos(entry, late) }, late, out _);
            Assert.Equal(5, e.RecentCommits.Single().Dim);
        }

        [Fact]
        public void TradesOutsideTheSessionWindowAreRuleViolations()
        {
            var e = Engine(new StrategyProfile { SessionWindowEnabled = true });
            // 09:00 is before the default 09:30 start, so the entry is a D6 violation.
            Enter(e, T0.Date.AddHours(9));
            Assert.Equal("Session starts at 09:30", e.LastD6ViolationDetail);
            Enter(e, T0.Date.AddHours(16).AddMinutes(30));
            Assert.Equal("Session ended at 16:00", e.LastD6ViolationDetail);
            // 10:00 is inside the window, so the count stays at the two violations.
            Enter(e, T0);
            Assert.Equal(2, e.RecentCommits.Length);

            // A window across midnight (18:00 → 02:00): 01:00 is inside, 03:00 is not.
            e = Engine(new StrategyProfile { SessionWindowEnabled = true, SessionStartHour = 18, SessionStartMinute = 0, SessionEndHour = 2 });
            Enter(e, T0.Date.AddHours(1));
            Assert.Empty(e.RecentCommits);
            Enter(e, T0.Date.AddHours(3));
            // 03:00 falls after the 02:00 end, so the detail names the end, not the start.
            Assert.Equal("Session ended at 02:00", e.LastD6ViolationDetail);
        }

        [Fact]
        public void OvertradingCountsTradesBeyondTheMaxUntilTheCounterIsReset()
        {
            var e = Engine(new StrategyProfile { TradesPerSessionMax = 2 });
            e.OnLifecycleAdd(T0);
            e.OnLifecycleAdd(T0);
            Assert.Equal(100, e.CurrentPsi);
            // 100 − 5 = 95; the count keeps rising past the maximum.
            Assert.Equal(95, e.OnLifecycleAdd(T0), 6);          // trade 3 of 2: 0.625 × 8
            Assert.Equal(3, e.SessionEntryCount);
            e.ResetSessionEntryCounters();
            // After the reset the next entry counts as the first again, so PSI stays at 95.
            Assert.Equal(95, e.OnLifecycleAdd(T0), 6);
        }

        [Fact]
        public void LearnedBaselineFlagsSizeAndLoserHoldAsClassB()
        {
            var b = new TradeBaseline
            {
                MuSize = Learned(1, 1, 1, 1, 1),
                MuHoldLossSec = Learned(60, 60, 60, 60, 60)
            };
            // SizeMax 10 keeps the hard limit out of reach, so only the learned mean of 1 can flag
            // the 2-lot entry.
            var e = Engine(new StrategyProfile { SizeMax = 10 }, b);
            Enter(e, T0, 2, 1, Pos(T0, T0, 2));                 // twice the usual size: severity 1
            Assert.Equal(CommitClass.B, e.GetDimLastClass(3));
            // Severity 1 × D3 weight 10.
            Assert.Equal(10, e.DebtD3, 6);
            Enter(e, T0, 2, 1, Pos(T0, T0, 2));                 // same position, same size
            Assert.Single(e.RecentCommits, c => c.Dim == 3);

            Exit(e, T0, 50, hold: 120);                         // a winner held long is fine
            Assert.Equal(0, e.EvidenceD4);
            Exit(e, T0, -50, hold: 120);                        // a loser held twice as long
            Assert.Equal(CommitClass.B, e.GetDimLastClass(4));
            // 120 s against the learned 60 s loser hold gives D4 evidence 1, class B.
            Assert.Equal(1, e.EvidenceD4, 6);
        }

        [Fact]
        public void SensitivityAndRecoverySpeedComeFromTheProfile()
        {
            var low = Engine(new StrategyProfile { Sensitivity = Sensitivity.Low });
            var high = Engine(new StrategyProfile { Sensitivity = Sensitivity.High });
            low.ProcessOrderChange("1", 40);
            high.ProcessOrderChange("1", 40);
            // The same 40-tick stop costs High twice the PSI it costs Low.
            Assert.Equal(2 * (100 - low.CurrentPsi), 100 - high.CurrentPsi, 6);

            var c = PsiEngineV2Config.FromProfile(new StrategyProfile { RecoverySpeedMultiplier = 2, FalsePositiveRate = 0.05 });
            // Multiplier 2 doubles the default 0.25 per minute and halves the default 8-hour
            // half-life. A 0.05 false-positive rate gives the one-sided normal z ≈ 1.645.
            Assert.Equal(0.5, c.RecoveryPerMinute, 6);
            Assert.Equal(4, c.OvernightHalfLifeHours, 6);
            Assert.InRange(c.BaselineZ, 1.64, 1.65);
        }

        [Fact]
        public void ClockResetsAndOutOfOrderTimesCreditNoRecovery()
        {
            var e = Engine();
            e.MarkMaxDailyLossBreach(T0);
            e.ResetClockAnchor();
            // After the anchor reset, the 40 minutes up to this poll earn no recovery.
            Assert.Equal(25, e.PollPositions(null, T0.AddMinutes(40), out _), 6);
            Assert.Equal(25, e.PollPositions(null, T0.AddMinutes(30), out _), 6);
            // The earlier poll neither credited nor moved the anchor back, so this poll earns one
            // minute, 0.25, not eleven.
            Assert.Equal(25.25, e.PollPositions(null, T0.AddMinutes(41), out _), 6);
        }

        [Fact]
        public void PsiStaysWithinRangeAndDebtsExplainTheDeficit()
        {
            var e = Engine();
            // Six breaches of 75 each would overshoot the range; PSI clamps at 0 and the debts
            // stop at the 100-point deficit, not 450.
            for (int i = 0; i < 6; i++) e.MarkMaxDailyLossBreach(T0);
            Assert.Equal(0, e.CurrentPsi);
            Assert.Equal(100, Debts(e), 6);
            e.StartNewSession(90);                               // debts shrink to the new deficit
            Assert.Equal(10, Debts(e), 6);
            // A NaN start falls back to 100, 250 clamps to 100, and a negative decay leaves 100
            // unchanged.
            e.StartNewSession(double.NaN);
            Assert.Equal(100, e.CurrentPsi);
            e.StartNewSession(250);
            Assert.Equal(100, e.CurrentPsi);
            e.ApplyOvernightDecay(-5);
            Assert.Equal(100, e.CurrentPsi);
        }

        [Fact]
        public void SummaryAndReadingsCoverTheSession()
        {
            var e = Engine(new StrategyProfile(), new TradeBaseline { MuSize = Learned(1, 1) });
            // A 4-lot entry against a mean of 1 learned from two samples, then a 120 loss with no
            // learned loss baseline.
            Enter(e, T0, 4, 1, Pos(T0, T0, 4));
            Exit(e, T0.AddMinutes(5), -120);
            string s = e.BuildSessionSummary();
            Assert.Contains("PSI 100.0 →", s);
            Assert.Contains("D3 Oversize E=1.00", s);
            Assert.Contains("entry size 4.0 vs baseline 1.0", s);
            Assert.Contains("loss 120.00 vs baseline not learned yet", s);
            // Peak severity is kept per dimension on a 0–100 scale, indexed by dimension number.
            Assert.Equal(100, e.PeakSeverityPerDim[3], 6);
            // Dimensions outside 1–7 report None rather than failing, and commit times are local.
            Assert.Equal(CommitClass.None, e.GetDimLastClass(0));
            Assert.Equal(CommitClass.None, e.GetDimLastClass(8));
            Assert.Equal(DateTimeKind.Local, e.RecentCommits[0].Time.Kind);
        }
    }
}
