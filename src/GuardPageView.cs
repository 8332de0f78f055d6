/*
 * Builds the Guard section as a vertical panel holding a title, an inner panel of status lines, an
 * Emergency Override button and a line for the override's outcome. Refresh clears the inner panel
 * and refills it from the licence, the Guard's Strict Lock, the host's daily limit, the holds at
 * this moment and the rule list, so the inner panel stays empty until Refresh first runs. The
 * button asks for confirmation, asks the host to reset the Guard, writes the outcome and then
 * calls Refresh.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// The Guard part of the dashboard's Session page: whether the licence includes Guard, the
    /// Strict Lock, the daily trade limit in force, the locks now held, the rules with the time
    /// each last fired, and the Emergency Override.
    /// </summary>
    public class GuardPageView : StackPanel
    {
        /// <summary>
        /// Any of these three may be null; Refresh and the click handler test each one before use,
        /// and show a fallback line or do nothing instead.
        /// </summary>
        private readonly DormeVel _host;
        private readonly GuardEngine _guard;
        private readonly LicenseManager _license;
        /// <summary>
        /// Holds only the lines Refresh writes, so clearing it leaves the title, the button and the
        /// override result in place.
        /// </summary>
        private readonly StackPanel _state = new StackPanel();
        private readonly TextBlock _overrideResult = new TextBlock { TextWrapping = TextWrapping.Wrap };

        public GuardPageView(DormeVel host, GuardEngine guard, LicenseManager license)
        {
            _host = host;
            _guard = guard;
            _license = license;

            Children.Add(new TextBlock { Text = "Guard", FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
            Children.Add(_state);

            var overrideButton = new Button
            {
                Content = "Emergency Override — clear all Guard locks…",
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 6, 0, 2)
            };
            overrideButton.Click += OnOverrideClick;
            Children.Add(overrideButton);
            Children.Add(_overrideResult);
        }

        /// <summary>
        /// A UTC instant as local wall-clock text in the Guard's one spelling of a hold end
        /// ("Tue 25 Aug 17:00"), or "--:--" when it cannot be shown.
        /// </summary>
        public static string LocalWhen(DateTime utc)
        {
            return LockWording.When(utc);
        }

        /// <summary>Reads the Guard state again.</summary>
        public void Refresh()
        {
            // Clearing first keeps repeated refreshes from stacking a second copy of every line.
            _state.Children.Clear();
            if (_guard == null)
            {
                Line("Guard is not loaded.");
                return;
            }

            Line(_license != null && _license.HasGuard
                ? "Guard is included in your licence and enforces your rules."
                : "Guard is not included in your licence: rules are judged, not enforced.");
            Line(_guard.IsStrictLockActive
                ? "Strict Lock: on until " + LockEndText.OfLocal(_guard.StrictLockUntil)
                : "Strict Lock: off");
            // With no host, or with a limit of zero or below, the line reads "none".
            int limit = _host != null ? _host.DailyTradeLimitInForce() : 0;
            Line(limit > 0 ? "Daily trade limit in force: " + limit + " trades" : "Daily trade limit in force: none");

            DateTime nowUtc = DateTime.UtcNow;
            List<GuardHold> holds;
            // An exception from HoldsAt is swallowed and leaves an empty list, so the page then
            // reads "Locks now: none".
            try { holds = _guard.HoldsAt(nowUtc); }
            catch { holds = new List<GuardHold>(); }
            if (holds.Count == 0)
                Line("Locks now: none");
            foreach (GuardHold hold in holds)
                Line("Lock: " + hold.Source + " (" + hold.Mode + ")" + LockWording.EndTail(hold, nowUtc));

            int shown = 0;
            foreach (GuardRule rule in _guard.Rules)
            {
                // The header is written once, just before the first rule; with three rules the
                // counter ends at 3, and with none it stays 0, so the line after the loop writes
                // "Rules: none".
                if (shown++ == 0)
                    Line("Rules:");
                string name = string.IsNullOrWhiteSpace(rule.Name) ? "(unnamed)" : rule.Name;
                // DateTime.MinValue stands for a rule that has never fired.
                string fired = rule.LastTriggeredUtc == DateTime.MinValue ? "not fired" : "last fired " + LocalWhen(rule.LastTriggeredUtc);
                Line("   " + (rule.Enabled ? "[on]  " : "[off] ") + name + " — " + rule.Action + " — " + fired);
            }
            if (shown == 0)
                Line("Rules: none");
        }

        private void OnOverrideClick(object sender, RoutedEventArgs e)
        {
            // Without a host there is nothing to reset, so no confirmation dialog is shown.
            if (_host == null)
                return;
            MessageBoxResult answer = MessageBox.Show(Window.GetWindow(this),
                "Clear every Guard lock and close the acknowledge card now?\n\nWhile Strict Lock is engaged the Guard refuses this.",
                "Emergency Override", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes)
                return;

            _host.ForceResetGuard();
            // The outcome is judged by whether Strict Lock is still active after the reset call;
            // the time shown is local wall-clock time.
            _overrideResult.Text = _guard != null && _guard.IsStrictLockActive
                ? "Refused: Strict Lock is engaged."
                : "Override sent at " + DateTime.Now.ToString("HH:mm:ss") + ".";
            // Rebuilds the status lines so the lock list shows the state after the reset.
            Refresh();
        }

        private void Line(string text)
        {
            _state.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        }
    }
}
