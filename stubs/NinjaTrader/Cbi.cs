// Stands in for NinjaTrader 8's platform API: NinjaTrader.Cbi enums, orders, executions, positions, event args.
using System;

namespace NinjaTrader.Cbi
{
    public enum LogLevel
    {
        Information,
        Warning,
        Error
    }

    public enum OrderAction
    {
        Buy,
        BuyToCover,
        Sell,
        SellShort
    }

    public enum OrderType
    {
        Limit,
        Market,
        StopLimit,
        StopMarket
    }

    public enum OrderState
    {
        Initialized,
        Submitted,
        Accepted,
        TriggerPending,
        Working,
        ChangePending,
        ChangeSubmitted,
        PartFilled,
        Filled,
        Cancelled,
        Rejected
    }

    public enum OrderEntry
    {
        Automated
    }

    public enum TimeInForce
    {
        Day
    }

    public enum MarketPosition
    {
        Flat,
        Long,
        Short
    }

    /// <summary>What an execution or position event did to the account's records.</summary>
    public enum Operation
    {
        Add,
        Update,
        Remove
    }

    public enum AccountItem
    {
        UnrealizedProfitLoss
    }

    public enum Currency
    {
        UsDollar
    }

    public enum PerformanceUnit
    {
        Currency
    }

    public enum InstrumentType
    {
        Future
    }

