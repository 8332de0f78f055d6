using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// A small topmost toast in the bottom-right corner of the work area that closes itself after
    /// a number of seconds, or at once when clicked. It never takes the keyboard focus, so an
    /// order ticket being typed into keeps it. Toasts open at the same time stack upwards.
    /// </summary>
    public class AlertToastWindow : Window
    {
        private const double ToastWidth = 360;
        private const double Gap = 8;

        // The toasts now on screen, oldest first; each new one is placed above them. Only the UI
        // thread touches the list.
        private static readonly List<AlertToastWindow> Open = new List<AlertToastWindow>();

        private readonly DispatcherTimer _closeTimer;

        /// <param name="message">The toast's text.</param>
        /// <param name="isRed">True for a red (critical) toast, false for an amber one.</param>
        /// <param name="title">A bold first line; null shows the product name.</param>
        /// <param name="seconds">How long the toast stays; below 1 counts as 1.</param>
        public AlertToastWindow(string message, bool isRed, string title, int seconds)
        {
            Brush accent = new SolidColorBrush(isRed ? Color.FromRgb(0xE2, 0x56, 0x4E) : Color.FromRgb(0xBA, 0x8C, 0x36));

            var body = new StackPanel { Margin = new Thickness(14, 10, 14, 12) };
            body.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(title) ? "Meridian" : title,
                FontFamily = Theme.Font, FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = accent, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
            });
            body.Children.Add(new TextBlock
            {
                Text = message ?? "",
                FontFamily = Theme.Font, FontSize = 13, Foreground = Theme.FgPrimary,
                TextWrapping = TextWrapping.Wrap
            });

            Title = string.IsNullOrEmpty(title) ? "Meridian" : title;
            Content = new Border { BorderBrush = accent, BorderThickness = new Thickness(2), Child = body };
            Background = new SolidColorBrush(Color.FromRgb(0x1C, 0x1A, 0x18));
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Width = ToastWidth;
            SizeToContent = SizeToContent.Height;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Cursor = Cursors.Hand;

            _closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, seconds)) };
            _closeTimer.Tick += (s, e) => Close();

            MouseLeftButtonDown += (s, e) => Close();
            SourceInitialized += (s, e) => PlaceAboveOpenToasts();
            Loaded += (s, e) => _closeTimer.Start();
            Closed += (s, e) =>
            {
                _closeTimer.Stop();
                Open.Remove(this);
            };
        }

        // Bottom-right of the work area, above every toast still open. The height is known only
        // after layout, so the window is moved again once it has rendered.
        private void PlaceAboveOpenToasts()
        {
            Rect area = SystemParameters.WorkArea;
            double bottom = area.Bottom - Gap;
            foreach (AlertToastWindow other in Open)
                bottom = Math.Min(bottom, other.Top - Gap);
            Open.Add(this);

            Left = area.Right - ToastWidth - Gap;
            Top = bottom - (ActualHeight > 0 ? ActualHeight : 80);
            ContentRendered += (s, e) => Top = bottom - ActualHeight;
        }
    }
}
