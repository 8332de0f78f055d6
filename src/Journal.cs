using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>What a journal entry is about, as chosen in the HUD.</summary>
    public enum JournalKind
    {
        Note,
        PreTrade,
        PostTrade,
        Mistake
    }

    /// <summary>The trader's mood at the time of a journal entry.</summary>
    public enum JournalEmotion
    {
        Neutral,
        Calm,
        Confident,
        Anxious,
        Fearful,
        Frustrated,
        Angry,
        Greedy
    }

    public static class JournalKindExt
    {
        /// <summary>
        /// The kind as the journal file stores it: a fixed lower-case code, so renaming an enum
        /// member never changes what older entries mean.
        /// </summary>
        public static string ToStored(this JournalKind kind)
        {
            switch (kind)
            {
                case JournalKind.PreTrade: return "pre_trade";
                case JournalKind.PostTrade: return "post_trade";
                case JournalKind.Mistake: return "mistake";
                default: return "note";
            }
        }
    }

    /// <summary>One journal entry, stamped with the session's state when it was written.</summary>
    public sealed class JournalEntry
    {
        [XmlAttribute] public DateTime Timestamp { get; set; }
        [XmlAttribute(DataType = "date")] public DateTime SessionDate { get; set; }
        /// <summary>The stored form of the JournalKind (JournalKindExt.ToStored).</summary>
        [XmlAttribute] public string Kind { get; set; }
        [XmlAttribute] public JournalEmotion Emotion { get; set; }
        [XmlAttribute] public double Psi { get; set; }
        /// <summary>Label of the session's dominant dimension, e.g. "D1 Revenge"; null when none.</summary>
        [XmlAttribute] public string DominantDim { get; set; }
        [XmlAttribute] public double SessionPnl { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// The trader's journal, Journal.xml in the data folder that SessionHistoryStore is bound to,
    /// oldest entry first.
    /// </summary>
    public static class JournalStore
    {
        public const string FileName = "Journal.xml";

        private static readonly object _io = new object();

        /// <summary>The journal file; null while no data folder is bound.</summary>
        public static string JournalPath
        {
            get { string dir = SessionHistoryStore.DataDir; return dir == null ? null : Path.Combine(dir, FileName); }
        }

        /// <summary>
        /// Adds entry to the journal file. An unreadable journal is set aside (reported through
        /// warn) and a new one begun; a failed write is thrown, so the caller can tell the trader.
        /// </summary>
        public static void Append(JournalEntry entry, Action<string> warn)
        {
            lock (_io)
            {
                string path = JournalPath;
                var entries = XmlDataFile.Load<List<JournalEntry>>(path, warn) ?? new List<JournalEntry>();
                entries.Add(entry);
                XmlDataFile.Save(path, entries);
            }
        }
    }
}