    public enum ConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected,
        ConnectionLost
    }

    /// <summary>Who runs an account: the simulator, Market Replay, or a broker.</summary>
    public enum Provider
    {
        Simulator,
        Playback,
        Rithmic
    }

    /// <summary>An order. Made by <see cref="Account.CreateOrder"/>; its account moves its state.</summary>
    public sealed class Order
    {
        internal Order() { }

        public long Id { get; internal set; }

        public string Name { get; internal set; }

        public Account Account { get; internal set; }

        public Instrument Instrument { get; internal set; }

        public OrderAction OrderAction { get; internal set; }

        public OrderType OrderType { get; internal set; }

        public OrderState OrderState { get; internal set; }

        public int Quantity { get; internal set; }

        /// <summary>How much of <see cref="Quantity"/> has filled.</summary>
        public int Filled { get; internal set; }

        public double LimitPrice { get; internal set; }

        public double StopPrice { get; internal set; }

        /// <summary>The OCO group; "" for none. When one order of a group fills completely the others are cancelled.</summary>
        public string Oco { get; internal set; }

        /// <summary>The entry signal of the strategy that placed the order; "" for an order no strategy placed.</summary>
        public string FromEntrySignal { get; } = "";

        /// <summary>When the order was created, then when it was submitted (platform time).</summary>
        public DateTime Time { get; internal set; }

        internal bool IsBuy => OrderAction == OrderAction.Buy || OrderAction == OrderAction.BuyToCover;

        public override string ToString() =>
            "Order " + Id + " '" + Name + "' " + OrderAction + " " + Quantity + " " + OrderType + " "
            + (Instrument == null ? "?" : Instrument.FullName) + " " + OrderState + " filled " + Filled;
    }

    /// <summary>One fill of an order.</summary>
    public sealed class Execution
    {
        internal Execution(string executionId, Account account, Order order, DateTime time,
            MarketPosition marketPosition, int quantity, double price)
        {
            ExecutionId = executionId;
            Account = account;
            Order = order;
            Instrument = order.Instrument;
            Time = time;
            MarketPosition = marketPosition;
            Quantity = quantity;
            Price = price;
        }

        internal string ExecutionId { get; }

        public Account Account { get; }

        public Instrument Instrument { get; }

        public Order Order { get; }

        public DateTime Time { get; }

        /// <summary>Long for a buy, Short for a sell.</summary>
        public MarketPosition MarketPosition { get; }

        public int Quantity { get; }

        public double Price { get; }

        public override string ToString() =>
            "Execution " + ExecutionId + " " + MarketPosition + " " + Quantity + " " + Instrument.FullName + " @ " + Price;
    }

    /// <summary>An account's open position in one instrument.</summary>
    public sealed class Position
    {
        internal Position(Instrument instrument)
        {
            Instrument = instrument;
        }

        public Instrument Instrument { get; }

        public MarketPosition MarketPosition { get; internal set; }

        public int Quantity { get; internal set; }

        public double AveragePrice { get; internal set; }

        internal int SignedQuantity =>
            MarketPosition == MarketPosition.Long ? Quantity : MarketPosition == MarketPosition.Short ? -Quantity : 0;

        /// <summary>
        /// Open profit at <paramref name="price"/>; double.MinValue means at the instrument's last
        /// price. 0 when flat or when no price is known.
        /// </summary>
        public double GetUnrealizedProfitLoss(PerformanceUnit performanceUnit, double price)
        {
            if (performanceUnit != PerformanceUnit.Currency)
                throw new ArgumentOutOfRangeException(nameof(performanceUnit));
            double at = price == double.MinValue ? Instrument.LastPrice : price;
            if (MarketPosition == MarketPosition.Flat || at <= 0) return 0;
            double pointValue = Instrument.MasterInstrument == null ? 1 : Instrument.MasterInstrument.PointValue;
            double perUnit = MarketPosition == MarketPosition.Long ? at - AveragePrice : AveragePrice - at;
            return perUnit * Quantity * pointValue;
        }

        public override string ToString() => MarketPosition + " " + Quantity + " " + Instrument.FullName + " @ " + AveragePrice;
    }

    public sealed class OrderEventArgs : EventArgs
    {
        public OrderEventArgs(Order order)
        {
            Order = order;
        }

        public Order Order { get; }
    }

    /// <summary>An execution event; the execution's figures as they were when it was raised.</summary>
    public sealed class ExecutionEventArgs : EventArgs
    {
        public ExecutionEventArgs(Execution execution, Operation operation, bool isSod)
        {
            Execution = execution;
            ExecutionId = execution.ExecutionId;
            OrderId = execution.Order == null ? null : execution.Order.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Time = execution.Time;
            MarketPosition = execution.MarketPosition;
            Quantity = execution.Quantity;
            Price = execution.Price;
            Operation = operation;
            IsSod = isSod;
        }

        public Execution Execution { get; }

        public string ExecutionId { get; }

        public string OrderId { get; }

        public DateTime Time { get; }

        public MarketPosition MarketPosition { get; }

        public int Quantity { get; }

        public double Price { get; }

        public Operation Operation { get; }

        /// <summary>True for a start-of-day execution the platform replays, not a new fill.</summary>
        public bool IsSod { get; }
    }

    /// <summary>A position event; the position's figures as they were when it was raised.</summary>
    public sealed class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position, Operation operation)
        {
            Position = position;
            MarketPosition = position.MarketPosition;
            Quantity = position.Quantity;
            AveragePrice = position.AveragePrice;
            Operation = operation;
        }

        public Position Position { get; }

        public MarketPosition MarketPosition { get; }

        public int Quantity { get; }

        public double AveragePrice { get; }

        public Operation Operation { get; }
    }

    public sealed class ConnectionStatusEventArgs : EventArgs
    {
        public ConnectionStatusEventArgs(Connection connection, ConnectionStatus status, ConnectionStatus priceStatus)
        {
            Connection = connection;
            Status = status;
            PriceStatus = priceStatus;
        }

        public Connection Connection { get; }

        /// <summary>The order/account side of the connection.</summary>
        public ConnectionStatus Status { get; }

        /// <summary>The price feed side of the connection.</summary>
        public ConnectionStatus PriceStatus { get; }
    }

    /// <summary>An account's status changed; the sender is the account.</summary>
    public sealed class AccountStatusEventArgs : EventArgs { }
}
