/*
 * Keeps a running count, mean and sum of squared deviations, updated once per sample by Update, so
 * sample variance and standard deviation can be read without storing the samples; only those three
 * fields serialize to XML.
 */
using System;
using System.Xml.Serialization;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Welford's Online Variance Accumulator
    /// Numerically stable O(1) rolling Mean/Variance updates
    /// </summary>
    public sealed class WelfordStat
    {
        [XmlElement] public int N { get; set; }
        [XmlElement] public double Mean { get; set; }
        [XmlElement] public double M2 { get; set; } // Sum of squared deviations from the mean

        [XmlIgnore]
        public double Variance
        {
            get
            {
                if (N < 2) return 0;
                return M2 / (N - 1);
            }
        }

        [XmlIgnore]
        public double StdDev
        {
            get { return Math.Sqrt(Variance); }
        }

        public bool HasEnoughData(int minN = 5)
        {
            return N >= minN;
        }

        public void Update(double x)
        {
            N++;
            double delta = x - Mean;
            Mean += delta / N;
            // Measured against the already-updated mean; for example, samples 2 then 4 give Mean
            // 3, M2 += 2×1 = 2, and Variance 2.
            double delta2 = x - Mean;
            M2 += delta * delta2;
        }
    }
}
