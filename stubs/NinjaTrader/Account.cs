// Stands in for NinjaTrader 8's platform API: NinjaTrader.Cbi.Account, a simulated trading account.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using NinjaTrader.Core;

namespace NinjaTrader.Cbi
{
    /// <summary>
    /// A trading account that keeps its orders, positions and executions and simulates the
    /// broker: <see cref="Submit"/> moves an order Submitted, Accepted, Working and fills it when
    /// the instrument's price allows (a market order at <see cref="Instrument.LastPrice"/>, or at
    /// the next Last tick pushed with <see cref="Data.MarketData.Push"/> when no price is known
    /// yet; a limit or stop when the price reaches it). Every change raises OrderUpdate,
    /// ExecutionUpdate and PositionUpdate with the account as sender, after the account's records
    /// already show it, and never under the account's lock, so a handler may call back in.
    /// </summary>
    public sealed class Account
    {
        private static long _lastOrderId;
        private static long _lastExecutionId;

        private readonly object _sync = new object();
        private readonly List<Order> _orders = new List<Order>();
        private readonly List<Position> _positions = new List<Position>();

        /// <summary>
        /// Host: a new account, registered in <see cref="All"/> in place of any account of the same
        /// name (as a reconnect hands over a new account object), then announced through
        /// <see cref="AccountStatusUpdate"/>. The account is active while its connection is
        /// Connected.
        /// </summary>
        public Account(string name, Connection connection = null)
        {
            Name = name;
            DisplayName = name;
            Connection = connection;
            All.RemoveAll(a => a.Name == name);
            All.Add(this);
            RaiseAccountStatusUpdate(this);
        }

        /// <summary>Every account the platform knows. A host may remove accounts or clear it.</summary>
        public static SyncList<Account> All { get; } = new SyncList<Account>();

        /// <summary>An account's status changed (its connection's status moved, or it appeared); the sender is the account.</summary>
        public static event EventHandler<AccountStatusEventArgs> AccountStatusUpdate;

        public string Name { get; }

        public string DisplayName { get; }

        public Connection Connection { get; }

        public Provider Provider { get; set; } = Provider.Simulator;

        /// <summary>Every submitted order, in submission order (a snapshot).</summary>
        public IReadOnlyList<Order> Orders { get { lock (_sync) return _orders.ToArray(); } }

        /// <summary>The open positions (a snapshot); a position that goes flat leaves the list.</summary>
        public IReadOnlyList<Position> Positions { get { lock (_sync) return _positions.ToArray(); } }

        public event EventHandler<OrderEventArgs> OrderUpdate;

        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;

        public event EventHandler<PositionEventArgs> PositionUpdate;

        /// <summary>Makes an order in state Initialized; nothing happens until it is submitted.</summary>
        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry orderEntry,
            TimeInForce timeInForce, int quantity, double limitPrice, double stopPrice, string oco, string name,
            DateTime gtd, object customOrder)
        {
            return new Order
            {
                Id = Interlocked.Increment(ref _lastOrderId),
                Account = this,
                Instrument = instrument,
                OrderAction = action,
                OrderType = orderType,
                OrderState = OrderState.Initialized,
                Quantity = quantity,
                LimitPrice = limitPrice,
                StopPrice = stopPrice,
                Oco = oco ?? "",
                Name = name ?? "",
                Time = Globals.Now
            };
        }

        /// <summary>
        /// Sends Initialized orders of this account: each goes Submitted, then Rejected when it
        /// has no instrument, no quantity or a missing limit/stop price, else Accepted, Working,
        /// and fills as far as the price allows. A handler that cancels the order on the way stops it.
        /// </summary>
        public void Submit(IEnumerable<Order> orders)
        {
            foreach (Order order in orders.ToArray())
            {
                if (order == null) continue;
                bool valid;
                lock (_sync)
                {
                    if (order.OrderState != OrderState.Initialized) continue;
                    order.Time = Globals.Now;
                    order.OrderState = OrderState.Submitted;
                    _orders.Add(order);
                    valid = order.Instrument != null && order.Quantity > 0
                        && (order.OrderType != OrderType.Limit && order.OrderType != OrderType.StopLimit || order.LimitPrice > 0)
                        && (order.OrderType != OrderType.StopMarket && order.OrderType != OrderType.StopLimit || order.StopPrice > 0);
                }
                RaiseOrderUpdate(order);
                if (!valid)
                {
                    if (Move(order, OrderState.Submitted, OrderState.Rejected)) RaiseOrderUpdate(order);
                    continue;
                }
                if (!Move(order, OrderState.Submitted, OrderState.Accepted)) continue;
                RaiseOrderUpdate(order);
                if (!Move(order, OrderState.Accepted, OrderState.Working)) continue;
                RaiseOrderUpdate(order);
                WorkOrder(order);
            }
        }

