namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// How a fill left a position, as DormeVel.InferExitKind reads it from the fill's order;
    /// PsiEngineV2.ProcessExecution takes it with every fill.
    /// </summary>
    public enum ExitKind
    {
        /// <summary>The fill opens or adds to a position; it is no exit.</summary>
        None,
        /// <summary>Closed by a stop order (stop-market or stop-limit).</summary>
        Stop,
        /// <summary>Closed by a limit order (a profit target).</summary>
        Target,
        /// <summary>Closed by hand (a market order, a flatten or close).</summary>
        Manual,
        /// <summary>Closed and opened the other side in the same fill.</summary>
        Reversal
    }
}
