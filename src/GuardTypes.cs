using System;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>The hard limit families a Guard can enforce on entries.</summary>
    public enum HardLimitKind { DailyTradeLimit, WaitAfterTrade, MaxContracts, BlockedEntryTypes }

    /// <summary>How a trading pause holds the trader out: cancel entry orders, or disconnect.</summary>
    public enum PauseModeType { CancelOrders, Disconnect }

    /// <summary>What put a hold in force.</summary>
    public enum HoldSource { Rule, AckBlock, DailyTradeLimit, WaitAfterTrade }

    /// <summary>Which entries a hold blocks.</summary>
    public enum HoldScope { AllEntries, NewDecisionsOnly }

    /// <summary>The day's direction lock.</summary>
    public enum DayDirection { Neutral, LongOnly, ShortOnly }

    /// <summary>What an entry order is, seen against the book.</summary>
    public enum EntryClass { NewDecision, AddToOpenDecision, CopyOfOpenDecision, CopyOfBlocked, ExitOrReduce }

    /// <summary>A fill's operation; the names are the journal's format.</summary>
    public enum FillOp { Add, Update, Remove }

    /// <summary>The role of an open leg. Unknown is 0: callers test "!= 0".</summary>
    public enum LegRole { Unknown = 0, Anchor, StandaloneCopier }

    /// <summary>The state of a direction-close run after a poll.</summary>
    public enum DirCloseStatus { Running, Done, GaveUp }

    /// <summary>A rule's condition.</summary>
    public enum GuardConditionType
    {
        PsiBelow, ConsecutiveLossesAtLeast, SessionPnlBelow, SessionMinutesOver,
        UnrealizedPnlBelow, SingleTradeLossExceeds, PriceBelow, PriceAbove
    }

    /// <summary>How a rule's conditions combine: all must hold, or any one.</summary>
    public enum GuardConditionLogic { All, Any }

    /// <summary>What a rule does when it fires.</summary>
    public enum GuardActionType { Toast, RiskAlert, Acknowledge, Countdown, TradingPause, Disconnect }

    /// <summary>The Guard's source of "now".</summary>
    public interface IGuardClock
    {
        DateTime UtcNow { get; }
    }

    /// <summary>The broker side of a direction-close run.</summary>
    public interface IDirCloseBroker
    {
        void Refresh(DirCloseOrderView o);
        void Cancel(DirCloseOrderView o);
        DirCloseOrderView Submit(int signedQty);
        int LiveNet();
    }
}
