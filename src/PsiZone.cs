namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The band a PSI reading falls in (SessionData.ZoneOf), best to worst. PeakTilt is the
    /// "no zone seen yet" start value of the alert state; ZoneOf never returns it.
    /// </summary>
    public enum PsiZone
    {
        PeakTilt,
        Stable,
        Caution,
        Warning,
        Critical
    }
}
