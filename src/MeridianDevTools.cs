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
        /// <summary>Run RunPsiV1Tests at start.</summary>
        public static bool PsiV1RunOnStartup = false;

        /// <summary>Run <see cref="RunFlattenTests"/> at start.</summary>
        public static bool FlattenRunOnStartup = false;

        /// <summary>Where the results files go; the Desktop unless set.</summary>
        internal static string ResultsFolder { get; set; }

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
