using System;
using System.Text.RegularExpressions;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The single choke point. BASE = the part of the contract name left of
    /// the first space, anything up to the last ":" removed, expiry suffix removed, UPPERCASE:
    /// "MES 06-29" and "MES 09-29" → "MES"; "MNQ"; "MES.PRACTICE" → "MES";
    /// "NG 02-29" → "NG". Compare ONLY on roots. Monthly codes (a one-letter
    /// futures month + one- or two-digit year, e.g. "MESM6") require at least one
    /// leading character so the month code is not mistaken for the symbol.
    /// </summary>
    public static class InstrumentRoot
    {
        /// <summary>
        /// The lazy prefix takes the shortest symbol before a month letter and a one- or two-digit
        /// year: "MESM6" and "MESM26" both give "MES".
        /// </summary>
        static readonly Regex MonthCode = new Regex(
            @"^([A-Za-z0-9]+?)[FGHJKMNQUVXZ]\d{1,2}$",
            RegexOptions.CultureInvariant);

        public static string Of(string contract)
        {
            var s = (contract ?? "").Trim();
            if (s.Length == 0) return "";
            int ws = s.IndexOf(' ');
            if (ws > 0) s = s.Substring(0, ws);
            int colon = s.LastIndexOf(':');
            if (colon >= 0) s = s.Substring(colon + 1);
            int dot = s.IndexOf('.');
            // The suffix goes before month-code stripping, so "MESM6.PRACTICE" gives "MES".
            if (dot > 0) s = s.Substring(0, dot);
            var m = MonthCode.Match(s);
            if (m.Success && m.Groups[1].Value.Length >= 1) return m.Groups[1].Value.ToUpperInvariant();
            return s.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Reads the master order id out of a copier order name of the form
    /// "name-digits-8hex".
    /// </summary>
    public static class CopyLink
    {
        /// <summary>
        /// The greedy ".+" binds the last two dash groups: "Entry-12345-0a1b2c3d" yields master id
        /// "12345". The hex group is matched but not returned.
        /// </summary>
        static readonly Regex Replikanto = new Regex(
            @"^.+-(\d+)-([0-9A-Fa-f]{8})$",
            RegexOptions.CultureInvariant);

        public static bool TryParse(string orderName, out string masterOrderId)
        {
            masterOrderId = null;
            if (string.IsNullOrEmpty(orderName)) return false;
            var m = Replikanto.Match(orderName.Trim());
            if (!m.Success) return false;
            masterOrderId = m.Groups[1].Value;
            return true;
        }
    }
}
