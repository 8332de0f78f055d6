using System;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Trading day: 17:00 US/Eastern rollover, resolved through the
    /// "Eastern Standard Time" zone with a fixed EST fallback.
    /// </summary>
    public static class TradingDay
    {
        static TimeZoneInfo _et;
        static bool _etResolved;
        static TimeZoneInfo Et
        {
            get
            {
                // A failed lookup is cached too (_et stays null), so it is not retried and every
                // later conversion uses the fixed-offset fallback.
                if (_etResolved) return _et;
                try { _et = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
                catch { _et = null; }
                _etResolved = true;
                return _et;
            }
        }

        static DateTime ToEt(DateTime utc)
        {
            // A non-UTC input is relabelled as UTC, not converted. A Local-kind value is read as
            // if it were already UTC.
            var u = utc.Kind == DateTimeKind.Utc ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            var tz = Et;
            if (tz != null) return TimeZoneInfo.ConvertTimeFromUtc(u, tz);
            // The fixed offset ignores daylight saving. During EDT, 21:00 UTC maps to 16:00 here,
            // not 17:00.
            return u.AddHours(-5); // fixed EST fallback (never wall-clock local)
        }

        static DateTime FromEt(DateTime etLocal)
        {
            var tz = Et;
            // ConvertTimeToUtc with an explicit source zone rejects a Local-kind value unless that
            // zone is the local one, hence the Unspecified relabel.
            var un = DateTime.SpecifyKind(etLocal, DateTimeKind.Unspecified);
            if (tz != null) return TimeZoneInfo.ConvertTimeToUtc(un, tz);
            return DateTime.SpecifyKind(un.AddHours(5), DateTimeKind.Utc);
        }

        /// <summary>The trading-day label for a UTC instant.</summary>
        public static DateTime Of(DateTime utc)
        {
            var et = ToEt(utc);
            var d = et.Date; // Unspecified kind
            // 17:00 ET itself already belongs to the next day: 16:59 on day D labels D, 17:00 on D
            // labels D+1.
            if (et.TimeOfDay >= TimeSpan.FromHours(17)) d = d.AddDays(1);
            return DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
        }

        /// <summary>The 17:00 ET rollover that ends the trading day of a UTC instant, as a UTC instant.</summary>
        public static DateTime EndUtc(DateTime utc)
        {
            // The label is midnight of the day it names, so adding 17 h gives that day's closing
            // rollover. Example: 18:00 ET on D gives label D+1, which ends at 17:00 ET on D+1.
            return FromEt(Of(utc).AddHours(17));
        }

        /// <summary>"until" within 1 s of the end of the current trading day.</summary>
        public static bool IsTheClose(DateTime untilUtc, DateTime nowUtc)
        {
            // MaxValue marks an open-ended hold, which never counts as the close.
            if (untilUtc == DateTime.MaxValue) return false;
            // The 1 s tolerance lets an end computed separately and rounded slightly still match.
            return Math.Abs((untilUtc - EndUtc(nowUtc)).TotalSeconds) <= 1;
        }

        /// <summary>"until" within 1 s of the trading-day end that lies 12 h before it
        /// or later, i.e. "until" falls on a 17:00 ET close.</summary>
        public static bool IsAClose(DateTime untilUtc)
        {
            var floor = TimeSpan.FromHours(12);
            // This guard keeps the 12 h subtraction below from underflowing DateTime.MinValue.
            if (untilUtc == DateTime.MaxValue || untilUtc < DateTime.MinValue.AddDays(1)) return false;
            // If until is a 17:00 ET close, until minus 12 h (05:00 ET) lies inside the day that
            // close ends, so EndUtc returns until itself. Any other time misses by more than 1 s.
            return Math.Abs((untilUtc - EndUtc(untilUtc - floor)).TotalSeconds) <= 1;
        }
    }

    /// <summary>The ONE spelling of a hold end: EN "ddd d MMM HH:mm"
    /// ("Tue 25 Aug 17:00"), LOCAL time.</summary>
    public static class LockEndText
    {
        public const string Pattern = "ddd d MMM HH:mm";
        public static string Of(DateTime untilUtc, TimeZoneInfo zone = null)
        {
            var z = zone ?? TimeZoneInfo.Local;
            var u = untilUtc.Kind == DateTimeKind.Utc ? untilUtc : DateTime.SpecifyKind(untilUtc, DateTimeKind.Utc);
            return OfLocal(TimeZoneInfo.ConvertTimeFromUtc(u, z));
        }
        /// <summary>Display-time callers already convert themselves.</summary>
        public static string OfLocal(DateTime local)
        {
            // Invariant culture keeps weekday and month names in English whatever the machine
            // locale.
            return local.ToString(Pattern, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The guard's PLAIN words, one place: only the day hold reads
    /// "locked for the day" — a disconnect or a fixed hold says what it is.</summary>
    public static class LockWording
    {
        public static bool IsRestOfDay(GuardHold h, DateTime nowUtc)
        {
            return h != null && TradingDay.IsTheClose(h.UntilUtc, nowUtc);
        }

        public static string When(DateTime untilUtc, TimeZoneInfo zone = null)
        {
            // Any conversion or formatting exception degrades to the placeholder instead of
            // breaking the message.
            try { return LockEndText.Of(untilUtc, zone); }
            catch { return "--:--"; }
        }

        /// <summary>Countdown "h:mm:ss", or "mm:ss" under an hour.</summary>
        public static string Left(DateTime untilUtc, DateTime nowUtc)
        {
            var left = untilUtc - nowUtc;
            // A hold already past its end shows "00:00" rather than a negative countdown.
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            return left.TotalHours >= 1
                ? string.Format("{0}:{1:mm\\:ss}", (int)left.TotalHours, left)
                : string.Format("{0:mm\\:ss}", left);
        }

        /// <summary>The guard's CURRENT verdict in one plain sentence.</summary>
        public static string Banner(GuardHold h, DateTime nowUtc, TimeZoneInfo zone = null)
        {
            if (h == null) return "";
            // The day-hold check comes first, so a disconnect hold ending at today's close reads
            // "locked for the day", not "order tools offline".
            if (IsRestOfDay(h, nowUtc))
                return "\U0001F512 Guard — locked for the day \u00B7 resumes " + When(h.UntilUtc, zone);
            if (h.Mode == PauseModeType.Disconnect)
                return "\U0001F512 Guard — all order tools offline \u00B7 until " + When(h.UntilUtc, zone);
            return "\U0001F7E1 Guard — new entries blocked until " + When(h.UntilUtc, zone)
                 + " \u00B7 " + Left(h.UntilUtc, nowUtc) + " left";
        }

        /// <summary>The overview title for a pause: the day hold is "Day
        /// lock", a disconnect "Trading locked"; any other hold keeps the
        /// neutral "Trading paused".</summary>
        public static string Title(GuardHold h, DateTime nowUtc)
        {
            if (IsRestOfDay(h, nowUtc)) return "Day lock";
            // A null hold falls through to "Trading paused".
            return h != null && h.Mode == PauseModeType.Disconnect ? "Trading locked" : "Trading paused";
        }

        /// <summary>The hold's end as a ` · until ...` sentence tail — the
        /// day hold reads `resumes`, a fixed end `until`, an
        /// open (MaxValue) end reads nothing.</summary>
        public static string EndTail(GuardHold h, DateTime nowUtc, TimeZoneInfo zone = null)
        {
            if (h == null || h.UntilUtc == DateTime.MaxValue) return "";
            return (IsRestOfDay(h, nowUtc) ? " · resumes " : " · until ") + When(h.UntilUtc, zone);
        }

        /// <summary>The "still locked" sentence: "Still locked — until …" or
        /// "Still locked for the day — resumes …".</summary>
        public static string StillLocked(GuardHold h, DateTime nowUtc, TimeZoneInfo zone = null)
        {
            if (h == null) return "";
            if (!IsRestOfDay(h, nowUtc))
                return "Still locked — until " + When(h.UntilUtc, zone);
            return "Still locked for the day — resumes " + When(h.UntilUtc, zone);
        }
    }

    /// <summary>
    /// Decides from the active rule disconnect holds whether the connection may come back.
    /// </summary>
    public static class DisconnectEnd
    {
        /// <summary>True when there is no rule disconnect hold, or the latest one
        /// does not end on a trading-day close.</summary>
        public static bool Reconnects(System.Collections.Generic.IEnumerable<GuardHold> holds, DateTime nowUtc)
        {
            GuardHold target = null;
            if (holds != null)
                foreach (var h in holds)
                {
                    // Only rule holds in disconnect mode decide reconnection. All other holds
                    // are ignored here.
                    if (h == null || h.Source != HoldSource.Rule) continue;
                    if (h.Mode != PauseModeType.Disconnect) continue;
                    // The latest end wins. On equal ends the first hold seen is kept.
                    if (target == null || h.UntilUtc > target.UntilUtc) target = h;
                }
            // Returns false only when the latest such hold ends exactly on a 17:00 ET close.
            return target == null || !TradingDay.IsAClose(target.UntilUtc);
        }
    }
    public sealed class IngestResult
    {
        public bool Duplicate;              // echo caught by FactKey — no update
        public Decision DecisionOpened;
        public Decision DecisionClosed;
        public bool FeedPsi;
        public bool LegIsAnchor;
        public bool SealLeg;
        public bool LegOpened;
        public bool Corrected;
        public int DirectionTrimQty;
        public bool DirectionUnclear;
        public bool DirectionTrimByCopier;
    }
}
