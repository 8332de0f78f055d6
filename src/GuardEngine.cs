using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The Guard's judge: the trader's rules and hard limits, the holds they put in force, the
    /// day's direction lock and Strict Lock. <see cref="GuardRuntime"/> drives it under its own
    /// lock and applies what each <see cref="GuardStep"/> says; the settings live in
    /// guard_config.xml in the data folder, the holds and latches in guard_state.json (written by
    /// the runtime from <see cref="SerializeState"/>).
    ///
    /// Threading: every member takes the engine's own lock, which is always the innermost one.
    /// The calls the runtime makes under its lock (OnLevels, OnDecision*, CheckEntry,
    /// OnAcknowledged, OnDayRolled) never invoke <see cref="StateChanged"/> or
    /// <see cref="TelemetryOut"/>; only changes made from outside the runtime (ForceReset, Tick,
    /// the settings) do, after the engine lock is released.
    /// </summary>
    public sealed class GuardEngine
    {
        public const string ConfigFileName = "guard_config.xml";
        /// <summary>The 1.5.8 pause file: "&lt;local time "o"&gt;|&lt;rule name&gt;". Read once, never written.</summary>
        public const string LegacyPauseFileName = "guard_pause_state.dat";

        private static volatile string _dataDir;
        private static readonly XmlSerializer ConfigXml = new XmlSerializer(typeof(GuardConfig));

        private readonly object _lock = new object();
        private readonly GuardConfig _cfg;
        private readonly Action<string> _log;
        private IGuardClock _clock = SystemGuardClock.Instance;

        // Holds in force, in the order they were put in force. An expired hold stays listed until
        // the next pass removes it, so that pass reports its release.
        private readonly List<GuardHold> _holds = new List<GuardHold>();
        // Acknowledge rules that fired while a rule pause held; asked once no pause is left.
        private readonly List<string> _queuedAck = new List<string>();
        // Roots traded this trading day (NoteRoot).
        private readonly HashSet<string> _roots = new HashSet<string>(StringComparer.Ordinal);
        private DateTime _rootsDay;
        // The day's direction lock.
        private DayDirection _dirSide = DayDirection.Neutral;
        private string _dirRoot = "";
        private DateTime _dirDay, _dirUntilUtc;
        private int _dirRefused;
        // Strict Lock end (UTC); MinValue when off. A restored end waits for TryRestoreStrictLock.
        private DateTime _strictUntilUtc = DateTime.MinValue;
        private DateTime _restoredStrictUtc = DateTime.MinValue;

        private GuardEngine(GuardConfig cfg, Action<string> log)
        {
            _cfg = cfg;
            _log = log;
        }

        // ------------------------------------------------------------------ wiring

        /// <summary>The data folder of every engine (config and the 1.5.8 pause file).</summary>
        public static void SetDataDir(string dir) { _dataDir = dir; }

        private static string PathOf(string name)
        {
            string d = _dataDir;
            return string.IsNullOrEmpty(d) ? null : Path.Combine(d, name);
        }

        /// <summary>Every "now" of the engine's own (ForceReset, Tick, the settings) comes from this clock.</summary>
        public void UseClock(IGuardClock clock) { lock (_lock) _clock = clock ?? SystemGuardClock.Instance; }

        /// <summary>Called after a change the engine made on its own, so the state gets saved.</summary>
        public Action StateChanged { get; set; }

        /// <summary>Telemetry of things the engine did on its own (ForceReset, Strict Lock end).</summary>
        public Action<GuardTriggerRecord> TelemetryOut { get; set; }

        /// <summary>
        /// While a replay settles, the wall clock that dates the holds it puts in force, so a
        /// pause from a past fill still runs from now.
        /// </summary>
        public DateTime? ReplayWallNowUtc { get; set; }

        /// <summary>The live price board, the one the add-on hands the runtime.</summary>
        public GuardPriceBoard PriceBoard { get; set; }

        // ------------------------------------------------------------------ settings

        /// <summary>
        /// Loads guard_config.xml from the data folder; without one, no rules and the master
        /// switch on. An unreadable file is kept as .bad-&lt;stamp&gt; and defaults are used.
        /// </summary>
        public static GuardEngine LoadFromFile(Action<string> log)
        {
            GuardConfig cfg = null;
            string p = PathOf(ConfigFileName);
            if (p != null && File.Exists(p))
            {
                try
                {
                    using (var r = new StreamReader(p, Encoding.UTF8))
                        cfg = (GuardConfig)ConfigXml.Deserialize(r);
                }
                catch (Exception ex)
                {
                    log?.Invoke("[Guard] " + ConfigFileName + " unreadable, starting with defaults: " + ex.Message);
                    try { File.Move(p, p + ".bad-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)); }
                    catch { }
                    cfg = null;
                }
            }
            return new GuardEngine(Normalise(cfg ?? new GuardConfig()), log);
        }

        private static GuardConfig Normalise(GuardConfig c)
        {
            if (c.Rules == null) c.Rules = new List<GuardRule>();
            if (c.BlockedEntryOrderTypes == null) c.BlockedEntryOrderTypes = new List<string>();
            // Price rules kept in their own list by older settings join the one rule list.
            if (c.PriceRules != null)
                foreach (var r in c.PriceRules)
                    if (r != null && !c.Rules.Any(x => x != null && x.Id == r.Id)) c.Rules.Add(r);
            c.PriceRules = new List<GuardRule>();
            c.Rules.RemoveAll(r => r == null);
            foreach (var r in c.Rules)
            {
                if (string.IsNullOrEmpty(r.Id)) r.Id = Guid.NewGuid().ToString("N");
                if (r.Conditions == null) r.Conditions = new List<GuardCondition>();
                r.Conditions.RemoveAll(x => x == null);
            }
            return c;
        }

        /// <summary>Writes the settings and rules to guard_config.xml in the data folder.</summary>
        public void SaveConfig()
        {
            string p = PathOf(ConfigFileName);
            if (p == null) return;
            string xml;
            lock (_lock)
            {
                var copy = _cfg.ShallowCopy();
                copy.Rules = new List<GuardRule>(_cfg.Rules);
                copy.BlockedEntryOrderTypes = new List<string>(_cfg.BlockedEntryOrderTypes);
                copy.PriceRules = new List<GuardRule>();
                using (var sw = new StringWriter(CultureInfo.InvariantCulture))
                {
                    ConfigXml.Serialize(sw, copy);
                    xml = sw.ToString();
                }
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                string tmp = p + ".tmp";
                File.WriteAllText(tmp, xml, new UTF8Encoding(false));
                if (File.Exists(p)) File.Replace(tmp, p, null);
                else File.Move(tmp, p);
            }
            catch (Exception ex) { _log?.Invoke("[Guard] " + ConfigFileName + " write failed: " + ex.Message); }
        }

        /// <summary>The rules, in judging order (a copy of the list; the rules themselves are shared).</summary>
        public List<GuardRule> Rules { get { lock (_lock) return new List<GuardRule>(_cfg.Rules); } }

        /// <summary>Adds a rule (the instance itself, so its latch can be read) and saves the settings.</summary>
        public void AddRule(GuardRule rule)
        {
            if (rule == null) return;
            lock (_lock)
            {
                if (rule.Conditions == null) rule.Conditions = new List<GuardCondition>();
                if (!_cfg.Rules.Contains(rule)) _cfg.Rules.Add(rule);
            }
            SaveConfig();
        }

        /// <summary>
        /// The master switch: off, no rule is judged (latches stay as they are); holds already in
        /// force keep holding. It cannot be switched off while Strict Lock holds.
        /// </summary>
        public bool MasterEnabled
        {
            get { lock (_lock) return _cfg.MasterEnabled; }
            set
            {
                lock (_lock)
                {
                    if (_cfg.MasterEnabled == value) return;
                    if (!value && StrictActiveLocked(_clock.UtcNow)) { _log?.Invoke("[Guard] Guard stays on - Strict Lock is engaged."); return; }
                    _cfg.MasterEnabled = value;
                }
                SaveConfig();
            }
        }

        /// <summary>The master gate of the hard limits; it cannot be switched off while Strict Lock holds.</summary>
        public bool EnforceOrderLimits
        {
            get { lock (_lock) return _cfg.EnforceOrderLimits; }
            set
            {
                lock (_lock)
                {
                    if (_cfg.EnforceOrderLimits == value) return;
                    if (!value && StrictActiveLocked(_clock.UtcNow)) { _log?.Invoke("[Guard] Order limits stay on - Strict Lock is engaged."); return; }
                    _cfg.EnforceOrderLimits = value;
                }
                SaveConfig();
            }
        }

        /// <summary>New decisions allowed per trading day; 0 = no limit.</summary>
        public int DailyTradeLimit { get { lock (_lock) return _cfg.DailyTradeLimit; } }

        /// <summary>The most contracts one position may hold; 0 = no cap.</summary>
        public int HardMaxContracts { get { lock (_lock) return _cfg.HardMaxContracts; } }

        /// <summary>Sets the wait after a trade; a shorter wait is refused while Strict Lock holds.</summary>
        public bool TrySetWaitAfterTrade(int minutes)
        {
            return TrySetLimit(minutes, c => c.WaitAfterTradeMinutes, (c, v) => c.WaitAfterTradeMinutes = v);
        }

        /// <summary>Sets the daily trade limit; a looser one is refused while Strict Lock holds.</summary>
        public bool TrySetDailyTradeLimit(int limit)
        {
            return TrySetLimit(limit, c => c.DailyTradeLimit, (c, v) => c.DailyTradeLimit = v, loosensUp: true);
        }

        /// <summary>Sets the contract cap; a looser one is refused while Strict Lock holds.</summary>
        public bool TrySetHardMaxContracts(int cap)
        {
            return TrySetLimit(cap, c => c.HardMaxContracts, (c, v) => c.HardMaxContracts = v, loosensUp: true);
        }

        // loosensUp: a larger value is looser (a limit or cap); otherwise a smaller one is (a wait).
        // Zero switches the limit off, which is always the loosest.
        private bool TrySetLimit(int value, Func<GuardConfig, int> get, Action<GuardConfig, int> set, bool loosensUp = false)
        {
            if (value < 0) return false;
            lock (_lock)
            {
                int cur = get(_cfg);
                bool looser = cur > 0 && (value == 0 || (loosensUp ? value > cur : value < cur));
                if (looser && StrictActiveLocked(_clock.UtcNow)) return false;
                set(_cfg, value);
            }
            SaveConfig();
            return true;
        }

        // ------------------------------------------------------------------ holds

        /// <summary>The holds in force at <paramref name="utc"/> (copies).</summary>
        public List<GuardHold> HoldsAt(DateTime utc)
        {
            lock (_lock) return _holds.Where(h => h.UntilUtc > utc).Select(h => h.Clone()).ToList();
        }

        /// <summary>The holds listed after the last step or ForceReset (copies).</summary>
        public List<GuardHold> ActiveHolds
        {
            get { lock (_lock) return _holds.Select(h => h.Clone()).ToList(); }
        }

        /// <summary>Acknowledge rules waiting for the running pause to end.</summary>
        public List<string> QueuedAckRuleIds(DateTime now)
        {
            lock (_lock) return new List<string>(_queuedAck);
        }

        /// <summary>True while an enabled RiskAlert rule's condition holds.</summary>
        public bool IsRiskAlertActive
        {
            get
            {
                lock (_lock)
                    return _cfg.MasterEnabled && _cfg.Rules.Any(r => r.Enabled && r.Action == GuardActionType.RiskAlert && r.RiskAlertActive);
            }
        }

        /// <summary>
        /// Emergency override: ends every hold and queued acknowledge at once and for good.
        /// Refused (false) while Strict Lock is engaged.
        /// </summary>
        public bool ForceReset()
        {
            bool changed;
            lock (_lock)
            {
                if (StrictActiveLocked(_clock.UtcNow)) return false;
                changed = _holds.Count > 0 || _queuedAck.Count > 0;
                _holds.Clear();
                _queuedAck.Clear();
            }
            if (changed)
            {
                Telemetry(new GuardTriggerRecord { RuleId = "", RuleType = "ForceReset", Action = "Override", Outcome = "cleared" });
                Changed();
            }
            return true;
        }

        /// <summary>Once a second: ends Strict Lock and the direction lock when their time is up.</summary>
        public void Tick()
        {
            bool strictEnded = false, changed = false;
            lock (_lock)
            {
                DateTime now = _clock.UtcNow;
                if (_strictUntilUtc != DateTime.MinValue && _strictUntilUtc <= now)
                {
                    _strictUntilUtc = DateTime.MinValue;
                    strictEnded = changed = true;
                }
                if (_dirSide != DayDirection.Neutral && _dirUntilUtc <= now)
                {
                    _dirSide = DayDirection.Neutral;
                    changed = true;
                }
            }
            if (strictEnded) Telemetry(new GuardTriggerRecord { RuleId = "", RuleType = "StrictLock", Action = "StrictLock", Outcome = "released" });
            if (changed) Changed();
        }

        // ------------------------------------------------------------------ judging

        /// <summary>A levels pass: ends holds whose time is up and judges every rule's levels.</summary>
        public GuardStep OnLevels(GuardContext ctx, DateTime now)
        {
            lock (_lock)
            {
                DateTime t = ReplayWallNowUtc ?? now;
                GuardStep step = BeginLocked(t);
                if (ctx != null && _cfg.MasterEnabled) JudgeLevelsLocked(ctx, t, step, null);
                return EndLocked(step);
            }
        }

        /// <summary>
        /// A decision closed: its P&amp;L is judged by the event rules, then every rule's levels
        /// (the runtime runs no other levels pass after a close), then the wait after a trade
        /// starts.
        /// </summary>
        public GuardStep OnDecisionClosed(Decision d, double pnl, bool pnlKnown, GuardContext ctx, DateTime at)
        {
            lock (_lock)
            {
                DateTime t = ReplayWallNowUtc ?? at;
                GuardStep step = BeginLocked(t);
                if (ctx != null && _cfg.MasterEnabled)
                {
                    var fired = _cfg.Rules.Where(r => r.JudgeEvent(ctx, pnl, pnlKnown)).ToList();
                    ApplyLocked(fired, t, step, d != null ? d.Id : null);
                    JudgeLevelsLocked(ctx, t, step, fired);
                }
                int wait = _cfg.WaitAfterTradeMinutes;
                if (_cfg.EnforceOrderLimits && wait > 0)
                {
                    DateTime until = t.AddMinutes(wait);
                    GuardHold h = _holds.FirstOrDefault(x => x.Source == HoldSource.WaitAfterTrade);
                    if (h == null)
                        _holds.Add(new GuardHold { Source = HoldSource.WaitAfterTrade, Scope = HoldScope.NewDecisionsOnly, UntilUtc = until, Day = TradingDay.Of(t) });
                    else if (until > h.UntilUtc) h.UntilUtc = until;
                }
                return EndLocked(step);
            }
        }

        /// <summary>A decision opened: the daily trade limit, counted from decisionsToday.</summary>
        public GuardStep OnDecisionOpened(Decision d, int decisionsToday, DateTime at)
        {
            lock (_lock)
            {
                DateTime t = ReplayWallNowUtc ?? at;
                GuardStep step = BeginLocked(t);
                int limit = _cfg.DailyTradeLimit;
                if (_cfg.EnforceOrderLimits && limit > 0 && decisionsToday >= limit
                    && !_holds.Any(h => h.Source == HoldSource.DailyTradeLimit))
                {
                    DateTime until = TradingDay.EndUtc(t);
                    _holds.Add(new GuardHold { Source = HoldSource.DailyTradeLimit, Scope = HoldScope.NewDecisionsOnly, UntilUtc = until, Day = TradingDay.Of(t) });
                    step.Telemetry.Add(new GuardTriggerRecord
                    {
                        RuleId = "", RuleType = "DailyTradeLimit", Action = "HardLimit", Threshold = limit,
                        DecisionId = d != null ? d.Id : null, HoldUntilUtc = until, Outcome = "locked"
                    });
                }
                return EndLocked(step);
            }
        }

        /// <summary>
        /// The verdict on an entry order. Exits and reductions always pass. An all-entries hold
        /// (pause, disconnect, acknowledge) refuses every entry; a new-decisions hold (daily
        /// limit, wait after trade) refuses new decisions; then the hard limits (daily limit,
        /// blocked order type, max contracts) and the day's direction ("direction").
        /// Null means allowed.
        /// </summary>
        public EntryVerdict CheckEntry(EntryIntent i, EntryClass cls, int decisionsToday, DateTime at)
        {
            if (i == null || cls == EntryClass.ExitOrReduce) return null;
            lock (_lock)
            {
                foreach (GuardHold h in _holds)
                {
                    if (h.UntilUtc <= at) continue;
                    if (h.Scope == HoldScope.AllEntries)
                        return Cancel(h.Source == HoldSource.AckBlock ? "acknowledge first"
                                      : h.Mode == PauseModeType.Disconnect ? "disconnect" : "pause", h.RuleIds.FirstOrDefault());
                }
                if (cls == EntryClass.CopyOfBlocked) return Cancel("copy of a blocked order", null);
                if (cls == EntryClass.NewDecision)
                {
                    foreach (GuardHold h in _holds)
                    {
                        if (h.UntilUtc <= at || h.Scope != HoldScope.NewDecisionsOnly) continue;
                        return Cancel(h.Source == HoldSource.DailyTradeLimit ? "daily trade limit"
                                      : h.Source == HoldSource.WaitAfterTrade ? "wait after trade" : "new trades blocked", null);
                    }
                }
                if (_cfg.EnforceOrderLimits)
                {
                    if (cls == EntryClass.NewDecision && _cfg.DailyTradeLimit > 0 && decisionsToday >= _cfg.DailyTradeLimit)
                        return Cancel("daily trade limit", null);
                    string type = (i.OrderType ?? "").Trim();
                    if (type.Length > 0 && _cfg.BlockedEntryOrderTypes.Any(b => string.Equals((b ?? "").Trim(), type, StringComparison.OrdinalIgnoreCase)))
                        return Cancel("blocked order type " + type, null);
                    int qty = (int)Math.Round(Math.Abs(i.Qty));
                    int sameSide = Math.Sign(i.Side) * i.NetPosition;
                    if (GuardOrderPolicy.WouldExceedCap(qty, sameSide, _cfg.HardMaxContracts))
                        return Cancel("max contracts " + _cfg.HardMaxContracts.ToString(CultureInfo.InvariantCulture), null);
                }
                string root = string.IsNullOrEmpty(i.Root) ? i.Contract : i.Root;
                int f = ForbiddenSideLocked(root, at);
                if (f != 0 && Math.Sign(i.Side) == f)
                {
                    _dirRefused++;
                    return Cancel("direction", null);
                }
                return null;
            }
        }

        private static EntryVerdict Cancel(string reason, string ruleId)
        {
            return new EntryVerdict { Cancel = true, Reason = reason, RuleId = ruleId };
        }

        /// <summary>The trader acknowledged these rules: their acknowledge holds end.</summary>
        public GuardStep OnAcknowledged(IEnumerable<string> ruleIds, DateTime now)
        {
            var ids = new HashSet<string>((ruleIds ?? Enumerable.Empty<string>()).Where(x => x != null), StringComparer.Ordinal);
            lock (_lock)
            {
                GuardStep step = BeginLocked(now);
                foreach (GuardHold h in _holds.Where(x => x.Source == HoldSource.AckBlock))
                    h.RuleIds.RemoveAll(ids.Contains);
                _holds.RemoveAll(x => x.Source == HoldSource.AckBlock && x.RuleIds.Count == 0);
                _queuedAck.RemoveAll(ids.Contains);
                return EndLocked(step);
            }
        }

        /// <summary>A new trading day: holds whose time is up end, the day's roots and direction are forgotten.</summary>
        public GuardStep OnDayRolled(DateTime now)
        {
            lock (_lock)
            {
                GuardStep step = BeginLocked(now);
                _roots.Clear();
                _rootsDay = TradingDay.Of(now);
                if (_dirSide != DayDirection.Neutral && _dirUntilUtc <= now) _dirSide = DayDirection.Neutral;
                return EndLocked(step);
            }
        }

        // Opens a step: the holds before, then the ones whose time is up are removed.
        private GuardStep BeginLocked(DateTime t)
        {
            var step = new GuardStep();
            step.HoldsBefore.AddRange(_holds.Select(h => h.Clone()));
            _holds.RemoveAll(h => h.UntilUtc <= t);
            return step;
        }

        // Closes a step: queued acknowledges are asked once no rule pause is left; the holds after
        // and the disconnect/reconnect edges.
        private GuardStep EndLocked(GuardStep step)
        {
            if (_queuedAck.Count > 0 && !_holds.Any(h => h.Source == HoldSource.Rule))
            {
                var queued = _queuedAck.Select(RuleByIdLocked).Where(r => r != null).ToList();
                _queuedAck.Clear();
                foreach (GuardRule r in queued) AskAcknowledgeLocked(r, step);
            }
            step.HoldsAfter.AddRange(_holds.Select(h => h.Clone()));
            bool had = step.HoldsBefore.Any(h => h.Mode == PauseModeType.Disconnect);
            bool has = step.HoldsAfter.Any(h => h.Mode == PauseModeType.Disconnect);
            step.DisconnectNow = !had && has;
            step.ReconnectNow = had && !has;
            step.QueuedAcknowledge = _queuedAck.Select(RuleByIdLocked).Where(r => r != null).ToList();
            return step;
        }

        private void JudgeLevelsLocked(GuardContext ctx, DateTime t, GuardStep step, List<GuardRule> alreadyFired)
        {
            var fired = new List<GuardRule>();
            foreach (GuardRule r in _cfg.Rules.ToList())
            {
                bool levelMet;
                // Judged even when it already fired on the event, so its latch follows the levels.
                if (r.JudgeLevels(ctx, out levelMet) && (alreadyFired == null || !alreadyFired.Contains(r)))
                    fired.Add(r);
            }
            ApplyLocked(fired, t, step, null);
        }

        // The fired rules act: holds first, so an acknowledge fired together with a pause waits
        // for the pause like any other.
        private void ApplyLocked(List<GuardRule> fired, DateTime t, GuardStep step, string decisionId)
        {
            if (fired.Count == 0) return;
            var records = new Dictionary<GuardRule, GuardTriggerRecord>();
            foreach (GuardRule r in fired)
            {
                r.LastTriggeredUtc = t;
                step.Fired.Add(r);
                var c = r.Conditions.FirstOrDefault();
                records[r] = new GuardTriggerRecord
                {
                    RuleId = r.Id, RuleType = c != null ? c.Type.ToString() : "", Action = r.Action.ToString(),
                    Threshold = c != null ? c.Threshold : 0, DecisionId = decisionId, Outcome = "fired"
                };
            }
            foreach (GuardRule r in fired.Where(x => x.Action == GuardActionType.TradingPause || x.Action == GuardActionType.Disconnect))
            {
                GuardTriggerRecord rec = records[r];
                GuardHold h = HoldForRuleLocked(r, t, out bool extended);
                rec.HoldUntilUtc = h.UntilUtc;
                if (extended) rec.Outcome = "extended";
                if (r.AutoFlattenOnPause) step.FlattenNow = true;
                if (_cfg.StrictModeEnabled)
                {
                    DateTime strict = t.AddMinutes(Math.Max(1, _cfg.StrictModeLockMinutes));
                    if (strict > _strictUntilUtc) _strictUntilUtc = strict;
                    rec.StrictLock = true;
                }
            }
            foreach (GuardRule r in fired)
            {
                switch (r.Action)
                {
                    case GuardActionType.Toast:
                        if (!step.Notify.Contains(r)) step.Notify.Add(r);
                        break;
                    case GuardActionType.Acknowledge:
                    case GuardActionType.Countdown:
                        if (_holds.Any(h => h.Source == HoldSource.Rule))
                        {
                            if (!_queuedAck.Contains(r.Id)) _queuedAck.Add(r.Id);
                            records[r].Outcome = "queued";
                        }
                        else AskAcknowledgeLocked(r, step);
                        break;
                }
                step.Telemetry.Add(records[r]);
            }
        }

        // The rule's pause: a new hold, or its running hold extended to the later end.
        private GuardHold HoldForRuleLocked(GuardRule r, DateTime t, out bool extended)
        {
            // The legacy Disconnect action locks for LockMinutes (at least one) in disconnect mode.
            bool legacy = r.Action == GuardActionType.Disconnect;
            PauseModeType mode = legacy ? PauseModeType.Disconnect : r.PauseMode;
            int minutes = legacy ? Math.Max(1, r.LockMinutes) : r.PauseDurationMinutes;
            // A pause of 0 minutes lasts until the 17:00 New York close.
            DateTime until = minutes <= 0 ? TradingDay.EndUtc(t) : t.AddMinutes(minutes);
            GuardHold h = _holds.FirstOrDefault(x => x.Source == HoldSource.Rule && x.RuleIds.Contains(r.Id));
            extended = h != null;
            if (h == null)
            {
                h = new GuardHold
                {
                    Source = HoldSource.Rule, Scope = HoldScope.AllEntries, Mode = mode, UntilUtc = until,
                    RuleIds = new List<string> { r.Id }, Day = TradingDay.Of(t),
                };
                _holds.Add(h);
            }
            else
            {
                if (until > h.UntilUtc) h.UntilUtc = until;
                if (mode == PauseModeType.Disconnect) h.Mode = mode;
            }
            h.BlockReconnect = h.Mode == PauseModeType.Disconnect && r.BlockReconnectDuringPause;
            h.AllowEarlyExit = r.AllowEarlyExit;
            return h;
        }

        // Asks for the acknowledgement; entries wait for it when the rule says so.
        private void AskAcknowledgeLocked(GuardRule r, GuardStep step)
        {
            if (!step.Acknowledge.Contains(r)) step.Acknowledge.Add(r);
            if (!r.BlockTradesWhileAcknowledging) return;
            GuardHold h = _holds.FirstOrDefault(x => x.Source == HoldSource.AckBlock);
            if (h == null)
            {
                h = new GuardHold { Source = HoldSource.AckBlock, Scope = HoldScope.AllEntries, UntilUtc = DateTime.MaxValue };
                _holds.Add(h);
            }
            if (!h.RuleIds.Contains(r.Id)) h.RuleIds.Add(r.Id);
        }

        private GuardRule RuleByIdLocked(string id)
        {
            return _cfg.Rules.FirstOrDefault(r => r.Id == id);
        }

        // ------------------------------------------------------------------ direction lock

        /// <summary>Remembers a root traded today (the direction lock names it).</summary>
        public void NoteRoot(string root)
        {
            string r = InstrumentRoot.Of(root);
            if (r.Length == 0) return;
            lock (_lock)
            {
                DateTime day = TradingDay.Of(_clock.UtcNow);
                if (day != _rootsDay) { _roots.Clear(); _rootsDay = day; }
                _roots.Add(r);
            }
        }

        /// <summary>+1 when longs are forbidden on the root at that instant, -1 for shorts, else 0.</summary>
        public int ForbiddenSideAt(string root, DateTime at)
        {
            lock (_lock) return ForbiddenSideLocked(root, at);
        }

        private int ForbiddenSideLocked(string root, DateTime at)
        {
            if (_dirSide == DayDirection.Neutral || at >= _dirUntilUtc) return 0;
            if (_dirRoot.Length > 0 && InstrumentRoot.Of(root) != _dirRoot) return 0;
            return _dirSide == DayDirection.LongOnly ? -1 : 1;
        }

        /// <summary>The day's direction lock as it stands now.</summary>
        public DirectionLockView DirectionLock
        {
            get
            {
                lock (_lock)
                {
                    DateTime now = _clock.UtcNow;
                    bool active = _dirSide != DayDirection.Neutral && now < _dirUntilUtc;
                    bool today = _rootsDay == TradingDay.Of(now);
                    string root = _dirRoot.Length > 0 ? _dirRoot : (today && _roots.Count == 1 ? _roots.First() : "");
                    return new DirectionLockView
                    {
                        Side = active ? _dirSide : DayDirection.Neutral, Day = _dirDay, UntilUtc = _dirUntilUtc,
                        RefusedCount = _dirRefused, Root = root, RootKnown = root.Length > 0
                    };
                }
            }
        }

        // ------------------------------------------------------------------ Strict Lock

        /// <summary>True while Strict Lock holds: no override, no loosening, no release of accounts.</summary>
        public bool IsStrictLockActive { get { lock (_lock) return StrictActiveLocked(_clock.UtcNow); } }

        /// <summary>Strict Lock's end on the computer's clock (local time); MinValue when off.</summary>
        public DateTime StrictLockUntil
        {
            get { lock (_lock) return _strictUntilUtc == DateTime.MinValue ? DateTime.MinValue : _strictUntilUtc.ToLocalTime(); }
        }

        private bool StrictActiveLocked(DateTime now) => _strictUntilUtc != DateTime.MinValue && _strictUntilUtc > now;

        /// <summary>Brings back a Strict Lock read by RestoreState if it has not ended yet.</summary>
        public bool TryRestoreStrictLock()
        {
            lock (_lock)
            {
                DateTime restored = _restoredStrictUtc;
                _restoredStrictUtc = DateTime.MinValue;
                if (restored == DateTime.MinValue || restored <= _clock.UtcNow) return false;
                if (restored > _strictUntilUtc) _strictUntilUtc = restored;
                return true;
            }
        }

        /// <summary>Developer tool: ends Strict Lock at once.</summary>
        public void DevForceClearStrictLock()
        {
            lock (_lock) { _strictUntilUtc = DateTime.MinValue; _restoredStrictUtc = DateTime.MinValue; }
            Changed();
        }

        /// <summary>Developer tool: re-arms every rule, so a condition still met fires again.</summary>
        public void DevReArmRules()
        {
            lock (_lock)
            {
                foreach (GuardRule r in _cfg.Rules)
                {
                    r.WasConditionMet = false;
                    r.LastFiredStreak = 0;
                    r.RiskAlertActive = false;
                    r.LastTriggeredUtc = DateTime.MinValue;
                    foreach (GuardCondition c in r.Conditions) c.PriceArmed = false;
                }
            }
            Changed();
        }

        /// <summary>Why monitored accounts may not be released now; null when they may.</summary>
        public string AccountReleaseBlockedReason()
        {
            lock (_lock)
            {
                DateTime now = _clock.UtcNow;
                if (StrictActiveLocked(now)) return "Strict Lock is engaged";
                if (_holds.Any(h => h.UntilUtc > now)) return "a Guard lock is in force";
                return null;
            }
        }

        // ------------------------------------------------------------------ prices

        /// <summary>The roots the enabled price rules watch (none while the Guard is off).</summary>
        public List<string> GuardedPriceRoots()
        {
            lock (_lock)
            {
                if (!_cfg.MasterEnabled) return new List<string>();
                return _cfg.Rules.Where(r => r.Enabled && !r.PriceRuleRefused)
                                 .SelectMany(r => r.Conditions)
                                 .Where(c => c.IsPrice)
                                 .Select(c => InstrumentRoot.Of(c.Instrument))
                                 .Where(x => x.Length > 0)
                                 .Distinct(StringComparer.Ordinal)
                                 .ToList();
            }
        }

        /// <summary>A price on its tick grid with the tick's decimals; without a tick, as short as exact.</summary>
        public static string FormatPrice(double price, double tickSize)
        {
            if (double.IsNaN(price) || double.IsInfinity(price)) return "--";
            if (tickSize > 0)
            {
                int dec = 0;
                double x = tickSize;
                while (dec < 8 && Math.Abs(x - Math.Round(x)) > 1e-9 * Math.Max(1, Math.Abs(x))) { x *= 10; dec++; }
                double snapped = Math.Round(price / tickSize) * tickSize;
                return snapped.ToString("F" + dec.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
            return price.ToString("0.########", CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------ guard_state.json

        /// <summary>
        /// The state body: holds, queued acknowledges, direction lock, Strict Lock and the rule
        /// latches. <paramref name="lockPart"/> is the locks alone (everything but the latches), so
        /// a change there is written at once. Nothing in it depends on when it is asked.
        /// </summary>
        public string SerializeState(DateTime now, out string lockPart)
        {
            var sb = new StringBuilder();
            lock (_lock)
            {
                sb.Append("\"holds\":[");
                for (int i = 0; i < _holds.Count; i++)
                {
                    GuardHold h = _holds[i];
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"source\":").Append(MiniJson.Q(h.Source.ToString()))
                      .Append(",\"scope\":").Append(MiniJson.Q(h.Scope.ToString()))
                      .Append(",\"mode\":").Append(MiniJson.Q(h.Mode.ToString()))
                      .Append(",\"until\":").Append(MiniJson.Q(MiniJson.T(h.UntilUtc)))
                      .Append(",\"day\":").Append(MiniJson.Q(MiniJson.T(h.Day)))
                      .Append(",\"blockReconnect\":").Append(h.BlockReconnect ? "true" : "false")
                      .Append(",\"allowEarlyExit\":").Append(h.AllowEarlyExit ? "true" : "false")
                      .Append(",\"ids\":[").Append(string.Join(",", (h.RuleIds ?? new List<string>()).Select(MiniJson.Q))).Append("]}");
                }
                sb.Append("],\"queuedAck\":[").Append(string.Join(",", _queuedAck.Select(MiniJson.Q))).Append(']');
                if (_dirSide != DayDirection.Neutral)
                    sb.Append(",\"direction\":{\"side\":").Append(MiniJson.Q(_dirSide.ToString()))
                      .Append(",\"root\":").Append(MiniJson.Q(_dirRoot))
                      .Append(",\"day\":").Append(MiniJson.Q(MiniJson.T(_dirDay)))
                      .Append(",\"until\":").Append(MiniJson.Q(MiniJson.T(_dirUntilUtc)))
                      .Append(",\"refused\":").Append(_dirRefused.ToString(CultureInfo.InvariantCulture)).Append('}');
                if (_strictUntilUtc != DateTime.MinValue)
                    sb.Append(",\"strictUntil\":").Append(MiniJson.Q(MiniJson.T(_strictUntilUtc)));
                lockPart = "{" + sb + "}";

                sb.Append(",\"rules\":[");
                bool first = true;
                foreach (GuardRule r in _cfg.Rules)
                {
                    if (!r.WasConditionMet && !r.RiskAlertActive && r.LastFiredStreak == 0 && r.LastTriggeredUtc == DateTime.MinValue) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"id\":").Append(MiniJson.Q(r.Id))
                      .Append(",\"met\":").Append(r.WasConditionMet ? "true" : "false")
                      .Append(",\"streak\":").Append(MiniJson.N(r.LastFiredStreak))
                      .Append(",\"risk\":").Append(r.RiskAlertActive ? "true" : "false")
                      .Append(",\"last\":").Append(MiniJson.Q(MiniJson.T(r.LastTriggeredUtc))).Append('}');
                }
                sb.Append(']');
            }
            return "{\"v\":1," + sb + "}";
        }

        /// <summary>
        /// Reads back <see cref="SerializeState"/>: holds still running at <paramref name="now"/>,
        /// queued acknowledges, the direction lock, the rule latches by id, and Strict Lock
        /// (applied by <see cref="TryRestoreStrictLock"/>). Throws on a malformed body.
        /// </summary>
        public void RestoreState(string json, DateTime now)
        {
            var root = MiniJson.Parse(json ?? "") as Dictionary<string, object>;
            if (root == null) throw new FormatException("guard state is not an object");

            var holds = new List<GuardHold>();
            foreach (var o in MiniJson.Arr(root, "holds"))
            {
                var m = o as Dictionary<string, object>;
                if (m == null) continue;
                HoldSource src; HoldScope scope; PauseModeType mode;
                if (!Enum.TryParse(MiniJson.Str(m, "source") ?? "", out src)) continue;
                Enum.TryParse(MiniJson.Str(m, "scope") ?? "", out scope);
                Enum.TryParse(MiniJson.Str(m, "mode") ?? "", out mode);
                DateTime until = MiniJson.ParseT(MiniJson.Str(m, "until"));
                if (until <= now) continue;                        // ended while the add-on was off
                holds.Add(new GuardHold
                {
                    Source = src, Scope = scope, Mode = mode, UntilUtc = until, Day = MiniJson.ParseT(MiniJson.Str(m, "day")),
                    BlockReconnect = MiniJson.Bool(m, "blockReconnect"), AllowEarlyExit = MiniJson.Bool(m, "allowEarlyExit"),
                    RuleIds = MiniJson.Arr(m, "ids").OfType<string>().ToList()
                });
            }
            var queued = MiniJson.Arr(root, "queuedAck").OfType<string>().ToList();
            var dir = root.TryGetValue("direction", out object dirValue) ? dirValue as Dictionary<string, object> : null;
            DateTime strict = MiniJson.ParseT(MiniJson.Str(root, "strictUntil"));

            lock (_lock)
            {
                _holds.Clear();
                _holds.AddRange(holds);
                _queuedAck.Clear();
                _queuedAck.AddRange(queued);
                if (dir != null && Enum.TryParse(MiniJson.Str(dir, "side") ?? "", out DayDirection side))
                {
                    _dirSide = side;
                    _dirRoot = MiniJson.Str(dir, "root") ?? "";
                    _dirDay = MiniJson.ParseT(MiniJson.Str(dir, "day"));
                    _dirUntilUtc = MiniJson.ParseT(MiniJson.Str(dir, "until"));
                    _dirRefused = (int)MiniJson.Num(dir, "refused");
                    if (_dirUntilUtc <= now) _dirSide = DayDirection.Neutral;
                }
                _restoredStrictUtc = strict == default(DateTime) ? DateTime.MinValue : strict;
                foreach (var o in MiniJson.Arr(root, "rules"))
                {
                    var m = o as Dictionary<string, object>;
                    GuardRule r = m != null ? RuleByIdLocked(MiniJson.Str(m, "id")) : null;
                    if (r == null) continue;
                    r.WasConditionMet = MiniJson.Bool(m, "met");
                    r.LastFiredStreak = MiniJson.Num(m, "streak");
                    r.RiskAlertActive = MiniJson.Bool(m, "risk");
                    DateTime last = MiniJson.ParseT(MiniJson.Str(m, "last"));
                    r.LastTriggeredUtc = last == default(DateTime) ? DateTime.MinValue : last;
                }
            }
        }

        /// <summary>
        /// First start after the upgrade: a live 1.5.8 pause ("&lt;local time "o"&gt;|&lt;rule
        /// name&gt;") becomes a hold on that rule's id; an expired one is dropped. The file is
        /// deleted either way.
        /// </summary>
        public void MigrateLegacyPauseFile(DateTime now)
        {
            string p = PathOf(LegacyPauseFileName);
            if (p == null || !File.Exists(p)) return;
            try
            {
                string text = File.ReadAllText(p).Trim();
                int bar = text.IndexOf('|');
                string when = bar >= 0 ? text.Substring(0, bar) : text;
                string name = bar >= 0 ? text.Substring(bar + 1).Trim() : "";
                DateTime t;
                if (DateTime.TryParse(when, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t))
                {
                    DateTime untilUtc = t.Kind == DateTimeKind.Utc ? t : t.ToUniversalTime();
                    if (untilUtc > now)
                    {
                        lock (_lock)
                        {
                            GuardRule r = _cfg.Rules.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal));
                            GuardHold h = r != null ? _holds.FirstOrDefault(x => x.Source == HoldSource.Rule && x.RuleIds.Contains(r.Id)) : null;
                            if (h == null)
                            {
                                h = new GuardHold { Source = HoldSource.Rule, Scope = HoldScope.AllEntries, UntilUtc = untilUtc, Day = TradingDay.Of(now) };
                                if (r != null) h.RuleIds.Add(r.Id);
                                _holds.Add(h);
                            }
                            else if (untilUtc > h.UntilUtc) h.UntilUtc = untilUtc;
                            if (r != null)
                            {
                                h.Mode = r.Action == GuardActionType.Disconnect ? PauseModeType.Disconnect : r.PauseMode;
                                h.BlockReconnect = h.Mode == PauseModeType.Disconnect && r.BlockReconnectDuringPause;
                                // The pause already fired, so a condition still met does not fire it again.
                                r.WasConditionMet = true;
                            }
                        }
                        _log?.Invoke("[Guard] 1.5.8 pause of '" + name + "' carried over until " + untilUtc.ToString("o", CultureInfo.InvariantCulture) + ".");
                    }
                }
            }
            finally
            {
                try { File.Delete(p); } catch (Exception ex) { _log?.Invoke("[Guard] could not delete " + LegacyPauseFileName + ": " + ex.Message); }
            }
        }

        // ------------------------------------------------------------------ outside notifications

        private void Changed()
        {
            try { StateChanged?.Invoke(); }
            catch (Exception ex) { _log?.Invoke("[Guard] state save failed: " + ex.Message); }
        }

        private void Telemetry(GuardTriggerRecord t)
        {
            try { TelemetryOut?.Invoke(t); }
            catch (Exception ex) { _log?.Invoke("[Guard] telemetry failed: " + ex.Message); }
        }
    }
}
