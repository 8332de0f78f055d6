using System;
using System.Text;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>What <see cref="AccountClassifier.Classify"/> makes of an account.</summary>
    public sealed class AccountClass
    {
        /// <summary>"practice", "prop" or "live".</summary>
        public string Class { get; set; }
        /// <summary>The prop firm or platform the names point to; "unknown" when none does.</summary>
        public string Vendor { get; set; }
    }

    /// <summary>
    /// A cheap name heuristic (no IO) for an account: a prop-firm account (evaluation or funded),
    /// a practice account of the platform's simulator (Sim101, Playback101, Replay), or live
    /// money at a broker.
    /// </summary>
    public static class AccountClassifier
    {
        // Prop firms by the tags their account names or connections carry. A tag matches at the
        // start of a name token (letters and digits), so "PA-APEX-1234" and "APEX1234" are Apex.
        private static readonly string[][] PropFirms =
        {
            new[] { "Apex",              "APEX" },
            new[] { "Topstep",           "TOPSTEP", "TSX" },
            new[] { "MyFundedFutures",   "MFFU", "MYFUNDEDFUTURES" },
            new[] { "TakeProfitTrader",  "TAKEPROFIT", "TPT" },
            new[] { "Bulenox",           "BULENOX", "BX" },
            new[] { "Earn2Trade",        "EARN2TRADE", "E2T" },
            new[] { "TradeDay",          "TRADEDAY", "TDY" },
            new[] { "Tradeify",          "TRADEIFY" },
            new[] { "FundedFuturesNetwork", "FFN" },
            new[] { "EliteTraderFunding", "ELITE", "ETF" },
        };

        /// <param name="name">The account's name (e.g. "Sim101").</param>
        /// <param name="displayName">The name shown for it; may be null.</param>
        /// <param name="connectionName">The name of its connection; may be null.</param>
        /// <param name="isSimulation">The account trades in the simulator's time domain.</param>
        public static AccountClass Classify(string name, string displayName, string connectionName, bool isSimulation)
        {
            foreach (string source in new[] { name, displayName, connectionName })
            {
                string vendor = PropVendor(source);
                if (vendor != null) return new AccountClass { Class = "prop", Vendor = vendor };
            }
            if (isSimulation || IsSimulatorName(name) || IsSimulatorName(displayName))
                return new AccountClass { Class = "practice", Vendor = "NinjaTrader" };
            return new AccountClass { Class = "live", Vendor = Broker(connectionName) };
        }

        private static bool IsSimulatorName(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            return s.StartsWith("Sim", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("Playback", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("Replay", StringComparison.OrdinalIgnoreCase)
                || s.IndexOf("Demo", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string PropVendor(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            foreach (string token in Tokens(s))
                foreach (string[] firm in PropFirms)
                    for (int i = 1; i < firm.Length; i++)
                        if (token.StartsWith(firm[i], StringComparison.Ordinal)
                            // A short tag must be followed by digits or end the token ("TPT123",
                            // "BX"), so ordinary words that start with it are not taken.
                            && (firm[i].Length >= 4 || token.Length == firm[i].Length || char.IsDigit(token[firm[i].Length])))
                            return firm[0];
            return null;
        }

        private static string Broker(string connectionName)
        {
            if (string.IsNullOrEmpty(connectionName)) return "unknown";
            string s = connectionName.Trim();
            return s.Length == 0 ? "unknown" : s;
        }

        // Upper-case runs of letters and digits.
        private static string[] Tokens(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                sb.Append(char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ');
            return sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
