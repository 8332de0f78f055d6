// Stands in for NinjaTrader 8's platform API.
namespace NinjaTrader.Cbi {
public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
public enum OrderState { Accepted, Cancelled, ChangePending, ChangeSubmitted, Filled, Initialized, PartFilled, Rejected, Submitted, TriggerPending, Working, Unknown }
public enum MarketPosition { Flat, Long, Short }
}
