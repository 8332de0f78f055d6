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

        // The card shell and its buttons are DormeVel.GuardCards.cs's BuildGuardCard and BuildGuardButton.

        // One card for the rules a step asks to acknowledge. Acknowledging ends their acknowledge
        // block through the runtime; while the block holds, EnsureAcknowledgeDialog opens the card
        // again. Rules that only ask for a countdown get the cooling-down card instead.
        private void ShowGuardAcknowledge(List<GuardRule> rules)
        {
            // Only one acknowledge or cooling card at a time; a trigger arriving while one is open
            // is dropped, not queued.
            if (_guardAcknowledgeOpen || rules == null || rules.Count == 0) return;
            if (rules.All(r => r.Action == GuardActionType.Countdown)) { ShowGuardCountdown(rules); return; }
            _guardAcknowledgeOpen = true;
            // The engine blocks new entry orders until these rules are acknowledged.
            bool blockTrades = rules.Any(r => r.BlockTradesWhileAcknowledging) && _guardEngine != null;

            // The first rule with a phrase sets it.
            GuardRule phraseRule = rules.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.OverridePhrase));
            bool requirePhrase   = phraseRule != null;
            // The phrase is trimmed before it is shown and compared, so spaces around the
            // configured phrase don't have to be typed.
            string expectedPhrase = requirePhrase ? phraseRule.OverridePhrase.Trim() : "";
            int    countdown      = rules.Max(r => r.CountdownSeconds);

            StackPanel body;
            var win = BuildGuardCard("Guard Rule Triggered", 460, false, out body);

            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text         = string.Join("\n\n", rules.Select(GuardMessageFor)),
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
                confirmBtn.Click += (_, __) => { AcknowledgeGuardRules(rules); win.Close(); };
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
                confirmBtn.Click += (_, __) => { AcknowledgeGuardRules(rules); win.Close(); };
                body.Children.Add(confirmBtn);
            }
            else
            {
                var confirmBtn = BuildGuardButton("I acknowledge", true, true);
                confirmBtn.Click += (_, __) => { AcknowledgeGuardRules(rules); win.Close(); };
                body.Children.Add(confirmBtn);
            }

            _activeGuardDialog = win;
            // Clears the single-dialog flag however the card closes, including by Close from other
            // code; only the confirm button acknowledges.
            win.Closed += (_, __) =>
            {
                _activeGuardDialog    = null;
                _guardAcknowledgeOpen = false;
            };
            win.Show();
        }

        // Tells the runtime the trader acknowledged these rules, which ends their acknowledge block.
        private void AcknowledgeGuardRules(List<GuardRule> rules)
        {
            try { _guardRuntime?.OnAcknowledged(rules.Select(r => r.Id).ToList()); }
            catch (Exception ex) { LogMonitorException("AcknowledgeGuardRules", ex); }
        }

        private void ShowGuardCountdown(List<GuardRule> rules)
        {
            if (_guardAcknowledgeOpen) return;
            _guardAcknowledgeOpen = true;

            // Cooling down always lasts at least 5 s, even when the rule asks for less or for
            // none.
            int countdown = Math.Max(5, rules.Max(r => r.CountdownSeconds));

            StackPanel body;
            var win = BuildGuardCard("Cooling Down", 420, false, out body);

            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text         = string.Join("\n\n", rules.Select(GuardMessageFor)),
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
            btn.Click += (_, __) => { AcknowledgeGuardRules(rules); win.Close(); };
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

        // Emergency Disconnect pre-flight for a fired Disconnect rule: if the trader has open
        // positions the Guard should NOT just tear down the live session. Give them a countdown
        // with a FLATTEN ALL escape hatch. ExecuteDisconnectForPause fires once positions are flat
        // or Flatten All is used; if the clock runs out while positions remain open, DormeVel.GuardCards.cs's
        // pre-flight asks once more instead. ApplyHoldTransitions, which ExecuteGuardStep runs
        // right after this card, disconnects by itself when nothing is open or when the rule
        // flattens first, so this card stands aside then and the broker is disconnected once.
        private void ShowGuardDisconnectPreflight(GuardRule rule, string message)
        {
            // Nothing to do when the broker is already off or the rule's own flatten leads.
            if (rule == null || rule.AutoFlattenOnPause || !AnyConnectionUp()) return;
            // The disconnect hold is read again when the disconnect is due; the one ending last wins.
            Func<GuardHold> liveHold = () => CurrentHolds().Where(IsDisconnectHold).OrderByDescending(h => h.UntilUtc).FirstOrDefault();

            // Count open contracts across all subscribed accounts — snapshot under lock to avoid
            // InvalidOperationException from concurrent OrderUpdate / Bar event mutations.
            int openContracts = 0;
            bool unread = false;
            List<Account> accountsSnapshot;
            // Copies the list under the lock, then walks the copy, so a change to the subscribed
            // accounts on another thread cannot break this loop.
            lock (_accountsLock) { accountsSnapshot = new List<Account>(_subscribedAccounts); }
            foreach (var acc in accountsSnapshot)
            {
                // An account whose positions can't be read adds nothing to the count, but it is
                // not taken as flat: the card still opens.
                try
                {
                    foreach (Position pos in acc.Positions)
                    {
                        if (pos != null && pos.MarketPosition != MarketPosition.Flat)
                            openContracts += pos.Quantity;
                    }
                }
                catch { unread = true; }
            }

            // Flat already — nothing to manage: ApplyHoldTransitions disconnects straight away,
            // with no popup.
            if (openContracts == 0 && !unread)
                return;

            // The grace window is fixed at 60 s; CountdownSeconds on the rule has no effect here.
            const int popupSecs = 60;
            int countdown = popupSecs;

            StackPanel body;
            var win = BuildGuardCard("Guard — Disconnect Pending", 500, true, out body);

            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text         = message,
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

            // Fires ExecuteDisconnectForPause exactly once (guarded against multiple paths:
            // positions going flat during the countdown, Flatten All).
            bool disconnectFired = false;
            // Both Flatten All and a flat recount reach this; the flag keeps the disconnect
            // from running twice, for example when a tick lands after Flatten All. A hold that has
            // ended, or a broker another card already took off, gets no disconnect.
            Action fireDisconnect = () =>
            {
                if (disconnectFired) return;
                disconnectFired = true;
                // The card closes before the disconnect runs; closing it does not stop the timer,
                // which is why each tick checks disconnectFired first.
                win.Close();
                GuardHold live = liveHold();
                if (live != null && AnyConnectionUp())
                    ExecuteDisconnectForPause(rule, live);
            };

            // Flattens each account by the instruments it holds right now, not by the count taken
            // at open. A failure is only logged, and the disconnect still fires afterwards.
            flattenBtn.Click += (_, __) =>
            {
                try
                {
                    foreach (var acc in accountsSnapshot)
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

            // Only changes the button's look; the countdown keeps running and DormeVel.GuardCards.cs's
            // pre-flight still follows if positions stay open.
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
                // here keeps a late tick from recounting or opening the next pre-flight.
                if (disconnectFired) { timer.Stop(); return; }

                // Recount — the trader may have closed positions manually during the window.
                int current = 0;
                bool unreadNow = false;
                // Recounts the accounts snapshot taken when the preflight opened, so an account
                // subscribed after that is neither counted here nor flattened.
                foreach (var acc in accountsSnapshot)
                {
                    try
                    {
                        foreach (Position pos in acc.Positions)
                        {
                            if (pos != null && pos.MarketPosition != MarketPosition.Flat)
                                current += pos.Quantity;
                        }
                    }
                    catch { unreadNow = true; }
                }

                // Positions went flat inside the window, so the disconnect runs at once instead of
                // waiting out the clock. A recount that could not read an account is not flat.
                if (current == 0 && !unreadNow)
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
                // pre-flight of DormeVel.GuardCards.cs decides, so nothing here disconnects with an open
                // position.
                if (remaining <= 0)
                {
                    timer.Stop();
                    win.Close();
                    // Passes the latest recount rather than the opening count, so the confirmation
                    // shows what is open now.
                    ShowTradingPauseDisconnectPreflight(rule, liveHold(), accountsSnapshot, current);
                }
            };
            timer.Start();
        }

        // True while any connection is connected or connecting, i.e. there is a broker to take off.
        private static bool AnyConnectionUp()
        {
            return Connection.Connections.Any(c => c.Status == ConnectionStatus.Connected || c.Status == ConnectionStatus.Connecting);
        }
    }
}
