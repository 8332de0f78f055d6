using System.Windows.Media;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The add-on's shared font and text brushes, for text drawn on the dark surfaces of its
    /// alert cards. The brushes are frozen, so any thread may use them.
    /// </summary>
    public static class Theme
    {
        /// <summary>The UI font.</summary>
        public static readonly FontFamily Font = new FontFamily("Segoe UI");

        /// <summary>Main text on a dark surface.</summary>
        public static readonly Brush FgPrimary = Frozen(0xEE, 0xEC, 0xE8);

        /// <summary>Secondary, quieter text on a dark surface.</summary>
        public static readonly Brush FgSecondary = Frozen(0xA8, 0xA4, 0x9E);

        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
