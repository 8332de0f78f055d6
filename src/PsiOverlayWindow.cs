using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The HUD: a small topmost window with the PSI, its zone and session high/low, the seven
    /// dimensions, the trade pace, the last trade, the status badge and the Guard banner, and the
    /// buttons that open the dashboard, switch monitoring and test mode, and add a journal entry.
    /// The add-on pushes every value in; the HUD raises an event for every button.
    /// </summary>
    public class PsiOverlayWindow : Window
    {
        /// <summary>The dimension names, D1 first (slot 0) to D7.</summary>
        public static readonly string[] DimNames =
        {
            "Revenge", "StopMgmt", "Oversize", "Hold", "Overstay", "RuleViol", "Overtrade"
        };

        /// <summary>The "Dashboard" button.</summary>
        public event Action DashboardRequested;
        /// <summary>The monitoring switch, with the state asked for.</summary>
        public event Action<bool> MonitoringToggled;
        /// <summary>"Stop monitoring" in the window's menu.</summary>
        public event Action MonitoringStopRequested;
        /// <summary>The "Test mode" button.</summary>
        public event Action TestModeToggleRequested;
        /// <summary>A journal entry saved in the HUD: kind, emotion and note.</summary>
        public event Action<JournalKind, JournalEmotion, string> JournalEntryRequested;

        /// <summary>
        /// Asked before monitoring is switched off: a non-null answer is why it cannot be, and is
        /// shown instead of switching off.
        /// </summary>
        public Func<string> MonitoringStopBlockedReason { get; set; }

        private readonly StackPanel _root = new StackPanel { Margin = new Thickness(8) };
        private readonly TextBlock _badge = new TextBlock { FontWeight = FontWeights.Bold, Foreground = Brushes.DarkGoldenrod };
        private readonly TextBlock _banner = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
        private readonly Border _bannerBorder;
        private readonly TextBlock _psiText = new TextBlock { FontSize = 30, FontWeight = FontWeights.Bold, Text = "PSI —" };
        private readonly TextBlock _zoneText = new TextBlock { FontSize = 13 };
        private readonly TextBlock _rangeText = new TextBlock { Foreground = Brushes.Gray };
        private readonly ProgressBar[] _dimBars = new ProgressBar[7];
        private readonly TextBlock[] _dimValues = new TextBlock[7];
        private readonly TextBlock _paceText = new TextBlock();
        private readonly TextBlock _lastTradeText = new TextBlock();
        private readonly TextBlock _statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick };
        private readonly CheckBox _monitoringBox = new CheckBox { Content = "Monitoring", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
        private readonly StackPanel _journalPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
        private readonly ComboBox _kindBox = new ComboBox { Margin = new Thickness(0, 2, 0, 2) };
        private readonly ComboBox _emotionBox = new ComboBox { Margin = new Thickness(0, 2, 0, 2) };
        private readonly TextBox _noteBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 44, Margin = new Thickness(0, 2, 0, 2) };

        // Set while code (not the trader) changes the monitoring switch, so no event is raised.
        private bool _settingMonitoring;
        private double _sessionHigh = double.NaN;
        private double _sessionLow = double.NaN;
        private int _decisionsToday;
        private int _dailyLimit;
        private int _tradesPerSessionMax;

        /// <param name="monitoringEnabled">The monitoring switch's starting state.</param>
        public PsiOverlayWindow(bool monitoringEnabled)
        {
            Title = "DormeVel — PSI";
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Topmost = true;
            ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            PlaceFromSavedLayout();

            _root.Children.Add(_badge);
            _bannerBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xF1, 0xC8)),
                BorderBrush = Brushes.DarkGoldenrod, BorderThickness = new Thickness(1),
                Padding = new Thickness(4), Margin = new Thickness(0, 2, 0, 4), MaxWidth = 300,
                Child = _banner, Visibility = Visibility.Collapsed
            };
            _root.Children.Add(_bannerBorder);
            _root.Children.Add(_psiText);
            _root.Children.Add(_zoneText);
            _root.Children.Add(_rangeText);

            var dims = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            dims.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            dims.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            dims.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < 7; i++)
            {
                dims.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var name = new TextBlock { Text = "D" + (i + 1) + " " + DimNames[i], Margin = new Thickness(0, 1, 6, 1) };
                _dimBars[i] = new ProgressBar { Minimum = 0, Maximum = 100, Height = 10, VerticalAlignment = VerticalAlignment.Center };
                _dimValues[i] = new TextBlock { Text = "—", MinWidth = 40, TextAlignment = TextAlignment.Right };
                Grid.SetRow(name, i);
                Grid.SetRow(_dimBars[i], i);
                Grid.SetColumn(_dimBars[i], 1);
                Grid.SetRow(_dimValues[i], i);
                Grid.SetColumn(_dimValues[i], 2);
                dims.Children.Add(name);
                dims.Children.Add(_dimBars[i]);
                dims.Children.Add(_dimValues[i]);
            }
            _root.Children.Add(dims);
            _root.Children.Add(_paceText);
            _root.Children.Add(_lastTradeText);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(MakeButton("Dashboard", () => DashboardRequested?.Invoke()));
            buttons.Children.Add(_monitoringBox);
            buttons.Children.Add(MakeButton("Test mode", () => TestModeToggleRequested?.Invoke()));
            buttons.Children.Add(MakeButton("Journal…", ToggleJournal));
            _root.Children.Add(buttons);
            _root.Children.Add(_statusText);

            BuildJournalPanel();
            _root.Children.Add(_journalPanel);

            SetMonitoringState(monitoringEnabled);
            _monitoringBox.Checked += (s, e) => { if (!_settingMonitoring) MonitoringToggled?.Invoke(true); };
            _monitoringBox.Unchecked += (s, e) => OnMonitoringUnchecked();

            var stopItem = new MenuItem { Header = "Stop monitoring" };
            stopItem.Click += (s, e) => OnStopRequested();
            ContextMenu = new ContextMenu();
            ContextMenu.Items.Add(stopItem);

            Content = _root;
            ResetHudSession();
            Closing += (s, e) => PersistLayout();
        }

        /// <summary>Scales the whole HUD; 1 is its design size.</summary>
        public void ApplyUiScale(double scale)
        {
            if (double.IsNaN(scale) || scale <= 0)
                scale = 1.0;
            scale = Math.Max(DisplaySettings.MinUiScale, Math.Min(DisplaySettings.MaxUiScale, scale));
            _root.LayoutTransform = new ScaleTransform(scale, scale);
        }

        /// <summary>Applies the display preferences; null is ignored.</summary>
        public void ApplyDisplaySettings(DisplaySettings settings)
        {
            if (settings == null)
                return;
            ApplyUiScale(settings.UiScale);
        }

        /// <summary>
        /// Shows the PSI and the seven dimensions. <paramref name="dimScores"/> holds the engine's
        /// scores D1..D7 in slots 0..6, where 1.0 is a full breach; a null or short array leaves
        /// the missing dimensions as they were.
        /// </summary>
        public void UpdatePsi(double psi, double[] dimScores)
        {
            _psiText.Text = "PSI " + psi.ToString("F1", CultureInfo.InvariantCulture);
            PsiZone zone = SessionData.ZoneOf(psi);
            _zoneText.Text = zone.ToString();
            _psiText.Foreground = ZoneBrush(zone);
            _zoneText.Foreground = _psiText.Foreground;

            _sessionHigh = double.IsNaN(_sessionHigh) ? psi : Math.Max(_sessionHigh, psi);
            _sessionLow = double.IsNaN(_sessionLow) ? psi : Math.Min(_sessionLow, psi);
            _rangeText.Text = string.Format(CultureInfo.InvariantCulture, "Session high {0:F1} · low {1:F1}", _sessionHigh, _sessionLow);

            if (dimScores == null)
                return;
            for (int i = 0; i < 7 && i < dimScores.Length; i++)
            {
                double pct = double.IsNaN(dimScores[i]) ? 0.0 : dimScores[i] * 100.0;
                _dimBars[i].Value = Math.Max(0.0, Math.Min(100.0, pct));
                _dimValues[i].Text = pct.ToString("F0", CultureInfo.InvariantCulture) + "%";
            }
        }

        /// <summary>
        /// Trades (decisions) today, the Guard's daily trade limit in force (0 = none) and the
        /// profile's planned maximum per session (0 = none).
        /// </summary>
        public void UpdateTradePace(int decisionsToday, int dailyLimit, int tradesPerSessionMax)
        {
            _decisionsToday = decisionsToday;
            _dailyLimit = dailyLimit;
            _tradesPerSessionMax = tradesPerSessionMax;
            ShowTradePace();
        }

        /// <summary>The Guard's banner; null or empty hides it.</summary>
        public void UpdateRiskAlertBanner(string text)
        {
            _banner.Text = text ?? "";
            _bannerBorder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>The status badge (licence, SIM/PLAYBACK/TEST, LEARNING, update…); null or empty hides it.</summary>
        public void UpdateBaselineStatus(string badge)
        {
            _badge.Text = badge ?? "";
            _badge.Visibility = string.IsNullOrEmpty(badge) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Sets the monitoring switch without raising MonitoringToggled.</summary>
        public void SetMonitoringState(bool enabled)
        {
            _settingMonitoring = true;
            _monitoringBox.IsChecked = enabled;
            _settingMonitoring = false;
            _psiText.Opacity = enabled ? 1.0 : 0.45;
            if (enabled)
                _statusText.Text = "";
            else
                _statusText.Text = "Monitoring is off.";
        }

        /// <summary>A new session: the session high/low, the last trade and the trade count start again.</summary>
        public void ResetHudSession()
        {
            _sessionHigh = double.NaN;
            _sessionLow = double.NaN;
            _rangeText.Text = "Session high — · low —";
            _lastTradeText.Text = "Last trade: none this session";
            _decisionsToday = 0;
            ShowTradePace();
        }

        /// <summary>
        /// The last round trip: the session's trade count, its direction and its P&amp;L. Safe from
        /// any thread: the account's fill handler calls it from NinjaTrader's event thread, so off
        /// the HUD's own thread the work is queued on its Dispatcher.
        /// </summary>
        public void UpdateLastTradeContext(int tradeNumber, string direction, double pnl)
        {
            if (!Dispatcher.CheckAccess())
            {
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
                Dispatcher.BeginInvoke(new Action(() => UpdateLastTradeContext(tradeNumber, direction, pnl)));
                return;
            }
            _lastTradeText.Text = string.Format(CultureInfo.InvariantCulture, "Last trade #{0}: {1} {2}{3:F2}",
                tradeNumber, direction, pnl >= 0 ? "+" : "", pnl);
        }

        /// <summary>Saves the HUD's position, so the next HUD opens in the same place.</summary>
        public void PersistLayout()
        {
            try
            {
                if (WindowState != WindowState.Normal || double.IsNaN(Left) || double.IsNaN(Top))
                    return;
                string path = LayoutPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, Left.ToString("R", CultureInfo.InvariantCulture) + ";" + Top.ToString("R", CultureInfo.InvariantCulture));
            }
            catch
            {
                // A position that cannot be saved only means the next HUD opens at the default place.
            }
        }

        private static string LayoutPath
        {
            get { return Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "AddOns", "PsiMonitorHudLayout.txt"); }
        }

        // The saved position when it is still on one of the screens; otherwise the top right of
        // the work area.
        private void PlaceFromSavedLayout()
        {
            Rect area = SystemParameters.WorkArea;
            Left = area.Right - 320;
            Top = area.Top + 40;
            try
            {
                string path = LayoutPath;
                if (!File.Exists(path))
                    return;
                string[] parts = File.ReadAllText(path).Split(';');
                double left, top;
                if (parts.Length == 2
                    && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left)
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out top)
                    && left >= SystemParameters.VirtualScreenLeft && top >= SystemParameters.VirtualScreenTop
                    && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 40
                    && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 40)
                {
                    Left = left;
                    Top = top;
                }
            }
            catch
            {
                // An unreadable layout file leaves the default place.
            }
        }

        private void ShowTradePace()
        {
            string text = "Trades today: " + _decisionsToday;
            if (_dailyLimit > 0)
                text += " of " + _dailyLimit + " (Guard limit)";
            if (_tradesPerSessionMax > 0)
                text += " · plan: up to " + _tradesPerSessionMax;
            _paceText.Text = text;
        }

        private void OnMonitoringUnchecked()
        {
            if (_settingMonitoring)
                return;
            string reason = MonitoringStopBlockedReason?.Invoke();
            if (reason != null)
            {
                // Refused: the switch goes back on and the reason is shown.
                SetMonitoringState(true);
                _statusText.Text = reason;
                return;
            }
            MonitoringToggled?.Invoke(false);
        }

        private void OnStopRequested()
        {
            string reason = MonitoringStopBlockedReason?.Invoke();
            if (reason != null)
            {
                _statusText.Text = reason;
                return;
            }
            MonitoringStopRequested?.Invoke();
        }

        private void BuildJournalPanel()
        {
            foreach (JournalKind kind in Enum.GetValues(typeof(JournalKind)))
                _kindBox.Items.Add(kind);
            foreach (JournalEmotion emotion in Enum.GetValues(typeof(JournalEmotion)))
                _emotionBox.Items.Add(emotion);
            _kindBox.SelectedIndex = 0;
            _emotionBox.SelectedIndex = 0;

            _journalPanel.Children.Add(new TextBlock { Text = "Journal entry", FontWeight = FontWeights.Bold });
            _journalPanel.Children.Add(_kindBox);
            _journalPanel.Children.Add(_emotionBox);
            _journalPanel.Children.Add(_noteBox);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(MakeButton("Save", SaveJournalEntry));
            row.Children.Add(MakeButton("Cancel", ToggleJournal));
            _journalPanel.Children.Add(row);
        }

        private void ToggleJournal()
        {
            _journalPanel.Visibility = _journalPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SaveJournalEntry()
        {
            JournalEntryRequested?.Invoke((JournalKind)_kindBox.SelectedItem, (JournalEmotion)_emotionBox.SelectedItem, _noteBox.Text ?? "");
            _noteBox.Text = "";
            _journalPanel.Visibility = Visibility.Collapsed;
            _statusText.Text = "";
        }

        private static Brush ZoneBrush(PsiZone zone)
        {
            switch (zone)
            {
                case PsiZone.Critical: return Brushes.Firebrick;
                case PsiZone.Warning: return Brushes.DarkOrange;
                case PsiZone.Caution: return Brushes.DarkGoldenrod;
                default: return Brushes.SeaGreen;
            }
        }

        private static Button MakeButton(string text, Action onClick)
        {
            var button = new Button { Content = text, Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 4, 0) };
            button.Click += (s, e) => onClick();
            return button;
        }
    }
}
