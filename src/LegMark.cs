namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The broker's unrealized P&amp;L of one open leg (account + contract), handed to
    /// <see cref="GuardRuntime.OnTick"/> so the book can price the open trade. NaN means the
    /// broker gave no figure.
    /// </summary>
    public sealed class LegMark
    {
        public string Account;
        public string Contract;
        public double UnrealizedPnl = double.NaN;
    }
}