        /// <summary>Cancels those of the orders that are this account's and still working.</summary>
        public void Cancel(IEnumerable<Order> orders)
        {
            var list = orders.ToArray();
            var cancelled = new List<Order>();
            lock (_sync)
            {
                foreach (Order order in list)
                {
                    if (order == null || order.Account != this || !IsWorking(order.OrderState) || cancelled.Contains(order)) continue;
                    order.OrderState = OrderState.Cancelled;
                    cancelled.Add(order);
                }
            }
            foreach (Order order in cancelled) RaiseOrderUpdate(order);
        }

        /// <summary>
        /// For each instrument: cancels this account's working orders in it, then closes the
        /// position with a market order named "Close".
        /// </summary>
        public void Flatten(ICollection<Instrument> instruments)
        {
            foreach (Instrument instrument in instruments.Where(i => i != null).Distinct().ToArray())
            {
                Order[] working;
                lock (_sync)
                    working = _orders.Where(o => ReferenceEquals(o.Instrument, instrument) && IsWorking(o.OrderState)).ToArray();
                Cancel(working);

                int net;
                lock (_sync)
                {
                    Position position = _positions.FirstOrDefault(p => ReferenceEquals(p.Instrument, instrument));
                    net = position == null ? 0 : position.SignedQuantity;
                }
                if (net == 0) continue;
                Order close = CreateOrder(instrument, net > 0 ? OrderAction.Sell : OrderAction.BuyToCover, OrderType.Market,
                    OrderEntry.Automated, TimeInForce.Day, Math.Abs(net), 0, 0, "", "Close", Globals.MaxDate, null);
                Submit(new[] { close });
            }
        }

        /// <summary>An account figure; UnrealizedProfitLoss is the open profit of all positions at their last prices.</summary>
        public double Get(AccountItem accountItem, Currency currency)
        {
            switch (accountItem)
            {
                case AccountItem.UnrealizedProfitLoss:
                    return Positions.Sum(p => p.GetUnrealizedProfitLoss(PerformanceUnit.Currency, double.MinValue));
                default:
                    throw new ArgumentOutOfRangeException(nameof(accountItem));
            }
        }

        /// <summary>
        /// Host: fills <paramref name="quantity"/> (at most what is left) of a working order of
        /// this account at <paramref name="price"/>, as the broker would: the order goes PartFilled
        /// or Filled, an execution is added, the position changes, and OrderUpdate, ExecutionUpdate
        /// and PositionUpdate are raised in that order. A complete fill cancels the rest of its OCO group.
        /// </summary>
        public void Fill(Order order, int quantity, double price)
        {
            ExecutionEventArgs executionArgs;
            PositionEventArgs positionArgs;
            Order[] ocoRest = null;
            lock (_sync)
            {
                if (!IsWorking(order.OrderState))
                    throw new InvalidOperationException("Order " + order.Id + " is " + order.OrderState + " and cannot fill.");
                int filled = Math.Min(quantity, order.Quantity - order.Filled);
                if (filled <= 0) throw new ArgumentOutOfRangeException(nameof(quantity));

                order.Filled += filled;
                order.OrderState = order.Filled >= order.Quantity ? OrderState.Filled : OrderState.PartFilled;

                var execution = new Execution(
                    Interlocked.Increment(ref _lastExecutionId).ToString(CultureInfo.InvariantCulture), this, order,
                    Globals.Now, order.IsBuy ? MarketPosition.Long : MarketPosition.Short, filled, price);
                executionArgs = new ExecutionEventArgs(execution, Operation.Add, false);
                positionArgs = ApplyToPosition(order.Instrument, order.IsBuy ? filled : -filled, price);

                if (order.OrderState == OrderState.Filled && !string.IsNullOrEmpty(order.Oco))
                    ocoRest = _orders.Where(o => o != order && o.Oco == order.Oco && IsWorking(o.OrderState)).ToArray();
            }
            RaiseOrderUpdate(order);
            ExecutionUpdate?.Invoke(this, executionArgs);
            PositionUpdate?.Invoke(this, positionArgs);
            if (ocoRest != null && ocoRest.Length > 0) Cancel(ocoRest);
        }

