using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Developer self-tests the add-on can run once at start (DormeVel's Configure), each writing
    /// a results file to the Desktop. Both are off unless a developer turns them on here.
    /// </summary>
    public static class MeridianDevTools
    {
        /// <summary>Run <see cref="RunPsiTests"/> at start.</summary>
        public static bool PsiRunOnStartup = false;

        /// <summary>Run <see cref="RunFlattenTests"/> at start.</summary>
        public static bool FlattenRunOnStartup = false;

        /// <summary>Where the results files go; the Desktop unless set.</summary>
        internal static string ResultsFolder { get; set; }

        /// <summary>
        /// Drives a fresh <see cref="PsiEngineV2"/> (default profile, empty baseline) through the
        /// behaviours PSI must answer — a revenge re-entry, an oversized entry, a stop too far, a
        /// position left without a stop, the daily loss limit, recovery with time, a new session
        /// and the overnight decay — and writes each case's PASS/FAIL to PsiTestResults.txt.
        /// </summary>
        public static void RunPsiTests()
        {
            var r = new Results("PSI engine");
            DateTime t0 = DateTime.Today.AddHours(10);

            PsiEngineV2 e = NewEngine();
            e.ProcessExecution(-100, 1, t0, false, 60, null, 1, ExitKind.Manual, true, -100);
            double before = e.CurrentPsi;
            double psi = Enter(e, t0.AddSeconds(30), 1);
            r.Check("a re-entry 30 s after a loss lowers PSI (D1 Revenge)", psi < before && e.DebtD1 > 0);

            e = NewEngine();
            psi = Enter(e, t0, 3, PositionSnapshot.Create("Sim101::ES", 0, t0, t0, true, 3));
            r.Check("a 3-lot over SizeMax 2 lowers PSI (D3 Oversize, class A)",
                psi < 100 && e.DebtD3 > 0 && e.GetDimLastClass(3) == CommitClass.A);

            e = NewEngine();
            Enter(e, t0, 1);
            e.ProcessOrderChange("stop-1", 40);
            r.Check("a stop 40 ticks away over SlTicksMax 20 lowers PSI (D2 StopMgmt)", e.CurrentPsi < 100 && e.DebtD2 > 0);

            e = NewEngine();
            Enter(e, t0, 1);
            var naked = new List<PositionSnapshot> { PositionSnapshot.Create("Sim101::ES", 0, t0, t0.AddSeconds(5), false, 1) };
            e.PollPositions(naked, t0.AddSeconds(5), out bool nakedFirst);
            double early = e.CurrentPsi;
            e.PollPositions(naked, t0.AddSeconds(30), out bool nakedLater);
            r.Check("a position without a stop is naked, and after the grace lowers PSI (D2)",
                nakedFirst && nakedLater && early == 100 && e.CurrentPsi < early);

            e = NewEngine();
            e.ProcessExecution(-600, 1, t0, false, 60, null, 1, ExitKind.Stop, true, -600);
            e.MarkMaxDailyLossBreach(t0.AddSeconds(1));
            double breached = e.CurrentPsi;
            r.Check("the daily loss limit takes PSI to the breach level (D6 RuleViol)",
                e.SessionNetPnl == -600 && breached <= e.Config.DailyLossBreachPsi + 1e-9 && e.DebtD6 > 0);

            e.PollPositions(new List<PositionSnapshot>(), t0.AddMinutes(30), out bool _);
            r.Check("PSI recovers with time", e.CurrentPsi > breached);

            e.StartNewSession(62.5);
            r.Check("a new session starts from the PSI it is seeded with", Math.Abs(e.CurrentPsi - 62.5) < 1e-9 && e.SessionEntryCount == 0);

            e.StartNewSession(60);
            e.ApplyOvernightDecay(e.Config.OvernightHalfLifeHours);
            r.Check("one overnight half-life halves the PSI deficit", Math.Abs(e.CurrentPsi - 80) < 1e-6);

            r.Write("PsiTestResults.txt");
        }

        private static PsiEngineV2 NewEngine()
        {
            var profile = new StrategyProfile();
            var engine = new PsiEngineV2(profile, new TradeBaseline(), PsiEngineV2Config.FromProfile(profile));
            engine.StartNewSession(100.0);
            return engine;
        }

        // An entry fill that opens a new trade, as DormeVel feeds it.
        private static double Enter(PsiEngineV2 e, DateTime t, double qty, params PositionSnapshot[] open)
        {
            e.ProcessExecution(0, qty, t, false, 0, open, 1, ExitKind.None, true, 0);
            return e.OnLifecycleAdd(t);
        }

        /// <summary>
        /// Drives <see cref="FlattenVerifier"/> through scripted broker counts with the add-on's
        /// own settings (3 attempts, 3 ticks apart, 18 ticks, 2 flat reads) and writes each case's
        /// PASS/FAIL to FlattenVerifierTestResults.txt.
        /// </summary>
        public static void RunFlattenTests()
        {
            var r = new Results("Flatten verifier");

            // Already flat: confirmed at once, nothing sent.
            var c1 = new Script(new[] { 0 });
            r.Check("already flat confirms without sending", c1.Run() == "ConfirmedFlat@0" && c1.Sent == 0);

            // The first flatten lands: two flat reads confirm it.
            var c2 = new Script(new[] { 2, 0, 0 });
            r.Check("flatten confirmed on two flat reads", c2.Run() == "ConfirmedFlat@2" && c2.Sent == 1);

            // A flat read between open ones does not count.
            var c3 = new Script(new[] { 2, 0, 2, 0, 0 });
            r.Check("an interrupted flat read restarts the count", c3.Run() == "ConfirmedFlat@4" && c3.Sent == 1);

            // The first flatten is lost: retried after 3 ticks, then confirmed.
            var c4 = new Script(new[] { 1, 1, 1, 1, 0, 0 });
            r.Check("a lost flatten is retried", c4.Run() == "ConfirmedFlat@5" && c4.Sent == 2);

            // Never flat: 3 attempts, then it gives up after the last wait.
            var c5 = new Script(new[] { 1 });
            r.Check("never flat gives up after 3 attempts", c5.Run() == "GaveUp@9" && c5.Sent == 3);

            // A close still working holds the retry back until the tick budget runs out.
            var c6 = new Script(new[] { 1 }) { Working = true };
            r.Check("a working close defers every retry", c6.Run() == "GaveUp@18" && c6.Sent == 1);

            r.Write("FlattenVerifierTestResults.txt");
        }

        // A verifier fed a scripted sequence of open counts (the last one repeats).
        private sealed class Script
        {
            private readonly int[] _counts;
            private int _read;
            public int Sent;
            public bool Working;

            public Script(int[] counts) { _counts = counts; }

            private int Next() { int c = _counts[Math.Min(_read, _counts.Length - 1)]; _read++; return c; }

            // "Status@ticks" once the run ends (or after 40 ticks).
            public string Run()
            {
                var v = new FlattenVerifier(Next, () => Sent++, 3, 3, 18, () => Working, 2);
                FlattenStatus st = v.Start();
                int ticks = 0;
                while (st == FlattenStatus.Pending && ticks < 40) { st = v.Tick(); ticks++; }
                return st + "@" + ticks.ToString(CultureInfo.InvariantCulture);
            }
        }

        // Collects PASS/FAIL lines and writes them with a summary.
        private sealed class Results
        {
            private readonly string _title;
            private readonly List<string> _lines = new List<string>();
            private int _failed;

            public Results(string title) { _title = title; }

            public void Check(string name, bool ok)
            {
                if (!ok) _failed++;
                _lines.Add((ok ? "PASS  " : "FAIL  ") + name);
            }

            public void Write(string fileName)
            {
                var sb = new StringBuilder();
                sb.AppendLine(_title + " self-test — " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                foreach (string l in _lines) sb.AppendLine(l);
                sb.AppendLine(_failed == 0
                    ? "ALL " + _lines.Count + " PASSED"
                    : _failed + " OF " + _lines.Count + " FAILED");
                string folder = ResultsFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, fileName), sb.ToString());
            }
        }
    }
}
