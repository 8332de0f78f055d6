using System;
using System.Xml.Serialization;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>The HUD's display preferences, kept in their own XML file (PsiMonitorDisplay.xml).</summary>
    [XmlRoot("DisplaySettings")]
    public class DisplaySettings
    {
        public const double MinUiScale = 0.5;
        public const double MaxUiScale = 3.0;

        /// <summary>Size of the HUD relative to its design size (1 = 100 %).</summary>
        [XmlAttribute] public double UiScale { get; set; } = 1.0;

        /// <summary>
        /// The saved settings, or the defaults when the file is missing or cannot be read. A scale
        /// outside 0.5..3 is brought into range (NaN → 1).
        /// </summary>
        public static DisplaySettings Load(string path)
        {
            var s = XmlDataFile.Load<DisplaySettings>(path, null) ?? new DisplaySettings();
            s.UiScale = double.IsNaN(s.UiScale) ? 1.0 : Math.Max(MinUiScale, Math.Min(MaxUiScale, s.UiScale));
            return s;
        }

        /// <summary>Writes the settings to path (creating its folder); false when the write failed.</summary>
        public bool Save(string path)
        {
            return XmlDataFile.TrySave(path, this, null);
        }
    }
}
