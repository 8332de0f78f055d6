using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Records the add-on's NinjaTrader callbacks (raw orders, positions, executions) and what
    /// the PSI engine and the Guard made of them, one plain line per event, so a session can be
    /// replayed and checked afterwards. Off unless turned on: <see cref="Start"/> enables it only
    /// when the data folder holds the file <see cref="SwitchFileName"/>. While
    /// <see cref="Enabled"/> is false every record method does nothing.
    /// <para>Recordings go to "&lt;data folder&gt;\recordings\callbacks_&lt;start&gt;_&lt;part&gt;.log".
    /// A line is: sequence number, kind, then name=value fields, tab-separated; times in the
    /// round-trip ("o") format, numbers in the invariant culture.</para>
    /// </summary>
    public static class CallbackRecorder
    {
        /// <summary>The file in the data folder whose presence turns recording on.</summary>
        internal const string SwitchFileName = "record_callbacks.on";

        private static readonly object Sync = new object();
        private static volatile bool _enabled;
        private static StreamWriter _writer;
        private static string _folder;
        private static string _stamp;
        private static int _part;
        private static long _seq;
        private static string _clientVersion = "";
        private static string _clientHost = "";

        /// <summary>True while a recording is open.</summary>
        public static bool Enabled { get { return _enabled; } }

        /// <summary>Names the client in each recording's header.</summary>
        public static void SetClientInfo(string version, string host)
        {
            lock (Sync)
            {
                _clientVersion = version ?? "";
                _clientHost = host ?? "";
            }
        }

        /// <summary>
        /// Opens a recording in <paramref name="dataDir"/> when recording is turned on there;
        /// otherwise stays off. A recording already open is closed first.
        /// </summary>
        /// <param name="threadId">The managed id of the thread that starts the add-on.</param>
        public static void Start(string dataDir, int threadId)
        {
            lock (Sync)
            {
                CloseLocked();
                if (string.IsNullOrEmpty(dataDir)) return;
                try
                {
                    if (!File.Exists(Path.Combine(dataDir, SwitchFileName))) return;
                    _folder = Path.Combine(dataDir, "recordings");
                    Directory.CreateDirectory(_folder);
                    _stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                    _part = 0;
                    _seq = 0;
                    OpenLocked("start", threadId);
                }
                catch
                {
                    // Recording must never stop the add-on: a failure leaves it off.
                    CloseLocked();
                }
            }
        }

        /// <summary>Closes the recording; recording is off afterwards.</summary>
        public static void Stop()
        {
            lock (Sync) CloseLocked();
        }

        /// <summary>At a session roll: closes the current file and goes on in the next part.</summary>
        public static void Roll(int threadId)
        {
            lock (Sync)
            {
                if (!_enabled) return;
                try
                {
                    WriteLocked("Roll", "thread", threadId);
                    _writer.Dispose();
                    _writer = null;
                    _part++;
                    OpenLocked("roll", threadId);
                }
                catch { CloseLocked(); }
            }
        }

        /// <summary>The profile values and PSI constants in force, for exact-state reproduction.</summary>
        public static void ProfileSnapshot(string sensitivity, double recoverySpeedMultiplier, double maxDailyLossUsd,
            double pauseAfterNLosses, double tradesPerSessionMin, double tradesPerSessionMax,
            double sizeMin, double sizeMax, double maxHoldMinutes, double slTicksMax, double noStopGraceSeconds,
            bool noStopLossTrader, bool sessionWindowEnabled, double sessionStartHour, double sessionStartMinute,
            double sessionEndHour, double sessionEndMinute, double coldStartInterTradeGapPriorSec,
            double reversalPenaltyFactor, double falsePositiveRate)
        {
            if (!_enabled) return;
            Write("ProfileSnapshot",
                "sensitivity", sensitivity, "recoverySpeedMultiplier", recoverySpeedMultiplier,
                "maxDailyLossUsd", maxDailyLossUsd, "pauseAfterNLosses", pauseAfterNLosses,
                "tradesPerSessionMin", tradesPerSessionMin, "tradesPerSessionMax", tradesPerSessionMax,
                "sizeMin", sizeMin, "sizeMax", sizeMax, "maxHoldMinutes", maxHoldMinutes,
                "slTicksMax", slTicksMax, "noStopGraceSeconds", noStopGraceSeconds,
                "noStopLossTrader", noStopLossTrader, "sessionWindowEnabled", sessionWindowEnabled,
                "sessionStartHour", sessionStartHour, "sessionStartMinute", sessionStartMinute,
                "sessionEndHour", sessionEndHour, "sessionEndMinute", sessionEndMinute,
                "coldStartInterTradeGapPriorSec", coldStartInterTradeGapPriorSec,
                "reversalPenaltyFactor", reversalPenaltyFactor, "falsePositiveRate", falsePositiveRate);
        }

        /// <summary>An Account.OrderUpdate as received, with the entry shield's verdict.</summary>
        public static void RawOrder(bool isMainThread, string mode, DateTime now, DateTime orderTime,
            string account, string instrument, string orderId, string state, string action, string type,
            int quantity, int filled, double stopPrice, double limitPrice, string name, string entryVerdict)
        {
            if (!_enabled) return;
            Write("RawOrder", "main", isMainThread, "mode", mode, "now", now, "orderTime", orderTime,
                "account", account, "instrument", instrument, "orderId", orderId, "state", state,
                "action", action, "type", type, "qty", quantity, "filled", filled,
                "stop", stopPrice, "limit", limitPrice, "name", name, "entryVerdict", entryVerdict);
        }

        /// <summary>An Account.PositionUpdate as received, with the tracked quantity before it.</summary>
        public static void RawPosition(bool isMainThread, string mode, DateTime now, string operation,
            string account, string instrument, string marketPosition, int quantity, double averagePrice,
            double quantityBefore)
        {
            if (!_enabled) return;
            Write("RawPosition", "main", isMainThread, "mode", mode, "now", now, "operation", operation,
                "account", account, "instrument", instrument, "marketPosition", marketPosition,
                "qty", quantity, "avgPrice", averagePrice, "qtyBefore", quantityBefore);
        }

        /// <summary>An Account.ExecutionUpdate as received, with the tracked state before it.</summary>
        public static void RawExecution(bool isMainThread, string mode, DateTime now, DateTime executionTime,
            DateTime orderTime, string account, string instrument, string marketPosition, int quantity,
            double price, string orderAction, string orderState, string orderType, string orderName,
            string fromEntrySignal, string preDirection, double preQuantity, string executionId, string orderId,
            bool isPractice, string operation, bool isSod, int instanceId)
        {
            if (!_enabled) return;
            Write("RawExecution", "main", isMainThread, "mode", mode, "now", now, "execTime", executionTime,
                "orderTime", orderTime, "account", account, "instrument", instrument,
                "marketPosition", marketPosition, "qty", quantity, "price", price, "action", orderAction,
                "state", orderState, "type", orderType, "orderName", orderName,
                "fromEntrySignal", fromEntrySignal, "preDir", preDirection, "preQty", preQuantity,
                "executionId", executionId, "orderId", orderId, "practice", isPractice,
                "operation", operation, "sod", isSod, "instance", instanceId);
        }

        /// <summary>How the fill's account was classified.</summary>
        public static void AccountContext(string mode, string accountClass, string vendor, string accountType)
        {
            if (!_enabled) return;
            Write("AccountContext", "mode", mode, "class", accountClass, "vendor", vendor, "accountType", accountType);
        }

        /// <summary>The PSI engine's 5-second poll: PSI, naked flag, the positions and evidence D1..D7.</summary>
        public static void EnginePoll(bool isMainThread, string mode, DateTime now, DateTime pollTime,
            double psi, bool hasNakedPosition, IEnumerable<PositionSnapshot> snapshots, double[] evidence)
        {
            if (!_enabled) return;
            Write("EnginePoll", "main", isMainThread, "mode", mode, "now", now, "pollTime", pollTime,
                "psi", psi, "naked", hasNakedPosition, "positions", Snapshots(snapshots),
                "evidence", evidence == null ? null : Join(evidence));
        }

        /// <summary>One fill as fed to the PSI engine and the PSI after it.</summary>
        public static void EngineExecution(bool isMainThread, string mode, DateTime now, DateTime fillTime,
            double tradePnl, double fillQty, bool pnlPositive, double durationSec, int fillSign, string exitKind,
            bool safeToClearMonitorState, double totalExitPnl, double psiAfter,
            IEnumerable<PositionSnapshot> snapshots, string decisionId, string accountName, string instrument,
            bool isBootstrap)
        {
            if (!_enabled) return;
            Write("EngineExecution", "main", isMainThread, "mode", mode, "now", now, "fillTime", fillTime,
                "tradePnl", tradePnl, "fillQty", fillQty, "pnlPositive", pnlPositive, "durationSec", durationSec,
                "fillSign", fillSign, "exitKind", exitKind, "safeToClear", safeToClearMonitorState,
                "totalExitPnl", totalExitPnl, "psiAfter", psiAfter, "positions", Snapshots(snapshots),
                "decisionId", decisionId, "account", accountName, "instrument", instrument,
                "isDimColumn", isBootstrap);
        }

        /// <summary>A new lifecycle fed to the PSI engine (OnLifecycleAdd).</summary>
        public static void EngineEntry(bool isMainThread, string mode, DateTime now, DateTime fillTime,
            string instrument, double psiBefore)
        {
            if (!_enabled) return;
            Write("EngineEntry", "main", isMainThread, "mode", mode, "now", now, "fillTime", fillTime,
                "instrument", instrument, "psiBefore", psiBefore);
        }

        /// <summary>One Guard rule firing (a telemetry record of a Guard step).</summary>
        public static void GuardTrigger(bool isMainThread, string mode, DateTime now, string ruleId,
            string ruleType, string action, double threshold, string decisionId, DateTime? holdUntilUtc,
            bool strictLock, string outcome)
        {
            if (!_enabled) return;
            Write("GuardTrigger", "main", isMainThread, "mode", mode, "now", now, "ruleId", ruleId,
                "ruleType", ruleType, "action", action, "threshold", threshold, "decisionId", decisionId,
                "holdUntilUtc", holdUntilUtc, "strictLock", strictLock, "outcome", outcome);
        }

        /// <summary>How many accounts the add-on is subscribed to.</summary>
        public static void SubscribedAccounts(int count)
        {
            if (!_enabled) return;
            Write("SubscribedAccounts", "count", count);
        }

        // ── writing ─────────────────────────────────────────────────────────

        private static void Write(string kind, params object[] nameValues)
        {
            lock (Sync)
            {
                if (!_enabled) return;
                try { WriteLocked(kind, nameValues); }
                catch { CloseLocked(); }
            }
        }

        private static void WriteLocked(string kind, params object[] nameValues)
        {
            var sb = new StringBuilder();
            sb.Append((++_seq).ToString(CultureInfo.InvariantCulture)).Append('\t').Append(kind);
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
                sb.Append('\t').Append(nameValues[i]).Append('=').Append(Format(nameValues[i + 1]));
            _writer.WriteLine(sb.ToString());
        }

        private static void OpenLocked(string reason, int threadId)
        {
            string path = Path.Combine(_folder, "callbacks_" + _stamp + "_" + _part.ToString("D2", CultureInfo.InvariantCulture) + ".log");
            _writer = new StreamWriter(path, true, new UTF8Encoding(false)) { AutoFlush = true };
            _enabled = true;
            WriteLocked("Header", "reason", reason, "client", _clientVersion, "host", _clientHost,
                "mainThread", threadId, "started", DateTime.Now, "startedUtc", DateTime.UtcNow);
        }

        private static void CloseLocked()
        {
            _enabled = false;
            try { _writer?.Dispose(); } catch { }
            _writer = null;
        }

        private static string Format(object v)
        {
            if (v == null) return "";
            if (v is DateTime dt) return dt.ToString("o", CultureInfo.InvariantCulture);
            if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "1" : "0";
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            // Tabs and line breaks would split the record.
            return v.ToString().Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        private static string Join(double[] values)
        {
            var parts = new string[values.Length];
            for (int i = 0; i < values.Length; i++) parts[i] = Format(values[i]);
            return string.Join(";", parts);
        }

        // "key:qty:pnl:minPnl:holdSec:stop" per position, ';'-separated.
        private static string Snapshots(IEnumerable<PositionSnapshot> snapshots)
        {
            if (snapshots == null) return null;
            var parts = new List<string>();
            foreach (PositionSnapshot s in snapshots)
            {
                if (s == null) continue;
                parts.Add(Format(s.Key) + ":" + Format(s.Quantity) + ":" + Format(s.UnrealizedPnl) + ":"
                    + Format(s.MinUnrealizedPnl) + ":" + Format(s.HoldSeconds) + ":" + Format(s.HasStopOrder));
            }
            return string.Join(";", parts);
        }
    }
}
