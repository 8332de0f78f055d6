/*
 * Turns a DiagnosticsSnapshot into plain text made of a header, then bracketed sections for
 * profile, PSI engine, session, baseline, Guard rules and integrity, each starting after a blank
 * line. Format builds the text line by line through Line, which applies the invariant culture, so
 * numbers always use '.' as the decimal point. At reads the per-dimension arrays and puts 0.0
 * wherever a value is missing. A null snapshot yields an empty string instead of a report.
 */
using System;
using System.Globalization;
using System.Text;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Writes a DiagnosticsSnapshot as the plain text the dashboard exports, for a trader to
    /// send in with a question. Sections whose source was missing (null arrays) are left short.
    /// </summary>
    public static class DiagnosticsReport
    {
        public static string Format(DiagnosticsSnapshot s)
        {
            if (s == null)
                return "";
            var sb = new StringBuilder();
            Line(sb, "Meridian diagnostics — {0}, exported {1:yyyy-MM-dd HH:mm:ss} UTC", s.ProductVersion, s.ExportTimeUtc);
            Line(sb, "Machine {0} · {1} · mode {2}", s.MachineName, s.OsVersion, s.TradingMode);
            Line(sb, "Accounts: {0}", s.ActiveAccounts != null && s.ActiveAccounts.Length > 0 ? string.Join(", ", s.ActiveAccounts) : "(none)");

            Line(sb, "");
            Line(sb, "[Profile]");
            Line(sb, "Session window {0} {1:00}:{2:00}–{3:00}:{4:00}", s.SessionWindowEnabled ? "on" : "off",
                s.SessionStartHour, s.SessionStartMinute, s.SessionEndHour, s.SessionEndMinute);
            Line(sb, "Sensitivity {0} · stop ≤ {1} ticks · size {2}–{3} · trades {4}–{5} · hold ≤ {6} min",
                s.Sensitivity, s.SlTicksMax, s.SizeMin, s.SizeMax, s.TradesPerSessionMin, s.TradesPerSessionMax, s.MaxHoldMinutes);
            Line(sb, "No-stop trader {0} · no-stop grace {1} s · max daily loss {2:F2} · pause after {3} losses · exclude strategy orders {4}",
                s.NoStopLossTrader, s.NoStopGraceSeconds, s.MaxDailyLossUsd, s.PauseAfterNLosses, s.ExcludeStrategyOrders);
            Line(sb, "Cold-start gap prior {0:F0} s · reversal penalty {1:F2}", s.ColdStartInterTradeGapPriorSec, s.ReversalPenaltyFactor);

            Line(sb, "");
            Line(sb, "[PSI engine]");
            Line(sb, "PSI {0:F1} · pressure {1:F2} (peak {2:F2}) · consecutive losses {3} · class A commits {4}",
                s.CurrentPsi, s.CurrentPressure, s.PeakPressure, s.ConsecutiveLosses, s.ClassACommitCount);
            // The seven dimension lines appear only when Evidence is present; SeverityPct and
            // PeakSeverityPct may still be null or short, and At then prints 0.0. A DimLastClass
            // shorter than dim+1 prints "-". Slot 0 is never read.
            if (s.Evidence != null)
            {
                for (int dim = 1; dim <= 7; dim++)
                {
                    Line(sb, "D{0}: evidence {1:F3} · severity {2:F1}% · peak {3:F1} · last {4}", dim,
                        At(s.Evidence, dim), At(s.SeverityPct, dim), At(s.PeakSeverityPct, dim),
                        s.DimLastClass != null && s.DimLastClass.Length > dim ? s.DimLastClass[dim] : "-");
                }
            }
            if (s.RecentCommits != null)
            {
                // Null entries in the commit list are skipped, not printed as empty lines.
                foreach (CommitEventLine c in s.RecentCommits)
                {
                    if (c != null)
                        Line(sb, "commit {0} D{1} [{2}] E+={3:F3} P={4:F2}", c.TimeLocal, c.Dim, c.Class, c.Amount, c.Pressure);
                }
            }

            Line(sb, "");
            Line(sb, "[Session {0:yyyy-MM-dd}]", s.SessionDate);
            Line(sb, "Trades {0} (wins {1}) · P&L {2:F2} (live realized {3:F2}) · PSI start {4:F1} min {5:F1}",
                s.TotalTrades, s.WinTrades, s.TotalPnl, s.SessionPnlLive, s.StartPsi, s.MinPsi);
            Line(sb, "Caution {0:F1} min · Critical {1:F1} min · alerts {2} · no-stop detections {3}",
                s.TimeInCautionMin, s.TimeInCriticalMin, s.AlertsFired, s.NakedPositionDetections);

            Line(sb, "");
            Line(sb, "[Baseline]");
            Line(sb, "Sessions {0} · loss mean {1:F2} sd {2:F2} · gap mean {3:F0} s ({4} samples)",
                s.BaselineSessionCount, s.BaselineMuLoss, s.BaselineSigmaLoss, s.BaselineMuGapSec, s.BaselineGapSampleCount);

            Line(sb, "");
            Line(sb, "[Guard rules]");
            // A null rule array and an empty one both print "(none)", so the section always has at
            // least one line.
            if (s.GuardRules == null || s.GuardRules.Length == 0)
                Line(sb, "(none)");
            else
            {
                foreach (GuardRuleLine r in s.GuardRules)
                {
                    // "[on] " carries a trailing space so it is as wide as "[off]", which keeps
                    // the rule names aligned.
                    if (r != null)
                        Line(sb, "{0} {1} — {2}{3} — {4}", r.Enabled ? "[on] " : "[off]", r.Name, r.Action,
                            r.LastTriggeredThisSession ? " (fired this session)" : "", r.Conditions);
                }
            }

            Line(sb, "");
            Line(sb, "[Integrity]");
            // A null status prints "(not checked)"; passing it through "{0}" keeps any braces in
            // the status text from being parsed as a format.
            Line(sb, "{0}", s.IntegrityStatus ?? "(not checked)");
            return sb.ToString();
        }

        private static double At(double[] values, int dim)
        {
            // A null array, or one too short for the index, gives 0.0. For example, a length-5
            // array read at dim 7 returns 0.0, so a missing value looks the same as a real zero.
            return values != null && values.Length > dim ? values[dim] : 0.0;
        }

        private static void Line(StringBuilder sb, string format, params object[] args)
        {
            // With no args the format string is appended as written, so headings like "[Profile]"
            // and the blank "" line skip string.Format. Every line ends in "\r\n" whatever the
            // platform.
            sb.Append(args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args)).Append("\r\n");
        }
    }
}
