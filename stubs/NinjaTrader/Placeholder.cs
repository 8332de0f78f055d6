// Stands in for NinjaTrader 8's platform API.
namespace NinjaTrader.Cbi { public enum OrderAction { Buy, BuyToCover, Sell, SellShort } }
