/*
 * Holds the data used to replay a recorded log. Parsed position and execution events are
 * collected, with row counts, into one log object. Each replay step pairs a position event with
 * its integrity violations and a derived edge label. A report tallies the run and renders it as
 * text, with the violation counts and a per-step timeline. SimLifecycle holds lifecycle state set
 * from replayed events and copies it into LifecycleSnap and RetiringLifecycleSnap values.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NinjaTrader.Cbi;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    // ------------------------------------------------------------------
    // PARSED EVENT TYPES
    // ------------------------------------------------------------------

    /// <summary>
    /// A parsed position-update event from a replay log.
    /// All fields are plain snapshots; no live <see cref="Position"/> reference is kept.
    /// </summary>
    public sealed class ParsedPositionEvent
    {
        public DateTime Time;
        public string Account;
        public string Instrument;
        public MarketPosition Direction;
        public double Quantity;
        public double AveragePrice;
        public string Operation;
        /// <summary>
        /// Kept so that a bad or surprising event can be traced back to its exact source text.
        /// </summary>
        public string RawLine;     // the original CSV line, for diagnostic output
    }

    /// <summary>
    /// A parsed execution (fill) event from a replay log.
    /// </summary>
    public sealed class ParsedExecutionEvent
    {
        public DateTime Time;
        public string ExecutionId;
        public string OrderId;
        public string Account;
        public string Instrument;
        public MarketPosition FillSide;
        public double Price;
        public double Quantity;
        public double Pnl;
        public string RawLine;
    }

    /// <summary>
    /// Aggregated replay input: the position and execution event streams.
    /// </summary>
    public sealed class ParsedReplayLog
    {
        public string FilePath;
        public int TotalRows;
        public int UnparseableRows;

        public List<ParsedPositionEvent> Positions = new List<ParsedPositionEvent>();
        public List<ParsedExecutionEvent> Executions = new List<ParsedExecutionEvent>();
    }

    /// <summary>One step of replay's trajectory: a snapshot + the integrity violations + a derived edge.</summary>
    public sealed class ReplayStep
    {
        public ParsedPositionEvent Event;
        /// <summary>
        /// Free text that the timeline prints exactly as stored.
        /// </summary>
        public string DerivedEdge;
        /// <summary>
        /// Can be null; ToText treats null the same as an empty list.
        /// </summary>
        public List<IntegrityViolation> Violations;
    }

    /// <summary>Aggregate report of one replay run.</summary>
    public sealed class ReplayReport
    {
        public string FilePath;
        public DateTime StartedUtc;
        public DateTime FinishedUtc;
        public int TotalPositionEvents;
        public int TotalExecutionEvents;
        public int TotalSteps;
        public int TotalViolations;
        /// <summary>
        /// Holds a count per violation code, which ToText prints largest first.
        /// </summary>
        public Dictionary<string, int> ViolationsByCode = new Dictionary<string, int>();
        public List<ReplayStep> Steps = new List<ReplayStep>();
        public List<string> Notes = new List<string>();
        public int ExpectedTradeCount;
        public int ActualTradeCount;
        /// <summary>
        /// Computed on every read from the two counts, so with both left at zero it reports a
        /// match.
        /// </summary>
        public bool TradeCountMatches { get { return ExpectedTradeCount == ActualTradeCount; } }

        public string ToText()
        {
            var sb = new StringBuilder();
            sb.Append("==================== REPLAY REPORT ====================\n");
            sb.Append("File:        " + FilePath + "\n");
            // The round-trip "o" format keeps the full date, time and DateTimeKind, unlike the
            // timeline's time-only stamps.
            sb.Append("Started:     " + StartedUtc.ToString("o") + "\n");
            sb.Append("Finished:    " + FinishedUtc.ToString("o") + "\n");
            sb.Append("Position events: " + TotalPositionEvents + "\n");
            sb.Append("Execution events: " + TotalExecutionEvents + "\n");
            sb.Append("Steps:           " + TotalSteps + "\n");
            sb.Append("Violations:      " + TotalViolations + "\n");
            sb.Append("Expected trades: " + ExpectedTradeCount + "\n");
            sb.Append("Actual trades:   " + ActualTradeCount +
                      (TradeCountMatches ? "  ✓ HUD trade count correct\n" : "  ✗ HUD TRADE COUNT MISMATCH\n"));
            sb.Append("\n--- Violations by code ---\n");
            // Sorted by count, highest first; because the sort is stable, equal counts keep the
            // dictionary's enumeration order.
            foreach (var kv in ViolationsByCode.OrderByDescending(x => x.Value))
                sb.Append("  " + kv.Key.PadRight(40) + kv.Value + "\n");
            sb.Append("\n--- Notes ---\n");
            foreach (var n in Notes) sb.Append("  " + n + "\n");
            sb.Append("\n--- Timeline ---\n");
            foreach (var s in Steps)
            {
                // Shows only the time of day, so events from different dates look alike here;
                // Event must be non-null or this line throws.
                sb.Append("[" + s.Event.Time.ToString("HH:mm:ss") + "] ");
                sb.Append(s.Event.Account + "::" + s.Event.Instrument + "  ");
                sb.Append("dir=" + s.Event.Direction + " qty=" + s.Event.Quantity);
                sb.Append("  edge=" + s.DerivedEdge);
                // Steps with null or empty violation lists print only the edge label.
                if (s.Violations != null && s.Violations.Count > 0)
                {
                    sb.Append("  VIOLATIONS=" + s.Violations.Count);
                    foreach (var v in s.Violations)
                        sb.Append("\n      " + v);
                }
                sb.Append("\n");
            }
            sb.Append("\n=========================== END ===========================\n");
            return sb.ToString();
        }
    }

    // ------------------------------------------------------------------
    // SIM LIFECYCLE
    // ------------------------------------------------------------------

    /// <summary>
    /// A lifecycle driven by replayed log events, able to produce the same
    /// snapshot types as a live lifecycle.
    /// </summary>
    public sealed class SimLifecycle
    {
        public Guid LifecycleId;
        public DateTime EntryTime;
        /// <summary>
        /// A double, while the scale-in quantity fields below are ints, so fractional quantities
        /// survive only here.
        /// </summary>
        public double MaxQtySeen;
        public bool OriginObserved;
        public MarketPosition Direction;
        public double AccumulatedPnl;
        public int QtyAtLastScaleIn;
        public int PostLastScaleInCloseQty;
        public bool IsRemoved;
        public bool Recorded;
        /// <summary>
        /// Stays at DateTime.MinValue until assigned, and that default is copied into retiring
        /// snapshots unchanged.
        /// </summary>
        public DateTime LastCloseFillTime;

        /// <summary>Copy of the fields that make up a lifecycle snapshot.</summary>
        public LifecycleSnap ToSnap()
        {
            // Copies five fields by value; the scale-in, PnL, removal, recording and close-time
            // fields are not part of this snapshot.
            return new LifecycleSnap
            {
                LifecycleId = LifecycleId, EntryTime = EntryTime, MaxQtySeen = MaxQtySeen,
                OriginObserved = OriginObserved, Direction = Direction
            };
        }

        /// <summary>Builds a retiring-side snapshot from this lifecycle.</summary>
        public RetiringLifecycleSnap ToRetiringSnap()
        {
            // Carries everything the plain snapshot does except MaxQtySeen, plus the removal,
            // recording, PnL, scale-in and last-close fields.
            return new RetiringLifecycleSnap
            {
                LifecycleId = LifecycleId, EntryTime = EntryTime, Direction = Direction, OriginObserved = OriginObserved,
                IsRemoved = IsRemoved, Recorded = Recorded,
                AccumulatedPnl = AccumulatedPnl, QtyAtLastScaleIn = QtyAtLastScaleIn,
                PostLastScaleInCloseQty = PostLastScaleInCloseQty, LastCloseFillTime = LastCloseFillTime
            };
        }
    }
}
