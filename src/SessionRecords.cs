using System;
using System.Xml.Serialization;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>One PSI reading of the session: the PSI a fill left behind.</summary>
    public sealed class PsiPoint
    {
        [XmlAttribute] public DateTime Time { get; set; }
        [XmlAttribute] public double Psi { get; set; }
    }

    /// <summary>The seven dimension scores D1..D7 carried by a session row.</summary>
    public abstract class DimScoredRow
    {
        [XmlAttribute] public double D1 { get; set; }
        [XmlAttribute] public double D2 { get; set; }
        [XmlAttribute] public double D3 { get; set; }
        [XmlAttribute] public double D4 { get; set; }
        [XmlAttribute] public double D5 { get; set; }
        [XmlAttribute] public double D6 { get; set; }
        [XmlAttribute] public double D7 { get; set; }

        internal void SetScores(double d1, double d2, double d3, double d4, double d5, double d6, double d7)
        {
            D1 = d1; D2 = d2; D3 = d3; D4 = d4; D5 = d5; D6 = d6; D7 = d7;
        }
    }

    /// <summary>A completed trade (a whole position lifecycle) as the session records it.</summary>
    public sealed class SessionTrade : DimScoredRow
    {
        [XmlAttribute] public DateTime Time { get; set; }
        [XmlAttribute] public bool IsWin { get; set; }
        [XmlAttribute] public double Pnl { get; set; }
        [XmlAttribute] public double HoldSeconds { get; set; }
        /// <summary>PSI when the trade was recorded.</summary>
        [XmlAttribute] public double Psi { get; set; }
        [XmlAttribute] public int MaxQty { get; set; }
        [XmlAttribute] public string Direction { get; set; }
        [XmlAttribute] public string Instrument { get; set; }
        [XmlAttribute] public string Account { get; set; }
    }

    /// <summary>An entry fill as the session records it, with the PSI it left behind.</summary>
    public sealed class SessionEntry : DimScoredRow
    {
        [XmlAttribute] public DateTime Time { get; set; }
        [XmlAttribute] public double Psi { get; set; }
        [XmlAttribute] public string Account { get; set; }
    }
}
