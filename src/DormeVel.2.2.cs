using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class DormeVel : AddOnBase
    {
        // ==================== GUARD DIALOG HELPERS ====================

        // Build a reusable Guard popup card: rounded dark-glass border + custom title strip.
        // Returns the outer Window; caller adds content to the returned body StackPanel.
        private Window BuildGuardCard(string title, double width, bool isEmergency, out StackPanel body)
        {
            var win = new Window
            {
                WindowStyle         = WindowStyle.None,
                AllowsTransparency  = true,
                Background          = System.Windows.Media.Brushes.Transparent,
                Width               = width,
                SizeToContent       = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.Manual,
                ResizeMode          = ResizeMode.NoResize,
                Topmost             = true,
                ShowInTaskbar       = false
            };

            // Position: remember last session drag position
            double winLeft = _guardWinLeft ?? (SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width  - width) / 2);
            // Falls back to 70 px below the top of the work area, centred horizontally, until the
            // trader has dragged any Guard card; after that every new card opens where the last
            // one was left.
            double winTop  = _guardWinTop  ?? (SystemParameters.WorkArea.Top  + 70);
            win.Left = winLeft;
            win.Top  = winTop;
            // Writes the shared position on every move, so a drag of any card becomes the start
            // position of the next card in this session, whatever its kind or width.
            win.LocationChanged += (_, __) => { _guardWinLeft = win.Left; _guardWinTop = win.Top; };

            // Accent colour: gold for standard, red for emergency
            var accent = isEmergency
                ? System.Windows.Media.Color.FromRgb(0xC8, 0x3C, 0x32)
                : System.Windows.Media.Color.FromRgb(0xBA, 0x8C, 0x36);

            var chrome = new Border
            {
                CornerRadius    = new CornerRadius(10),
                Background      = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x18, 0x18, 0x1A)),
                BorderBrush     = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78,
                                    accent.R, accent.G, accent.B)),
                BorderThickness = new Thickness(1),
                ClipToBounds    = true
            };

            var grid = new Grid();
            // Fixed 44 px title row; the body row sizes to its content so the window height
            // follows it.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Title bar
            var titleBar = new Border { Background = new SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0xC8, accent.R, accent.G, accent.B)) };
            var titleGrid = new Grid();
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Label
            {
                Content           = isEmergency ? "🚫" : "⚠",
                FontSize          = 14,
                Foreground        = System.Windows.Media.Brushes.White,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Padding           = new Thickness(14, 0,  4, 0)
            };
            var titleLbl = new Label
            {
                Content           = title,
                FontSize          = 13,
                FontWeight        = System.Windows.FontWeights.SemiBold,
                FontFamily        = new FontFamily("Segoe UI"),
                Foreground        = System.Windows.Media.Brushes.White,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Padding           = new Thickness(0, 0,  8, 0)
            };
            // Dashboard hub link — always available regardless of collapse state.
            var hubLinkLbl = new Label
            {
                Content           = "☰ Dashboard",
                FontSize          = 10,
                FontWeight        = System.Windows.FontWeights.SemiBold,
                Foreground        = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Padding           = new Thickness(4, 0, 6, 0),
                Cursor            = System.Windows.Input.Cursors.Hand,
                ToolTip           = "Open Meridian Dashboard",
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            hubLinkLbl.MouseEnter += (_, __) => hubLinkLbl.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x78, 0xDC, 0xA0));
            hubLinkLbl.MouseLeave += (_, __) => hubLinkLbl.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF));
            // Marks the click handled so it doesn't reach the title bar's drag handler, which
            // would start DragMove.
            hubLinkLbl.MouseLeftButtonDown += (_, e) => { e.Handled = true; ShowOrActivateHub(HubPage.Session); };

            var collapseBtn = new Label
            {
                Content           = "—",
                FontSize          = 15,
                FontWeight        = System.Windows.FontWeights.Bold,
                Foreground        = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xC8, 0xFF, 0xFF, 0xFF)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Padding           = new Thickness(8, 0, 12, 0),
                Cursor            = System.Windows.Input.Cursors.Hand,
                ToolTip           = "Collapse / expand"
            };
            Grid.SetColumn(icon,       0); titleGrid.Children.Add(icon);
            Grid.SetColumn(titleLbl,   1); titleGrid.Children.Add(titleLbl);
            Grid.SetColumn(hubLinkLbl, 2); titleGrid.Children.Add(hubLinkLbl);
            Grid.SetColumn(collapseBtn,3); titleGrid.Children.Add(collapseBtn);
            titleBar.Child = titleGrid;
            Grid.SetRow(titleBar, 0); grid.Children.Add(titleBar);

            // Content body
            var bodyPanel = new StackPanel { Margin = new Thickness(22, 18, 22, 22) };
            body = bodyPanel;
            Grid.SetRow(bodyPanel, 1); grid.Children.Add(bodyPanel);

            // Collapse toggle
            bool collapsed = false;
            // Collapsing hides only the body. The title bar, the Dashboard link and dragging stay
            // available, and the window shrinks because SizeToContent is Height.
            collapseBtn.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                collapsed = !collapsed;
                bodyPanel.Visibility    = collapsed ? Visibility.Collapsed : Visibility.Visible;
                collapseBtn.Content = collapsed ? "+" : "—";
            };

            chrome.Child = grid;
            win.Content  = chrome;

            // Drag from title bar row
            titleBar.MouseLeftButtonDown += (_, e) =>
            {
                // DragMove works only while the left button is down; this check skips the call
                // when the button is already up.
                if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                    win.DragMove();
            };

            return win;
        }

        // A styled action button for Guard cards.
        private static Button BuildGuardButton(string text, bool isPrimary, bool isEnabled = true)
        {
            // The colours are set once at construction; a later change to IsEnabled does not
            // restyle the button, so callers repaint it themselves when they unlock it.
            var bg = isPrimary
                ? (isEnabled
                    ? System.Windows.Media.Color.FromRgb(0x1E, 0x6E, 0x37)   // green
                    : System.Windows.Media.Color.FromRgb(0x32, 0x32, 0x37))  // dark-grey disabled
                : System.Windows.Media.Color.FromRgb(0x2A, 0x2A, 0x2E);      // neutral secondary
            return new Button
            {
                Content             = text,
                IsEnabled           = isEnabled,
                Padding             = new Thickness(18, 9, 18, 9),
                Background          = new SolidColorBrush(bg),
                Foreground          = new SolidColorBrush(isEnabled
                                        ? System.Windows.Media.Colors.White
                                        : System.Windows.Media.Color.FromRgb(0x6E, 0x6E, 0x73)),
                BorderThickness     = new Thickness(0),
                FontFamily          = new FontFamily("Segoe UI"),
                FontSize            = 13,
                FontWeight          = isPrimary ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Cursor              = System.Windows.Input.Cursors.Hand
            };
        }

        private void ShowGuardAcknowledge(GuardTrigger trigger)
        {
            // Only one acknowledge or cooling card at a time; a trigger arriving while one is open
            // is dropped, not queued.
            if (_guardAcknowledgeOpen) return;
            _guardAcknowledgeOpen = true;
            // Optionally block new entry orders while the dialog is open.
            bool blockTrades = trigger.Rule.BlockTradesWhileAcknowledging && _guardEngine != null;
            if (blockTrades) _guardEngine.SetAcknowledgeBlock(true);

            bool requirePhrase   = !string.IsNullOrWhiteSpace(trigger.Rule.OverridePhrase);
            // The phrase is trimmed before it is shown and compared, so spaces around the
            // configured phrase don't have to be typed.
            string expectedPhrase = requirePhrase ? trigger.Rule.OverridePhrase.Trim() : "";
            int    countdown      = trigger.Rule.CountdownSeconds;

            StackPanel body;
            var win = BuildGuardCard("Guard Rule Triggered", 460, false, out body);

            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text         = trigger.Message,
                Foreground   = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0xE6, 0xE6)),
                FontFamily   = new FontFamily("Segoe UI"),
                FontSize     = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, blockTrades ? 8 : 16),
                LineHeight   = 20
            });
            if (blockTrades)
                body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text         = "⚠ New entry orders are cancelled until you acknowledge.",
                    Foreground   = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B)),
                    FontFamily   = new FontFamily("Segoe UI"),
                    FontSize     = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Margin       = new Thickness(0, 0, 0, 16)
                });

            if (requirePhrase)
            {
                // Show what to type
                body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text       = "Type the following to continue:",
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8C, 0x8C, 0x94)),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize   = 11,
                    Margin     = new Thickness(0, 0, 0, 5)
                });
                body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text         = $"\u201c{expectedPhrase}\u201d",
                    Foreground   = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xBA, 0x8C, 0x36)),
                    FontFamily   = new FontFamily("Segoe UI"),
                    FontSize     = 12,
                    FontStyle    = System.Windows.FontStyles.Italic,
                    TextWrapping = TextWrapping.Wrap,
                    Margin       = new Thickness(0, 0, 0, 10)
                });

                var phraseBox = new System.Windows.Controls.TextBox
                {
                    Background      = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x24, 0x24, 0x28)),
                    Foreground      = new SolidColorBrush(System.Windows.Media.Colors.White),
                    CaretBrush      = new SolidColorBrush(System.Windows.Media.Colors.White),
                    BorderBrush     = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x41, 0x41, 0x4B)),
                    BorderThickness = new Thickness(1),
                    FontFamily      = new FontFamily("Segoe UI"),
                    FontSize        = 13,
                    Padding         = new Thickness(10, 7, 10, 7),
                    Margin          = new Thickness(0, 0, 0, 14)
                };
                body.Children.Add(phraseBox);

                var confirmBtn = BuildGuardButton("I acknowledge", true, false);
                // A countdown of zero or less counts as already finished, leaving only the phrase
                // to gate the button.
                bool countdownDone = countdown <= 0;
                bool phraseMatched = false;
                void RefreshBtn()
                {
                    // Both gates must pass. Typing the phrase during the countdown enables nothing
                    // until the last tick calls RefreshBtn again.
                    bool enabled = countdownDone && phraseMatched;
                    confirmBtn.IsEnabled  = enabled;
                    // Repaints along with IsEnabled, because BuildGuardButton styles the button
                    // only once, when it is created.
                    confirmBtn.Background = new SolidColorBrush(enabled
                        ? System.Windows.Media.Color.FromRgb(0x1E, 0x6E, 0x37)
                        : System.Windows.Media.Color.FromRgb(0x32, 0x32, 0x37));
                    confirmBtn.Foreground = new SolidColorBrush(enabled
                        ? System.Windows.Media.Colors.White
                        : System.Windows.Media.Color.FromRgb(0x6E, 0x6E, 0x73));
                }
                phraseBox.TextChanged += (_, __) =>
                {
                    // Matches after trimming and ignoring case. Typing "Confirm " matches a phrase
                    // of "confirm".
                    phraseMatched = string.Equals(phraseBox.Text.Trim(), expectedPhrase,
                                                  StringComparison.OrdinalIgnoreCase);
                    RefreshBtn();
                };
                if (countdown > 0)
                {
                    int remaining = countdown;
                    confirmBtn.Content = $"Wait {remaining}s…";
                    var cdTimer = new System.Windows.Threading.DispatcherTimer
                        { Interval = TimeSpan.FromSeconds(1) };
                    cdTimer.Tick += (_, __) =>
                    {
                        // Tick is always invoked on the UI dispatcher thread
                        if (--remaining > 0)
                            confirmBtn.Content = $"Wait {remaining}s…";
                        else
                        {
                            cdTimer.Stop();
                            countdownDone        = true;
                            confirmBtn.Content   = "I acknowledge";
                            RefreshBtn();
                        }
                    };
                    cdTimer.Start();
                    // Stops the timer when the card closes early, so ticks don't keep touching a
                    // closed window.
                    win.Closed += (_, __) => cdTimer.Stop();
                }
                confirmBtn.Click += (_, __) => win.Close();
                body.Children.Add(confirmBtn);
            }
            else if (countdown > 0)
            {
                // Same gating as the phrase path but with only the countdown, so the button is
                // repainted inline when the countdown ends.
                var confirmBtn = BuildGuardButton($"Wait {countdown}s…", true, false);
                int remaining = countdown;
                var cdTimer = new System.Windows.Threading.DispatcherTimer
                    { Interval = TimeSpan.FromSeconds(1) };
                cdTimer.Tick += (_, __) =>
                {
                    // Tick is always invoked on the UI dispatcher thread
                    if (--remaining > 0)
                        confirmBtn.Content = $"Wait {remaining}s…";
                    else
                    {
                        cdTimer.Stop();
                        confirmBtn.IsEnabled  = true;
                        confirmBtn.Content    = "I acknowledge";
                        confirmBtn.Background = new SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0x1E, 0x6E, 0x37));
                        confirmBtn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    }
                };
                cdTimer.Start();
                win.Closed += (_, __) => cdTimer.Stop();
                confirmBtn.Click += (_, __) => win.Close();
                body.Children.Add(confirmBtn);
            }
            else
            {
                var confirmBtn = BuildGuardButton("I acknowledge", true, true);
                confirmBtn.Click += (_, __) => win.Close();
                body.Children.Add(confirmBtn);
            }

            _activeGuardDialog = win;
            // Clears the single-dialog flag and lifts the entry block however the card closes,
            // including by Close from other code.
            win.Closed += (_, __) =>
            {
                _activeGuardDialog    = null;
                _guardAcknowledgeOpen = false;
                if (blockTrades) _guardEngine?.SetAcknowledgeBlock(false);
            };
            win.Show();
        }

        private void ShowGuardCountdown(GuardTrigger trigger)
        {
            if (_guardAcknowledgeOpen) return;
            _guardAcknowledgeOpen = true;

            // Cooling down always lasts at least 5 s, even when the rule asks for less or for
            // none.
            int countdown = Math.Max(5, trigger.Rule.CountdownSeconds);

            StackPanel body;
            var win = BuildGuardCard("Cooling Down", 420, false, out body);

            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text         = trigger.Message,
                Foreground   = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0xE6, 0xE6)),
                FontFamily   = new FontFamily("Segoe UI"),
                FontSize     = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 12),
                LineHeight   = 20
            });

            var countdownLbl = new System.Windows.Controls.TextBlock
            {
                Text                = $"{countdown}",
                FontSize            = 44,
                FontWeight          = System.Windows.FontWeights.Bold,
                Foreground          = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xBA, 0x8C, 0x36)),
                FontFamily          = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin              = new Thickness(0, 0, 0, 16)
            };
            body.Children.Add(countdownLbl);

            // Closing is only possible through this button, since the card has no close control,
            // so it stays disabled until the timer finishes.
            var btn = BuildGuardButton($"Wait… ({countdown}s)", true, false);
            btn.Click += (_, __) => win.Close();
            body.Children.Add(btn);

            _activeGuardDialog = win;
            // The cooling card shares the _guardAcknowledgeOpen flag, so it and an acknowledge
            // card never show at the same time.
            win.Closed += (_, __) => { _activeGuardDialog = null; _guardAcknowledgeOpen = false; };
            win.Show();

            int remaining = countdown;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, __) =>
            {
                // Tick is always invoked on the UI dispatcher thread
                remaining--;
                countdownLbl.Text = $"{remaining}";
                if (remaining <= 0)
                {
                    timer.Stop();
                    btn.IsEnabled  = true;
                    btn.Content    = "I acknowledge — Continue Trading";
                    btn.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x6E, 0x37));
                    btn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    countdownLbl.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x37, 0xC8, 0x5A));
                    return;
                }
                btn.Content = $"Wait… ({remaining}s)";
            };
            timer.Start();
            // The timer starts after Show, so it is stopped on close to keep it from running on
            // with a closed card.
            win.Closed += (_, __) => timer.Stop();
        }

        // Emergency Disconnect pre-flight: if the trader has open positions the Guard should
        // NOT just tear down the live session. Give them a countdown with a FLATTEN ALL escape
        // hatch. DoExecuteDisconnect fires once positions are flat or Flatten All is used; if the
        // clock runs out while positions remain open, a secondary confirmation is shown instead.
        private void ShowGuardDisconnectPreflight(GuardTrigger trigger)
        {
            // A lock of zero or less is raised to 1 minute, so a disconnect always locks for at
            // least one minute.
            int lockMins = Math.Max(1, trigger.Rule.LockMinutes);

            // Count open contracts across all subscribed accounts — snapshot under lock to avoid
            // InvalidOperationException from concurrent OrderUpdate / Bar event mutations.
            int openContracts = 0;
            List<Account> portSnapGuard;
            // Copies the list under the lock, then walks the copy, so a change to the subscribed
            // accounts on another thread cannot break this loop.
            lock (_accountsLock) { portSnapGuard = new List<Account>(_subscribedAccounts); }
            foreach (var acc in portSnapGuard)
            {
                // An account whose positions can't be read adds nothing to the count; if every
                // account fails, the count is 0 and the disconnect runs at once.
                try
                {
                    foreach (Position pos in acc.Positions)
                    {
                        if (pos != null && pos.MarketPosition != MarketPosition.Flat)
                            openContracts += pos.Quantity;
                    }
                }
                catch { }
            }

            // Flat already — nothing to manage, disconnect straight away.
            if (openContracts == 0)
            {
                // Disconnects with no popup, and _guardAcknowledgeOpen is never set, so this path
                // can run even while another Guard card is open.
                DoExecuteDisconnect(lockMins, trigger.Message, trigger.Rule.Name);
                return;
            }

            // The grace window is fixed at 60 s; CountdownSeconds on the rule has no effect here.
            const int popupSecs = 60;
            int countdown = popupSecs;

            StackPanel body;
            var win = BuildGuardCard("Guard — Disconnect Pending", 500, true, out body);

            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text         = trigger.Message,
                Foreground   = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0xE6, 0xE6)),
                FontFamily   = new FontFamily("Segoe UI"),
                FontSize     = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 10),
                LineHeight   = 20
            });

            var posWarning = new System.Windows.Controls.TextBlock
            {
                Text         = $"You have {openContracts} open contract{(openContracts == 1 ? "" : "s")}. Disconnecting in:",
                Foreground   = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x8C, 0x3C)),
                FontFamily   = new FontFamily("Segoe UI"),
                FontSize     = 12,
                FontWeight   = System.Windows.FontWeights.SemiBold,
                Margin       = new Thickness(0, 0, 0, 4)
            };
            body.Children.Add(posWarning);

            var countdownLbl = new System.Windows.Controls.TextBlock
            {
                Text                = countdown.ToString(),
                FontSize            = 40,
                FontWeight          = System.Windows.FontWeights.Bold,
                Foreground          = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x64, 0x3C)),
                FontFamily          = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin              = new Thickness(0, 2, 0, 10)
            };
            body.Children.Add(countdownLbl);

            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text         = "Close your position now, or use Flatten All to exit immediately.",
                Foreground   = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xA0, 0xA0, 0xA8)),
                FontFamily   = new FontFamily("Segoe UI"),
                FontSize     = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 14)
            });

            var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var flattenBtn = new System.Windows.Controls.Button
            {
                Content         = "Flatten All",
                Padding         = new Thickness(16, 9, 16, 9),
                Background      = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB4, 0x32, 0x1E)),
                Foreground      = new SolidColorBrush(System.Windows.Media.Colors.White),
                BorderThickness = new Thickness(0),
                FontFamily      = new FontFamily("Segoe UI"),
                FontSize        = 13,
                FontWeight      = System.Windows.FontWeights.SemiBold,
                Margin          = new Thickness(0, 0, 8, 0),
                Cursor          = System.Windows.Input.Cursors.Hand
            };
            var manualBtn = BuildGuardButton("I'll manage manually", false, true);
            btnPanel.Children.Add(flattenBtn);
            btnPanel.Children.Add(manualBtn);
            body.Children.Add(btnPanel);

            // Fires DoExecuteDisconnect exactly once (guarded against multiple paths:
            // positions going flat during the countdown, Flatten All).
            bool disconnectFired = false;
            // Both Flatten All and a flat recount reach this; the flag keeps DoExecuteDisconnect
            // from running twice, for example when a tick lands after Flatten All.
            Action fireDisconnect = () =>
            {
                if (disconnectFired) return;
                disconnectFired = true;
                // The card closes before the disconnect runs; closing it does not stop the timer,
                // which is why each tick checks disconnectFired first.
                win.Close();
                DoExecuteDisconnect(lockMins, trigger.Message, trigger.Rule.Name);
            };

            // Flattens each account by the instruments it holds right now, not by the count taken
            // at open. A failure is only logged, and the disconnect still fires afterwards.
            flattenBtn.Click += (_, __) =>
            {
                try
                {
                    foreach (var acc in portSnapGuard)
                    {
                        var instruments = new List<Instrument>();
                        // A failure while reading one account's positions skips only that account,
                        // so the others are still flattened.
                        try
                        {
                            foreach (Position p in acc.Positions)
                            {
                                if (p != null && p.MarketPosition != MarketPosition.Flat && p.Instrument != null)
                                    instruments.Add(p.Instrument);
                            }
                        }
                        catch { }
                        if (instruments.Count > 0)
                            acc.Flatten(instruments.ToArray());
                    }
                }
                catch (Exception ex) { LogWarning("[Guard] Flatten failed: " + ex.Message); }
                // Runs even if the flatten threw, so Flatten All always ends in a disconnect.
                fireDisconnect();
            };

            // Only changes the button's look; the countdown keeps running and the secondary
            // confirmation still follows if positions stay open.
            manualBtn.Click += (_, __) =>
            {
                manualBtn.IsEnabled = false;
                manualBtn.Content   = "Managing manually...";
            };

            win.Show();

            int remaining = countdown;
            var timer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, __) =>
            {
                // A flat recount or Flatten All may already have fired the disconnect; stopping
                // here keeps a late tick from recounting or opening the secondary confirmation.
                if (disconnectFired) { timer.Stop(); return; }

                // Recount — the trader may have closed positions manually during the window.
                int current = 0;
                // Recounts the accounts snapshot taken when the preflight opened, so an account
                // subscribed after that is neither counted here nor flattened.
                foreach (var acc in portSnapGuard)
                {
                    try
                    {
                        foreach (Position pos in acc.Positions)
                        {
                            if (pos != null && pos.MarketPosition != MarketPosition.Flat)
                                current += pos.Quantity;
                        }
                    }
                    catch { }
                }

                // Positions went flat inside the window, so the disconnect runs at once instead of
                // waiting out the clock.
                if (current == 0)
                {
                    timer.Stop();
                    fireDisconnect();
                    return;
                }

                // The clock only runs down while contracts remain open; a tick that finds zero
                // contracts has already returned above.
                remaining--;
                countdownLbl.Text = remaining.ToString();
                posWarning.Text   = $"You have {current} open contract{(current == 1 ? "" : "s")}. Guard will disconnect in:";

                // When the 60 s run out with contracts still open, this card closes and the
                // secondary confirmation decides, so nothing here disconnects with an open
                // position.
                if (remaining <= 0)
                {
                    timer.Stop();
                    win.Close();
                    // Passes the latest recount rather than the opening count, so the confirmation
                    // shows what is open now.
                    ShowDisconnectSecondaryConfirm(lockMins, trigger.Message, current, trigger.Rule.Name);
                }
            };
            timer.Start();
        }
    }
}