        public override string ToString() => Name;

        internal static void RaiseAccountStatusUpdate(Account account) =>
            AccountStatusUpdate?.Invoke(account, new AccountStatusEventArgs());

        /// <summary>Fills this account's working orders in the instrument as far as its last price allows.</summary>
        internal void WorkOrders(Instrument instrument)
        {
            Order[] working;
            lock (_sync)
                working = _orders.Where(o => ReferenceEquals(o.Instrument, instrument) && IsWorking(o.OrderState)).ToArray();
            foreach (Order order in working) WorkOrder(order);
        }

        private static bool IsWorking(OrderState state) =>
            state == OrderState.Submitted || state == OrderState.Accepted || state == OrderState.TriggerPending
            || state == OrderState.Working || state == OrderState.PartFilled
            || state == OrderState.ChangePending || state == OrderState.ChangeSubmitted;

        private bool Move(Order order, OrderState from, OrderState to)
        {
            lock (_sync)
            {
                if (order.OrderState != from) return false;
                order.OrderState = to;
                return true;
            }
        }

        private void RaiseOrderUpdate(Order order) => OrderUpdate?.Invoke(this, new OrderEventArgs(order));

        private void WorkOrder(Order order)
        {
            double last = order.Instrument.LastPrice;
            if (last <= 0) return; // no price yet: it waits for one
            double? price = FillPrice(order, last);
            if (price == null) return;
            int left;
            lock (_sync)
            {
                if (order.OrderState != OrderState.Working && order.OrderState != OrderState.PartFilled) return;
                left = order.Quantity - order.Filled;
            }
            if (left > 0) Fill(order, left, price.Value);
        }

        // The price an order fills at when the market trades at last, or null when it does not fill.
        private static double? FillPrice(Order order, double last)
        {
            bool buy = order.IsBuy;
            bool stopReached = buy ? last >= order.StopPrice : last <= order.StopPrice;
            bool limitReached = buy ? last <= order.LimitPrice : last >= order.LimitPrice;
            double atLimit = buy ? Math.Min(last, order.LimitPrice) : Math.Max(last, order.LimitPrice);
            switch (order.OrderType)
            {
                case OrderType.Market: return last;
                case OrderType.Limit: return limitReached ? atLimit : (double?)null;
                case OrderType.StopMarket: return stopReached ? last : (double?)null;
                case OrderType.StopLimit: return stopReached && limitReached ? atLimit : (double?)null;
                default: return null;
            }
        }

        // Applies a signed fill to the position in the instrument; called under _sync.
        private PositionEventArgs ApplyToPosition(Instrument instrument, int signedQuantity, double price)
        {
            Position position = _positions.FirstOrDefault(p => ReferenceEquals(p.Instrument, instrument));
            if (position == null)
            {
                position = new Position(instrument)
                {
                    MarketPosition = signedQuantity > 0 ? MarketPosition.Long : MarketPosition.Short,
                    Quantity = Math.Abs(signedQuantity),
                    AveragePrice = price
                };
                _positions.Add(position);
                return new PositionEventArgs(position, Operation.Add);
            }

            int before = position.SignedQuantity;
            int after = before + signedQuantity;
            if (after == 0)
            {
                position.MarketPosition = MarketPosition.Flat;
                position.Quantity = 0;
                _positions.Remove(position);
                return new PositionEventArgs(position, Operation.Remove);
            }
            if (Math.Sign(before) == Math.Sign(signedQuantity))
                position.AveragePrice = (position.AveragePrice * Math.Abs(before) + price * Math.Abs(signedQuantity)) / Math.Abs(after);
            else if (Math.Sign(after) != Math.Sign(before))
                position.AveragePrice = price; // reversed: the rest opened at this fill
            position.MarketPosition = after > 0 ? MarketPosition.Long : MarketPosition.Short;
            position.Quantity = Math.Abs(after);
            return new PositionEventArgs(position, Operation.Update);
        }
    }
}
