/*
 * Holds the rule model of a trading guard and the arithmetic that judges it. Each cycle a
 * GuardContext of current figures and price readings is passed to GuardRule.JudgeLevels for level
 * conditions and to JudgeEvent for a closed decision's P&L. Both methods arm price conditions
 * before reading them, so a price condition counts only against a live reading of the same
 * generation. Rules and their conditions keep in-memory state between cycles (arming, the fired
 * latch, the last fired streak), and XmlIgnore keeps that state out of the saved config. GuardStep
 * gathers one cycle's results, and Then folds in a following step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Serialised as a Condition element with attribute values; DefaultValue("") tells
    /// XmlSerializer to leave Instrument out when it is empty.
    /// </summary>
    [XmlType("Condition")]
    public class GuardCondition
    {
        [XmlAttribute] public GuardConditionType Type { get; set; }
        [XmlAttribute] public double Threshold { get; set; }
        [XmlAttribute] [System.ComponentModel.DefaultValue("")] public string Instrument { get; set; } = "";

        /// Set by GuardRule.ArmPriceConditions. Never serialised.
        [XmlIgnore] public bool PriceArmed { get; set; }
        /// PriceReading generation this condition was armed for. A new generation discards a stale PriceArmed.
        [XmlIgnore] public int PriceArmedGeneration { get; set; }

        /// <summary>
        /// The generation check makes an arming from an earlier reading worthless: armed at
        /// generation 3, a reading now at generation 4 gives false even before ArmPriceConditions
        /// resets PriceArmed.
        /// </summary>
        internal bool ArmedFor(PriceReading p) => PriceArmed && p != null && PriceArmedGeneration == p.Generation;

        [XmlIgnore] public bool IsPrice => GuardRule.IsPriceCondition(Type);
    }

    [XmlType("Rule")]
    public class GuardRule
    {
        /// <summary>
        /// Text for the user; PriceRuleRefused is what enforces which actions a price rule may
        /// take.
        /// </summary>
        public const string PriceActionNote =
            "Price rules only stop you: choose Acknowledge, Pause or Disconnect. " +
            "For a plain price alert use NinjaTrader's own Alerts.";

        public static bool IsPriceCondition(GuardConditionType t) =>
            t == GuardConditionType.PriceBelow || t == GuardConditionType.PriceAbove;

        /// <summary>
        /// A null Conditions list or null entries count as no price condition.
        /// </summary>
        [XmlIgnore] public bool IsPriceRule
        {
            get
            {
                if (Conditions != null)
                    foreach (var c in Conditions)
                        if (c != null && IsPriceCondition(c.Type)) return true;
                return false;
            }
        }

        /// <summary>
        /// Any other action makes PriceRuleRefused true, and both judge methods then return false
        /// for the rule.
        /// </summary>
        public static bool PriceActionAllowed(GuardActionType a) =>
            a == GuardActionType.Acknowledge || a == GuardActionType.Countdown
            || a == GuardActionType.TradingPause || a == GuardActionType.Disconnect;

        [XmlIgnore] public bool PriceRuleRefused => IsPriceRule && !PriceActionAllowed(Action);

        /// <summary>
        /// Each new instance gets a 32-hex-digit GUID without dashes; on load XmlSerializer
        /// replaces it with the saved Id attribute.
        /// </summary>
        [XmlAttribute] public string Id { get; set; } = Guid.NewGuid().ToString("N");
        [XmlAttribute] public string Name { get; set; } = "New Rule";
        [XmlAttribute] public bool Enabled { get; set; } = true;
        [XmlAttribute] public GuardConditionLogic Logic { get; set; }
        [XmlAttribute] public GuardActionType Action { get; set; }
        [XmlAttribute] public int CountdownSeconds { get; set; } = 60;
        [XmlAttribute] public int LockMinutes { get; set; } = 15;
        [XmlAttribute] public int CooldownMinutes { get; set; }
        [XmlAttribute] public string CustomMessage { get; set; } = "";
        [XmlAttribute] public int ToastDurationSeconds { get; set; } = 8;
        [XmlAttribute] public string OverridePhrase { get; set; } = "";

        /// <summary>
        /// WasConditionMet latches once the rule fires, so it cannot fire again until LevelCleared
        /// resets it; LastFiredStreak holds the streak at that firing so a longer streak can fire
        /// again.
        /// </summary>
        [XmlIgnore] public bool WasConditionMet { get; set; }
        [XmlIgnore] public DateTime LastTriggeredUtc { get; set; } = DateTime.MinValue;
        [XmlIgnore] public double LastFiredStreak { get; set; }
        [XmlIgnore] public bool RiskAlertActive { get; set; }
        /// <summary>
        /// TradingPause uses PauseDurationMinutes and every other action uses LockMinutes, e.g.
        /// Disconnect with LockMinutes 15 gives 15.
        /// </summary>
        [XmlIgnore] public int EffectivePauseDurationMinutes => Action == GuardActionType.TradingPause ? PauseDurationMinutes : LockMinutes;

        // ---- Trading Pause fields ----
        [XmlAttribute] public int PauseDurationMinutes { get; set; } = 15;
        [XmlAttribute] public PauseModeType PauseMode { get; set; }
        [XmlAttribute] public bool AutoFlattenOnPause { get; set; }
        [XmlAttribute] public bool BlockReconnectDuringPause { get; set; } = true;
        [XmlAttribute] public bool EarlyExitRequiresPhrase { get; set; } = true;
        [XmlAttribute] public bool BlockTradesWhileAcknowledging { get; set; } = true;

        [XmlAttribute] public int ConfirmationTicks { get; set; } = 1;

        [XmlAttribute] public bool AllowEarlyExit { get; set; }
        [XmlAttribute] public double MinLossUsdForStreak { get; set; }
        [XmlAttribute] public int ConfirmationSeconds { get; set; }

        [XmlArray("Conditions"), XmlArrayItem("Condition")]
        public List<GuardCondition> Conditions { get; set; } = new List<GuardCondition>();

        /// <summary>
        /// DefaultValue(-1) leaves Position out of the XML while it keeps its default.
        /// </summary>
        [XmlAttribute] [System.ComponentModel.DefaultValue(-1)] public int Position { get; set; } = -1;

        /// <summary>
        /// Only SingleTradeLossExceeds is an event type; every other type, the price types
        /// included, is judged as a level.
        /// </summary>
        public static bool IsEventCondition(GuardConditionType t) =>
            t == GuardConditionType.SingleTradeLossExceeds;

        /// <summary>
        /// A rule can hold both kinds, and it is then judged by both JudgeLevels and JudgeEvent.
        /// </summary>
        [XmlIgnore] public bool HasEventCondition
        {
            get { foreach (var c in Conditions) if (IsEventCondition(c.Type)) return true; return false; }
        }
        [XmlIgnore] public bool HasLevelCondition
        {
            get { foreach (var c in Conditions) if (!IsEventCondition(c.Type)) return true; return false; }
        }

        /// Judges LEVEL conditions and keeps the re-arm lifecycle.
        internal bool JudgeLevels(GuardContext ctx, out bool levelMet)
        {
            // levelMet reports whether the levels hold now, while the return value is true only on
            // the cycle when the rule fires.
            levelMet = false;
            if (!Enabled || Conditions.Count == 0 || !HasLevelCondition) return false;

            // A price rule with a disallowed action is never judged true.
            if (PriceRuleRefused) return false;

            // This has to come before LevelMet, because price conditions are met only when
            // ArmedFor the current reading.
            ArmPriceConditions(ctx);

            bool allMet;
            // Under All, one event condition makes allMet false, so a mixed All rule never fires
            // from here and only JudgeEvent can fire it; under Any, event conditions are skipped.
            if (Logic == GuardConditionLogic.All)
            {
                allMet = true;
                foreach (var c in Conditions)
                {
                    if (IsEventCondition(c.Type)) { allMet = false; break; }
                    if (!LevelMet(c, ctx)) { allMet = false; break; }
                }
            }
            else
            {
                allMet = false;
                foreach (var c in Conditions)
                {
                    if (IsEventCondition(c.Type)) continue;
                    if (LevelMet(c, ctx)) { allMet = true; break; }
                }
            }
            levelMet = allMet;

            // Clearing has hysteresis. PsiBelow with threshold 40 and margin 2 is met below 40 but
            // cleared only at 42 or above, so at 41 the latch holds and a dip to 39 does not fire
            // again. Under All, one cleared condition (or any event condition) clears the rule;
            // under Any, every level condition must be cleared.
            if (!allMet)
            {
                bool cleared;
                if (Logic == GuardConditionLogic.All)
                {
                    cleared = false;
                    foreach (var c in Conditions)
                    {
                        if (IsEventCondition(c.Type)) { cleared = true; break; }
                        if (LevelCleared(c, ctx)) { cleared = true; break; }
                    }
                }
                else
                {
                    cleared = true;
                    foreach (var c in Conditions)
                    {
                        if (IsEventCondition(c.Type)) continue;
                        if (!LevelCleared(c, ctx)) { cleared = false; break; }
                    }
                }
                if (cleared)
                {
                    WasConditionMet = false;
                    RiskAlertActive = false;
                    LastFiredStreak = 0;
                }
                // Without a clear, the latch and RiskAlertActive stay set.
                return false;
            }

            // Streak re-fire: with threshold 3 the rule fires at streak 3 and stores 3; at streak
            // 4 the conditions are still met, 4 > 3 drops the latch, and it fires again storing 4.
            double streakNow = 0;
            foreach (var c in Conditions)
            {
                if (c.Type == GuardConditionType.ConsecutiveLossesAtLeast && LevelMet(c, ctx))
                {
                    double s = StreakFor(ctx);
                    if (s > streakNow) streakNow = s;
                }
            }
            if (streakNow > 0 && WasConditionMet && streakNow > LastFiredStreak)
                WasConditionMet = false;

            // This is set on every met cycle, latched or not, and drops only when the conditions
            // clear.
            if (Action == GuardActionType.RiskAlert)
                RiskAlertActive = true;

            if (WasConditionMet) return false;

            WasConditionMet = true;
            LastFiredStreak = streakNow;
            return true;
        }

        /// Judges EVENT conditions against a decision's P&L.
        internal bool JudgeEvent(GuardContext ctx, double decisionPnl, bool pnlKnown)
        {
            if (!Enabled || Conditions.Count == 0 || !HasEventCondition) return false;
            if (PriceRuleRefused) return false;

            ArmPriceConditions(ctx);

            bool eventMet = false;
            bool allMet = true;
            bool anyMet = false;
            foreach (var c in Conditions)
            {
                bool met;
                if (IsEventCondition(c.Type))
                {
                    // Only a known loss strictly larger than |Threshold| counts. With threshold
                    // 200 (or -200), -250 is met, while -200, +300 and NaN are not.
                    met = pnlKnown && !double.IsNaN(decisionPnl)
                          && decisionPnl < 0
                          && Math.Abs(decisionPnl) > Math.Abs(c.Threshold);
                    if (met) eventMet = true;
                }
                else
                {
                    met = LevelMet(c, ctx);
                }
                allMet &= met;
                anyMet |= met;
            }
            // At least one event condition must be met. Under Any the event alone is enough; under
            // All every level condition must also hold. No latch is used here, so each decision is
            // judged on its own.
            if (!eventMet) return false;
            return Logic == GuardConditionLogic.All ? allMet : anyMet;
        }

        /// Current streak for this rule's MinLossUsdForStreak threshold; 0 when the context holds none.
        internal double StreakFor(GuardContext ctx)
        {
            // The key is the absolute value, so thresholds -100 and 100 read the same entry; the
            // key has to match exactly, and a missing key or dictionary gives 0.
            double absMin = Math.Abs(MinLossUsdForStreak);
            int s;
            return ctx.StreakByMinLoss != null && ctx.StreakByMinLoss.TryGetValue(absMin, out s) ? s : 0;
        }

        /// <summary>
        /// P&amp;L thresholds are used by magnitude: SessionPnlBelow with 500 or -500 is met only
        /// below -500. Types without a case, the event type among them, return false.
        /// </summary>
        private bool LevelMet(GuardCondition c, GuardContext ctx)
        {
            switch (c.Type)
            {
                case GuardConditionType.PsiBelow:
                    return ctx.Psi < c.Threshold;
                case GuardConditionType.ConsecutiveLossesAtLeast:
                    return StreakFor(ctx) >= c.Threshold;
                case GuardConditionType.SessionPnlBelow:
                    return ctx.SessionPnl < -Math.Abs(c.Threshold);
                case GuardConditionType.SessionMinutesOver:
                    return ctx.SessionMinutes > c.Threshold;
                case GuardConditionType.UnrealizedPnlBelow:
                    // An unknown (NaN) unrealized P&L never meets the condition.
                    return !double.IsNaN(ctx.UnrealizedPnl) && ctx.UnrealizedPnl < -Math.Abs(c.Threshold);
                case GuardConditionType.PriceBelow:
                case GuardConditionType.PriceAbove:
                {
                    var r = ctx.PriceOf(c.Instrument);
                    // A price that is not live, or not armed for this reading, proves nothing.
                    return r != null && r.Live && c.ArmedFor(r) && GuardPrice.Reached(c.Type, r.Last, c.Threshold);
                }
            }
            return false;
        }

        /// <summary>
        /// Margins widen the clearing level. SessionPnlBelow at 500 with margin 25 is met below
        /// -500 but cleared only at -475 or above; ConsecutiveLossesAtLeast at 3 clears at a streak
        /// of 2 or less. Types without a case count as cleared.
        /// </summary>
        private bool LevelCleared(GuardCondition c, GuardContext ctx)
        {
            double margin = ReArmMargin(c.Type);
            switch (c.Type)
            {
                case GuardConditionType.PsiBelow:
                    return ctx.Psi >= c.Threshold + margin;
                case GuardConditionType.ConsecutiveLossesAtLeast:
                    return StreakFor(ctx) <= c.Threshold - margin;
                case GuardConditionType.SessionPnlBelow:
                    return ctx.SessionPnl >= -Math.Abs(c.Threshold) + margin;
                case GuardConditionType.SessionMinutesOver:
                    return ctx.SessionMinutes <= c.Threshold - margin;
                case GuardConditionType.UnrealizedPnlBelow:
                    // An unknown unrealized P&L counts as cleared, which releases the latch.
                    return double.IsNaN(ctx.UnrealizedPnl) || ctx.UnrealizedPnl >= -Math.Abs(c.Threshold) + margin;
                case GuardConditionType.PriceBelow:
                case GuardConditionType.PriceAbove:
                {
                    var r = ctx.PriceOf(c.Instrument);
                    // Without a live reading a price condition is not cleared, so its latch holds
                    // through a disconnect.
                    return r != null && r.Live && GuardPrice.BackPast(c.Type, r.Last, c.Threshold, r.TickSize);
                }
            }
            return true;
        }

        /// Arms price conditions on a live reading: when the level is not yet reached, or when the
        /// price has already been on the other side of the level since the reading went live.
        private void ArmPriceConditions(GuardContext ctx)
        {
            // For PriceBelow 4500, a reading that goes live at 4490 and has not been above 4500
            // leaves the condition unarmed, so it does not fire on the first tick. Once
            // HighSinceLive passes 4500 it arms and can fire on the way down. A NaN high or low
            // compares false, so it gives no arming from the other side.
            foreach (var c in Conditions)
            {
                if (c == null || !c.IsPrice) continue;
                var p = ctx.PriceOf(c.Instrument);
                if (p == null || !p.Live) continue; // no current price: neither arms nor disarms

                // Clearing here lets the block below check the condition again against the new
                // reading.
                if (c.PriceArmed && c.PriceArmedGeneration != p.Generation)
                    c.PriceArmed = false; // the reading under the arming is gone — reconnect/resubscribe

                if (!c.PriceArmed)
                {
                    // The generation is recorded even when the condition stays unarmed; the check
                    // runs again on each later cycle.
                    c.PriceArmedGeneration = p.Generation;
                    bool wasOnOtherSide =
                        c.Type == GuardConditionType.PriceBelow ? p.HighSinceLive > c.Threshold
                                                                : p.LowSinceLive < c.Threshold;
                    if (wasOnOtherSide || !GuardPrice.Reached(c.Type, p.Last, c.Threshold))
                        c.PriceArmed = true;
                }
            }
        }

        /// <summary>
        /// Margins are in the condition's own units: dollars for P&amp;L, Psi points, and losses
        /// for the streak. Price types get 0 here, because BackPast applies its own dead band.
        /// </summary>
        private static double ReArmMargin(GuardConditionType t)
        {
            switch (t)
            {
                case GuardConditionType.SessionPnlBelow:
                case GuardConditionType.UnrealizedPnlBelow:
                case GuardConditionType.SingleTradeLossExceeds:
                    return 25.0;
                case GuardConditionType.PsiBelow:
                    return 2.0;
                case GuardConditionType.ConsecutiveLossesAtLeast:
                    return 1.0;
                case GuardConditionType.SessionMinutesOver:
                    return 0.0;
                default:
                    return 0.0;
            }
        }
    }

    /// Per-cycle evaluation context.
    public class GuardContext
    {
        public double Psi { get; set; }
        public double SessionPnl { get; set; }
        public double SessionMinutes { get; set; }
        public double UnrealizedPnl { get; set; }
        /// Streak per distinct MinLossUsdForStreak threshold.
        public IReadOnlyDictionary<double, int> StreakByMinLoss { get; set; }
        /// Latest price per instrument root.
        public IReadOnlyDictionary<string, PriceReading> Prices { get; set; }

        /// <summary>
        /// A null or empty Instrument gives no reading; other names go through InstrumentRoot.Of
        /// first, so the dictionary lookup is by root.
        /// </summary>
        public PriceReading PriceOf(string root)
        {
            PriceReading r;
            return Prices != null && !string.IsNullOrEmpty(root)
                   && Prices.TryGetValue(InstrumentRoot.Of(root), out r) ? r : null;
        }
    }

    /// The latest price of one contract.
    public sealed class PriceReading
    {
        /// <summary>
        /// These are public mutable fields. HighSinceLive and LowSinceLive start as NaN, so until
        /// they are set no comparison against them holds.
        /// </summary>
        public double Last;
        public double TickSize;
        public DateTime UpdatedUtc;

        /// True while data is streaming, false while disconnected.
        public bool Live;

        /// Data connection generation; a stale arming from an older generation is discarded.
        public int Generation;

        public double HighSinceLive = double.NaN, LowSinceLive = double.NaN;
        public string Contract = "";
    }

    /// Pure level arithmetic.
    public static class GuardPrice
    {
        /// Ticks the price must back out past the level before the condition counts as cleared.
        public const int DeadBandTicks = 2;
        public const double StaleSeconds = 30.0;

        /// <summary>
        /// Both checks include the level itself: PriceBelow 4500 is reached at exactly 4500.
        /// </summary>
        public static bool Reached(GuardConditionType t, double price, double level)
        {
            switch (t)
            {
                case GuardConditionType.PriceBelow: return price <= level;
                case GuardConditionType.PriceAbove: return price >= level;
            }
            return false;
        }

        /// Has the price backed out past the level by the dead band?
        public static bool BackPast(GuardConditionType t, double price, double level, double tickSize)
        {
            // With tick 0.25 the band is 0.5, so PriceBelow 4500 clears at 4500.5 or above and
            // PriceAbove 4500 at 4499.5 or below. A tick size of 0 or less gives no band, and the
            // price then clears right at the level, within an epsilon of 1e-6.
            double band = DeadBandTicks * (tickSize > 0 ? tickSize : 0.0);
            // Small tolerance for floating-point comparison.
            double epsilon = (tickSize > 0 ? tickSize : 1.0) * 1e-06;
            switch (t)
            {
                case GuardConditionType.PriceBelow:
                    return price >= level + band - epsilon;
                case GuardConditionType.PriceAbove:
                    return price <= level - band + epsilon;
            }
            return false;
        }
    }

    /// <summary>
    /// Root element of the saved settings; attributes hold the flags and the lists become nested
    /// elements.
    /// </summary>
    [XmlRoot("GuardConfig")]
    public class GuardConfig
    {
        [XmlAttribute] public bool MasterEnabled { get; set; } = true;
        [XmlAttribute] public bool StrictModeEnabled { get; set; }
        [XmlAttribute] public int StrictModeLockMinutes { get; set; } = 60;
        [XmlArray("BlockedEntryOrderTypes"), XmlArrayItem("Type")]
        public List<string> BlockedEntryOrderTypes { get; set; } = new List<string>();
        [XmlAttribute] public bool EnforceOrderLimits { get; set; }
        [XmlAttribute] public int HardMaxContracts { get; set; }
        /// <summary>
        /// DefaultValue(0) leaves these out of the XML while they are zero.
        /// </summary>
        [XmlAttribute] [System.ComponentModel.DefaultValue(0)] public int DailyTradeLimit { get; set; }
        [XmlAttribute] [System.ComponentModel.DefaultValue(0)] public int WaitAfterTradeMinutes { get; set; }
        [XmlArray("Rules"), XmlArrayItem("Rule")]
        public List<GuardRule> Rules { get; set; } = new List<GuardRule>();

        /// <summary>
        /// XmlSerializer finds ShouldSerializePriceRules by name and calls it before writing this
        /// list.
        /// </summary>
        [System.Xml.Serialization.XmlArray("PriceRules"), System.Xml.Serialization.XmlArrayItem("Rule")]
        public List<GuardRule> PriceRules { get; set; } = new List<GuardRule>();

        /// PriceRules is written only when it holds at least one rule.
        public bool ShouldSerializePriceRules() => PriceRules != null && PriceRules.Count > 0;

        /// <summary>
        /// MemberwiseClone copies references, so the copy shares the Rules, PriceRules and
        /// BlockedEntryOrderTypes lists with the original; a change to a list shows in both.
        /// </summary>
        internal GuardConfig ShallowCopy() => (GuardConfig)MemberwiseClone();
    }

    /// <summary>
    /// The IGuardClock that reads the system UTC time; one shared instance is enough.
    /// </summary>
    public sealed class SystemGuardClock : IGuardClock
    {
        public static readonly SystemGuardClock Instance = new SystemGuardClock();
        public DateTime UtcNow => DateTime.UtcNow;
    }

    /// <summary>
    /// A plain data row; GuardStep.Telemetry collects these.
    /// </summary>
    public sealed class GuardTriggerRecord
    {
        public string RuleId;
        public string RuleType;
        public string Action;
        public double Threshold;
        public string DecisionId;
        public DateTime? HoldUntilUtc;
        public bool StrictLock;
        public string Outcome;
    }

    /// <summary>One cycle's worth of guardian work, computed and returned for the caller to apply.</summary>
    public sealed class GuardStep
    {
        /// <summary>
        /// HoldsBefore and HoldsAfter are compared by HoldsChanged and by Then to detect hold
        /// changes and disconnect changes.
        /// </summary>
        public List<GuardRule> Fired = new List<GuardRule>();
        public List<GuardHold> HoldsBefore = new List<GuardHold>();
        public List<GuardHold> HoldsAfter = new List<GuardHold>();

        public List<GuardRule> Notify = new List<GuardRule>();
        public List<GuardRule> Acknowledge = new List<GuardRule>();
        public List<GuardTriggerRecord> Telemetry = new List<GuardTriggerRecord>();
        public Dictionary<string, string> Messages = new Dictionary<string, string>(StringComparer.Ordinal);

        public List<GuardRule> QueuedAcknowledge = new List<GuardRule>();
        public bool FlattenNow;
        public bool DisconnectNow;
        public bool ReconnectNow;

        /// <summary>
        /// QueuedAcknowledge and Messages are not checked, so a step holding only those counts as
        /// empty.
        /// </summary>
        public bool IsEmpty =>
            Fired.Count == 0 && Notify.Count == 0 && Acknowledge.Count == 0 && Telemetry.Count == 0
            && !FlattenNow && !DisconnectNow && !ReconnectNow && !HoldsChanged;

        /// <summary>
        /// The comparison goes element by element in order, so the same holds in another order
        /// count as changed; a null RuleIds list equals an empty one.
        /// </summary>
        public bool HoldsChanged
        {
            get
            {
                if (HoldsBefore.Count != HoldsAfter.Count) return true;
                for (int i = 0; i < HoldsBefore.Count; i++)
                {
                    var a = HoldsBefore[i]; var b = HoldsAfter[i];
                    if (a.Source != b.Source || a.UntilUtc != b.UntilUtc || a.Mode != b.Mode || a.Scope != b.Scope) return true;
                    if (!(a.RuleIds ?? new List<string>()).SequenceEqual(b.RuleIds ?? new List<string>())) return true;
                }
                return false;
            }
        }

        /// Appends the next step's work to this one. Disconnect/reconnect are recomputed from this
        /// step's holds before and the next step's holds after.
        internal GuardStep Then(GuardStep next)
        {
            // Fired and Telemetry are appended with any duplicates kept. Notify and Acknowledge
            // skip rules already present, by reference. A later message overwrites one with the
            // same key. QueuedAcknowledge is replaced and FlattenNow is combined with OR.
            if (next == null) return this;
            Fired.AddRange(next.Fired);
            foreach (var n in next.Notify)
                if (!Notify.Contains(n)) Notify.Add(n);
            foreach (var a in next.Acknowledge)
                if (!Acknowledge.Contains(a)) Acknowledge.Add(a);
            Telemetry.AddRange(next.Telemetry);
            foreach (var kv in next.Messages) Messages[kv.Key] = kv.Value;
            QueuedAcknowledge = next.QueuedAcknowledge;
            FlattenNow |= next.FlattenNow;

            // Disconnect and reconnect compare across the whole chain and ignore the two steps'
            // own flags. If this step began with a disconnect hold and the next ends without one,
            // ReconnectNow is true; if both have one, both flags are false, even when a step in
            // between dropped it.
            bool hadDisconnect = HoldsBefore.Any(h => h.Mode == PauseModeType.Disconnect);
            bool hasDisconnect = next.HoldsAfter.Any(h => h.Mode == PauseModeType.Disconnect);
            DisconnectNow = !hadDisconnect && hasDisconnect;
            ReconnectNow  =  hadDisconnect && !hasDisconnect;
            HoldsAfter = next.HoldsAfter;
            return this;
        }
    }

    /// <summary>The verdict on an entry order.</summary>
    public sealed class EntryVerdict
    {
        /// <summary>
        /// Allow is a shared instance; use Clone before changing fields, so the change does not
        /// reach every caller that holds Allow.
        /// </summary>
        internal static readonly EntryVerdict Allow = new EntryVerdict { Cancel = false };
        public bool Cancel;
        public string Reason;
        public string RuleId;
        internal EntryVerdict Clone() => (EntryVerdict)MemberwiseClone();
    }

    /// What the guardian knows right now, for the trading-permission chip.
    public sealed class GuardReadout
    {
        public int DecisionsToday;
        public int DailyTradeLimit;          // 0 = none set
        public DateTime? WaitUntilUtc;
        public double RealizedToday;
        public double UnrealizedNow;
        public int Streak;
        /// <summary>
        /// These start as empty lists, so a readout that never sets them still gives empty lists
        /// rather than null.
        /// </summary>
        public IReadOnlyList<GuardHold> Holds = new List<GuardHold>();
        public IReadOnlyList<string> QueuedAcknowledgeRuleIds = new List<string>();
        public DateTime TradingDayEndUtc;
    }
}
