using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>A past session's summary, as the history keeps it (SessionData.ToHistoryEntry).</summary>
    public sealed class SessionHistoryEntry
    {
        [XmlAttribute(DataType = "date")] public DateTime Date { get; set; }
        /// <summary>When the session was flushed; MinValue if it never was.</summary>
        [XmlAttribute] public DateTime EndTime { get; set; }
        [XmlAttribute] public double PrevFinalPsi { get; set; }
        [XmlAttribute] public double StartPsi { get; set; }
        /// <summary>PSI after the session's last recorded fill.</summary>
        [XmlAttribute] public double FinalPsi { get; set; }
        [XmlAttribute] public double MinPsi { get; set; }
        [XmlAttribute] public int TotalTrades { get; set; }
        [XmlAttribute] public int WinTrades { get; set; }
        [XmlAttribute] public double TotalPnl { get; set; }
        [XmlAttribute] public int AlertsFired { get; set; }
        [XmlAttribute] public int NakedPositionDetections { get; set; }
        [XmlAttribute] public double TimeInCautionMin { get; set; }
        [XmlAttribute] public double TimeInWarningMin { get; set; }
        [XmlAttribute] public double TimeInCriticalMin { get; set; }
    }

    /// <summary>
    /// The past sessions shown by the dashboard, oldest first, saved as SessionHistory.xml in the
    /// data folder. The session detail files and the journal live in the same folder.
    /// </summary>
    [XmlRoot("SessionHistory")]
    public class SessionHistoryStore
    {
        public const string FileName = "SessionHistory.xml";

        private static string _dataDir;
        private readonly object _sync = new object();

        /// <summary>Binds the history, the session details and the journal to the data folder.</summary>
        public static void SetDataDir(string dataDir)
        {
            _dataDir = dataDir;
        }

        /// <summary>The data folder, or null until SetDataDir has run.</summary>
        internal static string DataDir => string.IsNullOrEmpty(_dataDir) ? null : _dataDir;

        /// <summary>The history file; null until SetDataDir has run.</summary>
        public static string HistoryPath => DataDir == null ? null : Path.Combine(DataDir, FileName);

        [XmlElement("Session")]
        public List<SessionHistoryEntry> Sessions { get; set; } = new List<SessionHistoryEntry>();

        /// <summary>
        /// The saved history, or an empty one when there is none yet or it cannot be read (the
        /// reason goes to log).
        /// </summary>
        public static SessionHistoryStore LoadFromFile(Action<string> log)
        {
            return XmlDataFile.Load<SessionHistoryStore>(HistoryPath, log) ?? new SessionHistoryStore();
        }

        /// <summary>Adds a finished session and saves the history; a null entry is ignored.</summary>
        public void Append(SessionHistoryEntry entry, Action<string> log)
        {
            if (entry == null) return;
            lock (_sync)
            {
                Sessions.Add(entry);
                XmlDataFile.TrySave(HistoryPath, this, log);
            }
        }

        /// <summary>Writes the history to HistoryPath; a failure is reported through log.</summary>
        public void SaveToFile(Action<string> log)
        {
            lock (_sync) XmlDataFile.TrySave(HistoryPath, this, log);
        }
    }
}
