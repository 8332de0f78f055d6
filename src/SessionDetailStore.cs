using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Everything a session recorded, as saved in its date's detail file: the summary, every trade
    /// and entry, the PSI readings and the summed dimension scores.
    /// </summary>
    [XmlRoot("SessionDetail")]
    public sealed class SessionDetail
    {
        public SessionHistoryEntry Summary { get; set; }
        [XmlAttribute] public int PrevAlerts { get; set; }
        /// <summary>D1..D7 summed over the session's trades and entries.</summary>
        public double[] DimCumScore { get; set; }
        [XmlArray("Trades"), XmlArrayItem("Trade")]
        public List<SessionTrade> Trades { get; set; } = new List<SessionTrade>();
        [XmlArray("Entries"), XmlArrayItem("Entry")]
        public List<SessionEntry> Entries { get; set; } = new List<SessionEntry>();
        [XmlArray("PsiHistory"), XmlArrayItem("Point")]
        public List<PsiPoint> PsiHistory { get; set; } = new List<PsiPoint>();
    }

    /// <summary>
    /// One detail file per session date, Sessions\Session_yyyy-MM-dd.xml in the data folder that
    /// SessionHistoryStore is bound to. A later save for the same date replaces the file.
    /// </summary>
    public static class SessionDetailStore
    {
        public const string FolderName = "Sessions";

        // One writer at a time: the background save queue and the save at shut-down.
        private static readonly object _io = new object();

        /// <summary>The detail file of a date; null while no data folder is bound.</summary>
        public static string DetailPath(DateTime date)
        {
            string dir = SessionHistoryStore.DataDir;
            return dir == null ? null
                : Path.Combine(dir, FolderName, "Session_" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".xml");
        }

        /// <summary>A copy of the session to write later on another thread; null for no session.</summary>
        public static SessionDetail BuildSnapshot(SessionData session)
        {
            return session?.Snapshot();
        }

        /// <summary>
        /// Writes the detail file of date. Nothing is written for a null detail or for an undated
        /// session (MinValue); that and any write failure are reported through log.
        /// </summary>
        public static void SaveDetail(DateTime date, SessionDetail detail, Action<string> log)
        {
            if (detail == null) return;
            if (date == DateTime.MinValue)
            {
                log?.Invoke("[TradeMonitor] Session detail not saved: the session has no date yet.");
                return;
            }
            lock (_io) XmlDataFile.TrySave(DetailPath(date), detail, log);
        }

        /// <summary>Snapshots the session and writes its detail file at once.</summary>
        public static void Save(SessionData session, Action<string> log)
        {
            if (session == null) return;
            SaveDetail(session.Date, BuildSnapshot(session), log);
        }
    }
}
