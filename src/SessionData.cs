using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// One trading session as it happens: the trades and entries recorded, the PSI each fill left
    /// behind, the time spent in each zone, P&amp;L, alerts and naked-position detections. At the
    /// session's end it is flushed, archived in the history (ToHistoryEntry) and written in full
    /// as its date's detail file (SessionDetailStore). Safe to use from the fill, timer and UI
    /// threads.
    /// </summary>
    public class SessionData
    {
        /// <summary>Lowest PSI still Stable; below it Caution.</summary>
        public const double StableFrom = 70.0;
        /// <summary>Lowest PSI still Caution; below it Warning.</summary>
        public const double CautionFrom = 50.0;
        /// <summary>Lowest PSI still Warning; below it Critical.</summary>
        public const double WarningFrom = 30.0;

        private readonly object _sync = new object();
        private readonly List<SessionTrade> _trades = new List<SessionTrade>();
        private readonly List<SessionEntry> _entries = new List<SessionEntry>();
        private readonly List<PsiPoint> _psiHistory = new List<PsiPoint>();
        private readonly double[] _dimCumScore = new double[7];
        private int _winTrades;
        private double _totalPnl;
        private int _alertsFired;
        private int _nakedDetections;
        private double _minPsi = double.NaN;
        private double _lastFillPsi = double.NaN;
        // The zone of the latest reading and since when it holds; closed by the next reading or Flush.
        private PsiZone _openZone;
        private DateTime _openZoneSince = DateTime.MinValue;
        private TimeSpan _timeInCaution, _timeInWarning, _timeInCritical;

        /// <summary>The session's trading date; MinValue until the first fill dates it.</summary>
        public DateTime Date { get; set; } = DateTime.MinValue;
        /// <summary>PSI carried in from the previous session.</summary>
        public double PrevFinalPsi { get; set; } = 100.0;
        /// <summary>Alerts the previous session fired.</summary>
        public int PrevAlerts { get; set; }
        /// <summary>When Flush closed the session; MinValue while it is open.</summary>
        public DateTime SessionEndTime { get; private set; } = DateTime.MinValue;

        /// <summary>The zone a PSI reading falls in: Stable from 70, Caution from 50, Warning from 30,
        /// Critical below. A NaN reading counts as Stable, so it raises no alert.</summary>
        public static PsiZone ZoneOf(double psi)
        {
            if (double.IsNaN(psi) || psi >= StableFrom) return PsiZone.Stable;
            if (psi >= CautionFrom) return PsiZone.Caution;
            if (psi >= WarningFrom) return PsiZone.Warning;
            return PsiZone.Critical;
        }

        public void SetSessionDate(DateTime date)
        {
            Date = date;
        }

        public int TotalTrades { get { lock (_sync) return _trades.Count; } }
        public int WinTrades { get { lock (_sync) return _winTrades; } }
        public double TotalPnl { get { lock (_sync) return _totalPnl; } }
        public int AlertsFired { get { lock (_sync) return _alertsFired; } }
        public int NakedPositionDetections { get { lock (_sync) return _nakedDetections; } }

        /// <summary>The session's first PSI reading; the carried-in PSI until there is one.</summary>
        public double StartPsi
        {
            get { lock (_sync) return _psiHistory.Count > 0 ? _psiHistory[0].Psi : PrevFinalPsi; }
        }

        /// <summary>The session's lowest PSI reading; StartPsi until there is one.</summary>
        public double MinPsi
        {
            get { lock (_sync) return double.IsNaN(_minPsi) ? PrevFinalPsi : _minPsi; }
        }

        /// <summary>PSI after the latest recorded fill; the carried-in PSI until there is one.</summary>
        public double LastFillPsi
        {
            get { lock (_sync) return double.IsNaN(_lastFillPsi) ? PrevFinalPsi : _lastFillPsi; }
        }

        /// <summary>Copy of the PSI readings, oldest first.</summary>
        public IReadOnlyList<PsiPoint> PsiHistory { get { lock (_sync) return _psiHistory.ToArray(); } }

        /// <summary>Copy of the D1..D7 scores summed over every recorded trade and entry.</summary>
        public double[] DimCumScore { get { lock (_sync) return (double[])_dimCumScore.Clone(); } }

        public TimeSpan TimeInCaution { get { lock (_sync) return _timeInCaution; } }
        public TimeSpan TimeInCritical { get { lock (_sync) return _timeInCritical; } }

        public bool HasRecordedTrades() => TotalTrades > 0;

        public void IncrementAlertsFired()
        {
            lock (_sync) _alertsFired++;
        }

        public void IncrementNakedPositionDetections()
        {
            lock (_sync) _nakedDetections++;
        }

        /// <summary>Records a completed trade: counts it, adds its P&amp;L and its PSI reading.</summary>
        public void RecordTrade(DateTime time, bool isWin, double pnl, double holdSeconds, double psi,
            double d1, double d2, double d3, double d4, double d5, double d6, double d7,
            int maxQty, string direction, string instrument, string account)
        {
            var trade = new SessionTrade
            {
                Time = time, IsWin = isWin, Pnl = pnl, HoldSeconds = holdSeconds, Psi = psi,
                MaxQty = maxQty, Direction = direction, Instrument = instrument, Account = account
            };
            trade.SetScores(d1, d2, d3, d4, d5, d6, d7);
            lock (_sync)
            {
                _trades.Add(trade);
                if (isWin) _winTrades++;
                if (!double.IsNaN(pnl)) _totalPnl += pnl;
                AddScores(d1, d2, d3, d4, d5, d6, d7);
                AddReading(time, psi);
            }
        }

        /// <summary>Records an entry fill and the PSI it left behind.</summary>
        public void RecordEntry(DateTime time, double psi,
            double d1, double d2, double d3, double d4, double d5, double d6, double d7, string account)
        {
            var entry = new SessionEntry { Time = time, Psi = psi, Account = account };
            entry.SetScores(d1, d2, d3, d4, d5, d6, d7);
            lock (_sync)
            {
                _entries.Add(entry);
                AddScores(d1, d2, d3, d4, d5, d6, d7);
                AddReading(time, psi);
            }
        }

        /// <summary>
        /// Closes the session at end: the zone of the last reading is counted up to end, and end
        /// becomes SessionEndTime. Flushing again later counts only the time since the last flush.
        /// </summary>
        public void Flush(DateTime end)
        {
            lock (_sync)
            {
                CloseOpenZone(end);
                SessionEndTime = end;
            }
        }

        /// <summary>The session's summary line for the history.</summary>
        public SessionHistoryEntry ToHistoryEntry()
        {
            lock (_sync) return SummaryLocked();
        }

        /// <summary>A full copy for the session's detail file (SessionDetailStore.BuildSnapshot).</summary>
        internal SessionDetail Snapshot()
        {
            lock (_sync)
            {
                return new SessionDetail
                {
                    Summary = SummaryLocked(),
                    PrevAlerts = PrevAlerts,
                    DimCumScore = (double[])_dimCumScore.Clone(),
                    Trades = _trades.ToList(),
                    Entries = _entries.ToList(),
                    PsiHistory = _psiHistory.ToList()
                };
            }
        }

        private SessionHistoryEntry SummaryLocked()
        {
            return new SessionHistoryEntry
            {
                Date = Date,
                EndTime = SessionEndTime,
                PrevFinalPsi = PrevFinalPsi,
                StartPsi = StartPsi,
                FinalPsi = LastFillPsi,
                MinPsi = MinPsi,
                TotalTrades = _trades.Count,
                WinTrades = _winTrades,
                TotalPnl = _totalPnl,
                AlertsFired = _alertsFired,
                NakedPositionDetections = _nakedDetections,
                TimeInCautionMin = _timeInCaution.TotalMinutes,
                TimeInWarningMin = _timeInWarning.TotalMinutes,
                TimeInCriticalMin = _timeInCritical.TotalMinutes
            };
        }

        private void AddScores(params double[] scores)
        {
            for (int i = 0; i < _dimCumScore.Length; i++)
                if (!double.IsNaN(scores[i])) _dimCumScore[i] += scores[i];
        }

        // A NaN reading is kept in no statistic.
        private void AddReading(DateTime time, double psi)
        {
            if (double.IsNaN(psi)) return;
            CloseOpenZone(time);
            _psiHistory.Add(new PsiPoint { Time = time, Psi = psi });
            _lastFillPsi = psi;
            if (double.IsNaN(_minPsi) || psi < _minPsi) _minPsi = psi;
            _openZone = ZoneOf(psi);
            // A reading older than the open zone's start (out-of-order fills) moves nothing back.
            if (time > _openZoneSince) _openZoneSince = time;
        }

        // Counts the open zone's time up to 'until' and restarts it there.
        private void CloseOpenZone(DateTime until)
        {
            if (_psiHistory.Count == 0 || until <= _openZoneSince) return;
            TimeSpan span = until - _openZoneSince;
            if (_openZone == PsiZone.Caution) _timeInCaution += span;
            else if (_openZone == PsiZone.Warning) _timeInWarning += span;
            else if (_openZone == PsiZone.Critical) _timeInCritical += span;
            _openZoneSince = until;
        }
    }
}
