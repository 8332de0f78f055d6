using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Media.Animation;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.AddOns
{
	public partial class DormeVel : AddOnBase
	{
		// Red alert shown when a Guard flatten is attempted but the position can't be confirmed
		// closed. Red means "your money may still be at risk".
		void ShowFlattenFailedAlert(int remaining, string reason)
		{
			// Any failure building the alert is logged instead of thrown into the caller's flatten
			// flow.
			try
			{
				// A failing sound must not stop the alert from showing.
				try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
				var red = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE2, 0x56, 0x4E));
				var body = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(22) };
				// The red surround carries the severity — these cards need no custom background
				// behind the text.
				body.Children.Add(new System.Windows.Controls.TextBlock {
					Text = "⚠  Position may still be open",
					FontFamily = Theme.Font, FontSize = 18, FontWeight = System.Windows.FontWeights.Bold,
					Foreground = red, Margin = new System.Windows.Thickness(0, 0, 0, 10) });
				body.Children.Add(new System.Windows.Controls.TextBlock {
					Text = remaining > 0 ? $"{remaining} contract(s) may still be open. Guard tried to close them and couldn't confirm."
					                     : "Guard couldn't confirm your positions are closed.",
					FontFamily = Theme.Font, FontSize = 13.5, Foreground = Theme.FgPrimary,
					TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 8) });
				body.Children.Add(new System.Windows.Controls.TextBlock {
					Text = "You're still connected — check your platform now and close any open position.",
					FontFamily = Theme.Font, FontSize = 13.5, Foreground = Theme.FgSecondary,
					TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 16) });

				var stayBtnBorder = new System.Windows.Controls.Border {
					Background = red, CornerRadius = new System.Windows.CornerRadius(13),
					Padding = new System.Windows.Thickness(18, 8, 18, 8), HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
					Cursor = System.Windows.Input.Cursors.Hand,
					Child = new System.Windows.Controls.TextBlock { Text = "I'll check now", FontFamily = Theme.Font,
						FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White } };
				body.Children.Add(stayBtnBorder);

				// A standard, topmost, taskbar-visible window keeps this alert findable even if it
				// is buried.
				var win = new System.Windows.Window {
					Title = "Meridian — position may still be open",
					SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
					MinWidth = 420, ResizeMode = System.Windows.ResizeMode.NoResize,
					WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
					Topmost = true, ShowInTaskbar = true,
					Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x18, 0x14, 0x14)),
					BorderBrush = red, BorderThickness = new System.Windows.Thickness(2),
					WindowStyle = System.Windows.WindowStyle.SingleBorderWindow,
					Content = new System.Windows.Controls.Border
					{
						BorderBrush = red, BorderThickness = new System.Windows.Thickness(2),
						Child = body
					}
				};
				// "I'll check now" simply closes this alert.
				stayBtnBorder.MouseLeftButtonDown += (_, __) => { try { win.Close(); } catch { } };
				win.Show();
				// Activation can fail when focus is held elsewhere; the window is already shown by
				// then.
				try { win.Activate(); } catch { }
			}
			catch (Exception ex) { LogMonitorException("ShowFlattenFailedAlert", ex); }
		}

		// Dev-only flatten-verify test: runs RunFlattenWithVerify on the subscribed accounts, optionally
		// skipping flattens so the confirm-or-alert flow can be checked by hand. Skipping flattens is
		// refused on a live account.
		public string DevTestFlatten(int skipFlattens)
		{
			var accts = new List<Cbi.Account>();
			// The copy is taken under the lock so enumeration below isn't disturbed by changes to
			// the subscription list.
			lock (_accountsLock) { accts = new List<Cbi.Account>(_subscribedAccounts); }
			if (accts.Count == 0) return "No subscribed accounts — open the dashboard with a connected account first.";
			// Only fault injection is refused on live; skipFlattens of 0 runs a real flatten on
			// any mode. With no clock, the mode check is skipped.
			if (skipFlattens > 0 && _clock != null && _clock.Mode == TradingMode.Live)
				return "REFUSED: fault injection is blocked on a LIVE account. Switch to a Sim account to test.";

			int open = 0;
			foreach (var a in accts)
				try { foreach (var p in a.Positions) if (p != null && p.MarketPosition != Cbi.MarketPosition.Flat) open += p.Quantity; } catch { }
			// The test needs something to close; quantities are summed across all subscribed
			// accounts.
			if (open == 0) return "No open position. Open one on a Sim account, then run this test.";

			LogWarning($"[Guard][TEST] DevTestFlatten — open={open} skipFlattens={skipFlattens}");
			// The confirm callback only logs. The failure path is whatever RunFlattenWithVerify
			// does on its own.
			RunFlattenWithVerify(accts, $"DEV TEST (skip={skipFlattens})", () =>
			{
				LogWarning("[Guard][TEST] DevTestFlatten — CONFIRMED flat.");
			}, skipFlattens);
			if (skipFlattens <= 0) return "Test started — it should confirm flat within a few seconds (watch the log).";
			return $"Test started, skipping {skipFlattens} flatten(s) — watch the log; if it can't confirm, the red alert fires (then close the Sim position manually).";
		}

		/// <summary>Pre-flight card before a rule pause disconnects the broker: shows the open contracts
		/// and a 60-second countdown, and disconnects at zero or as soon as the accounts are flat.
		/// "Flatten All" runs RunFlattenWithVerify and disconnects once flat is confirmed; "I'll manage
		/// manually" only records the choice. If the disconnect hold has already ended when the
		/// disconnect is due, the card just closes.</summary>
		void ShowTradingPauseDisconnectPreflight(GuardRule rule, GuardHold discHold, List<Cbi.Account> acctSnap, int openContracts)
		{
			// With no hold, the wording falls back to "a while".
			string durStr = discHold == null ? "a while"
				: EndsAtTheClose(discHold) ? "until " + LocalHm(discHold.UntilUtc) + " (end of the trading day)"
				: "until " + LocalHm(discHold.UntilUtc);
			var win = BuildGuardCard("Guard — Disconnect Pending", 500, true, out var body);
			body.Children.Add(new TextBlock
			{
				Text = $"Guard rule \"{rule?.Name ?? "Guard"}\" is disconnecting your broker {durStr}.",
				Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6)),
				FontFamily = new FontFamily("Segoe UI"), FontSize = 13, TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 0, 0, 10)
			});
			int remainingSecs = 60; // counts down to the automatic disconnect
			// The contract count lives on its own line, above the countdown.
			var posWarning = new TextBlock
			{
				Text = $"You have {openContracts} open contract{(openContracts == 1 ? "" : "s")}. Disconnecting in:",
				Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x3C)),
				FontFamily = new FontFamily("Segoe UI"), FontSize = 12, FontWeight = FontWeights.SemiBold,
				Margin = new Thickness(0, 0, 0, 4)
			};
			body.Children.Add(posWarning);
			var countdownLbl = new TextBlock
			{
				Text = remainingSecs.ToString(), FontSize = 40, FontWeight = FontWeights.Bold,
				Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x64, 0x3C)),
				FontFamily = new FontFamily("Segoe UI"), HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new Thickness(0, 2, 0, 10)
			};
			body.Children.Add(countdownLbl);

			var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			var flattenBtn = new Button
			{
				Content = "Flatten All", Padding = new Thickness(16, 9, 16, 9),
				Background = new SolidColorBrush(Color.FromRgb(0xB4, 0x32, 0x1E)), Foreground = new SolidColorBrush(Colors.White),
				BorderThickness = new Thickness(0), FontFamily = new FontFamily("Segoe UI"), FontSize = 13, FontWeight = FontWeights.SemiBold,
				Margin = new Thickness(0, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand
			};
			var manualBtn = BuildGuardButton("I'll manage manually", isPrimary: false);
			btnRow.Children.Add(flattenBtn); btnRow.Children.Add(manualBtn);
			body.Children.Add(btnRow);

			bool disconnectFired = false;
			// The trader grabbed the flatten: the countdown steps aside and the disconnect follows once
			// RunFlattenWithVerify confirms the positions are out.
			bool flattenTakenOver = false;

			Action fireDisconnect = () =>
			{
				// This action can be reached from the flatten callback, the empty-positions tick
				// and the countdown reaching zero; the flag makes the disconnect run at most once.
				if (disconnectFired) return;
				// The hold is looked up again at fire time rather than reusing discHold, because
				// it may have ended or been replaced during the countdown. The hold ending last
				// wins.
				var live = CurrentHolds().Where(IsDisconnectHold).OrderByDescending(h => h.UntilUtc).FirstOrDefault();
				// On this path disconnectFired stays false, so a later caller repeats the check
				// and ends here again.
				if (_guardEngine == null || live == null) { win.Close(); return; }  // hold already resumed — walk away quietly
				disconnectFired = true;
				win.Close();
				// The flag is set and the card closed before disconnecting, so timer ticks that
				// are already queued stop at the first check.
				ExecuteDisconnectForPause(rule, live);
			};

			// --- Flatten All ---
			flattenBtn.Click += (_, __) =>
			{
				// Disabling the button stops a second click from starting a second flatten.
				flattenBtn.IsEnabled = false;
				flattenBtn.Content = "Closing your position…";
				flattenTakenOver = true;
				// The snapshot accounts are flattened with no skipped flattens. Confirmation goes
				// through fireDisconnect, which re-checks the hold first.
				RunFlattenWithVerify(acctSnap, $"manual flatten (pause preflight)",
					() => fireDisconnect(), 0);
			};

			// --- "I'll manage manually" — stay connected until the countdown runs out. ---
			manualBtn.Click += (_, __) =>
			{
				// Only the label changes; the countdown and the flat check keep running.
				manualBtn.IsEnabled = false;
				manualBtn.Content = "Managing manually...";
			};

			// ── Countdown timer — drives both the banner and AUTO-DISCONNECT ──
			win.Show();
			var disconnectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
			// However the card closes, its countdown ends with it.
			win.Closed += (_, __) => disconnectTimer.Stop();
			disconnectTimer.Tick += (_, __) =>
			{
				if (disconnectFired) { disconnectTimer.Stop(); return; }
				// Once Flatten All is pressed, this timer never disconnects again. Only the
				// confirm callback passed to RunFlattenWithVerify can fire the disconnect, and the
				// timer keeps ticking with the label frozen.
				if (flattenTakenOver)
				{
					countdownLbl.Text = "—";
					return;
				}

				// Position cleared? Disconnect now, no need to wait out the countdown.
				int openNow = 0;
				bool unreadNow = false;
				// The count uses the accounts snapshot taken when the card was built and sums
				// quantities across directions, so long 2 plus short 1 gives 3. If reading an
				// account throws, only what was counted before the throw is kept.
				foreach (var a in acctSnap)
					try { foreach (var p in a.Positions) if (p != null && p.MarketPosition != Cbi.MarketPosition.Flat) openNow += p.Quantity; }
					catch { unreadNow = true; }
				// A count of zero disconnects at once, unless an account's positions failed to
				// read.
				if (openNow == 0 && !unreadNow)
				{
					disconnectTimer.Stop();
					fireDisconnect();
					return;
				}

				// The decrement comes after the flat check. Starting from 60, the first tick shows
				// 59 and the sixtieth tick shows 0 and fires.
				remainingSecs--;
				countdownLbl.Text = remainingSecs.ToString();
				posWarning.Text = $"You have {openNow} open contract{(openNow == 1 ? "" : "s")}. Guard will disconnect in:";

				if (remainingSecs <= 0)
				{
					disconnectTimer.Stop();
					fireDisconnect();
				}
			};
			disconnectTimer.Start();
		}

		/// <summary>True when a disconnect hold is currently engaged.</summary>
		bool IsDisconnectPauseActive()
		{
			// With no engine, no pause is reported.
			if (_guardEngine == null) return false;
			return CurrentHolds().Any(IsDisconnectHold);
		}

		/// <summary>Subscribes to Connection.ConnectionStatusUpdate to re-disconnect if the broker
		/// reconnects during a disconnect hold.</summary>
		void SubscribeReconnectGuard()
		{
			// Unsubscribing first keeps repeated calls from attaching the handler twice.
			UnsubscribeReconnectGuard();
			_onConnectionStatusDuringPause = OnConnectionStatusDuringPause;
			Cbi.Connection.ConnectionStatusUpdate += _onConnectionStatusDuringPause;
			LogWarning("[Guard] Reconnect guard subscribed.");
		}

		void UnsubscribeReconnectGuard()
		{
			// Safe to call when nothing is attached; the null field marks that state.
			if (_onConnectionStatusDuringPause != null)
			{
				Cbi.Connection.ConnectionStatusUpdate -= _onConnectionStatusDuringPause;
				_onConnectionStatusDuringPause = null;
			}
		}

		void OnConnectionStatusDuringPause(object sender, Cbi.ConnectionStatusEventArgs e)
		{
			// Only the disconnect hold that ends last is checked. If that hold does not block
			// reconnects, the guard unsubscribes even while another hold is active.
			var discHold = CurrentHolds().Where(IsDisconnectHold).OrderByDescending(h => h.UntilUtc).FirstOrDefault();
			if (_guardEngine == null || discHold == null || !discHold.BlockReconnect)
			{
				// The handler removes itself on the first status change after the hold is gone, so
				// no separate teardown is needed when a pause ends.
				UnsubscribeReconnectGuard();
				return;
			}

			// If broker fires a connected event during a disconnect hold, disconnect again.
			if (e.Status == Cbi.ConnectionStatus.Connected || e.Status == Cbi.ConnectionStatus.Connecting)
			{
				try
				{
					// Every connection is disconnected, not only the one that raised the event.
					foreach (var conn in Cbi.Connection.Connections)
						conn.Disconnect();
					LogWarning("[Guard] Re-disconnected — Guard disconnect lock still active.");

					// Re-disconnect notice with the wording for the hold's resume time.
					var disp = _uiDispatcher;
					// The toast is posted through the UI dispatcher because this handler isn't
					// assumed to run on the UI thread. It is skipped while that dispatcher is
					// shutting down.
					if (disp != null && !disp.HasShutdownStarted && !disp.HasShutdownFinished)
					{
						// The wording is computed here, at the moment of the re-disconnect, not
						// when the toast renders.
						string countdownText = LockWording.StillLocked(discHold, DateTime.UtcNow);
						try
						{
							disp.BeginInvoke((Action)(() =>
							{
								var popup = new AlertToastWindow(countdownText, true, "Guard — Still Paused", 8);
								popup.Show();
							}));
						}
						catch { }
					}
				}
				catch (Exception ex) { LogWarning("[Guard] Re-disconnect failed: " + ex.Message); }
			}
		}

		/// <summary>Refreshes the overlay's risk-alert banner from the engine's live holds.</summary>
		void RefreshPauseBanner()
		{
			if (_guardEngine == null || !_licenseManager.HasGuard) return;
			var holds = CurrentHolds();
			// With no holds, the banner is not touched.
			if (holds.Count == 0) return;
			var nowUtc = DateTime.UtcNow;

			// An un-acknowledged tripwire blocks entries regardless of any timed hold — name it, and flag
			// the wait if a rule pause is also running.
			bool ackPending = holds.Any(h => h.Source == HoldSource.AckBlock);
			bool ruleHolding = holds.Any(IsRuleHold);
			// An acknowledge block on its own shows the acknowledge banner. With a rule hold also
			// running, it only adds " · then acknowledge" to that banner.
			if (ackPending && !ruleHolding)
			{
				// While the acknowledge card is open, the banner is left as it was.
				if (!_guardAcknowledgeOpen) _overlayWindow?.UpdateRiskAlertBanner("🟡 Acknowledge to keep trading — new entries blocked");
				return;
			}

			// Priority goes to disconnect-mode rule holds, then to the hold ending last. Below any
			// rule hold come the daily trade limit and then wait-after-trade.
			var trueLock = holds.Where(IsRuleHold).OrderByDescending(h => h.Mode == PauseModeType.Disconnect).ThenByDescending(h => h.UntilUtc).FirstOrDefault();
			string bannerText = null;
			if (trueLock != null)
			{
				bannerText = LockWording.Banner(trueLock, nowUtc);
				if (ackPending) bannerText += " · then acknowledge";
				else
				{
					// Say it when an Acknowledge is queued — otherwise the card lands as a surprise
					// after the pause.
					IReadOnlyList<string> queuedAck = null;
					// A failing readout is treated as no queued acknowledge.
					try { queuedAck = ActiveRuntime()?.Readout.QueuedAcknowledgeRuleIds; } catch { }
					if (queuedAck != null && queuedAck.Count > 0)
						bannerText += " · after this pause you'll be asked to acknowledge: " +
							string.Join(", ", queuedAck.Select(id => RuleById(id)?.Name ?? id));
				}
			}
			else if (holds.Any(h => h.Source == HoldSource.DailyTradeLimit))
			{
				var dailyLimit = holds.First(h => h.Source == HoldSource.DailyTradeLimit);
				int today = ActiveRuntime()?.Book.DecisionsToday ?? 0;
				int limit = _guardEngine.DailyTradeLimit;
				bannerText = $"🔒 Daily trade limit reached ({today}/{limit}) — new trades blocked until {LocalHm(dailyLimit.UntilUtc)}";
			}
			else if (holds.Any(h => h.Source == HoldSource.WaitAfterTrade))
			{
				var waitlock = holds.First(h => h.Source == HoldSource.WaitAfterTrade);
				var remaining = waitlock.UntilUtc - nowUtc;
				if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
				// TotalMinutes is truncated, so 125 seconds left shows "2:05".
				bannerText = $"🟡 Wait after trade — next entry at {LocalHm(waitlock.UntilUtc)} ({(int)remaining.TotalMinutes}:{remaining.Seconds:00})";
			}
			// When no category matched, the banner keeps its previous text.
			if (bannerText != null)
				_overlayWindow?.UpdateRiskAlertBanner(bannerText);

		}

		/// <summary>True when the order opens or adds to a position. The decision lives in
		/// GuardOrderPolicy, given the order action, its OCO id and the account's net position in
		/// the instrument.</summary>
		static bool IsNewEntryOrder(Cbi.Order order)
			=> order != null && GuardOrderPolicy.IsNewEntryOrder(order.OrderAction, order.Oco, NetPositionFor(order.Account, order.Instrument));

		/// <summary>Net signed position on this account for the instrument's master instrument
		/// (long positive, short negative). 0 = flat / nothing to compare.</summary>
		static int NetPositionFor(Cbi.Account acct, Cbi.Instrument instr)
		{
			try
			{
				if (acct == null || instr?.MasterInstrument == null) return 0;
				// Positions in any instrument sharing the master instrument match. Flat ones are
				// skipped and the first long or short one decides, so short 3 returns -3.
				foreach (var p in acct.Positions)
					if (p.Instrument?.MasterInstrument == instr.MasterInstrument)
					{
						if (p.MarketPosition == Cbi.MarketPosition.Long)  return  p.Quantity;
						if (p.MarketPosition == Cbi.MarketPosition.Short) return -p.Quantity;
					}
			}
			catch { }
			return 0;
		}

		// Builds the shared Guard card shell (emergency-red vs. guard-amber accent): a draggable header
		// with icon, title, dashboard link and collapse toggle, over a body panel that callers fill.
		System.Windows.Window BuildGuardCard(string title, double width, bool isEmergency, out System.Windows.Controls.StackPanel body)
		{
			// WPF rejects AllowsTransparency unless WindowStyle is None; both are needed for the
			// rounded frame.
			var win = new System.Windows.Window
			{
				WindowStyle = System.Windows.WindowStyle.None,
				AllowsTransparency = true,
				Background = System.Windows.Media.Brushes.Transparent,
				Width = width,
				SizeToContent = System.Windows.SizeToContent.Height,
				WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
				ResizeMode = System.Windows.ResizeMode.NoResize,
				Topmost = true,
				ShowInTaskbar = false
			};

			// Position: restore the last drag-moved location if one exists; otherwise default to top-center.
			double left = _guardWinLeft ?? (System.Windows.SystemParameters.WorkArea.Left + (System.Windows.SystemParameters.WorkArea.Width - width) / 2);
			// With no saved position, the card opens 70 px below the top of the work area, centred
			// horizontally.
			double top  = _guardWinTop  ?? (System.Windows.SystemParameters.WorkArea.Top + 70);
			win.Left = left;
			win.Top  = top;
			// Every move is saved to the shared fields, so the next Guard card opens where the
			// last one was dragged.
			win.LocationChanged += (_, __) => { _guardWinLeft = win.Left; _guardWinTop = win.Top; };


			var accent = isEmergency ? System.Windows.Media.Color.FromRgb(0xF2, 0x81, 0x8A)
			                         : System.Windows.Media.Color.FromRgb(0xBA, 0x8C, 0x36);
			var frame = new System.Windows.Controls.Border
			{
				CornerRadius = new System.Windows.CornerRadius(10),
				Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x18, 0x18, 0x1A)),
				BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(120, accent.R, accent.G, accent.B)),
				BorderThickness = new System.Windows.Thickness(1),
				ClipToBounds = true
			};
			var layout = new System.Windows.Controls.Grid();
			layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(44) });
			layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

			var header = new System.Windows.Controls.Border
			{
				Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(200, accent.R, accent.G, accent.B))
			};
			var headerGrid = new System.Windows.Controls.Grid();
			headerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
			headerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
			headerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
			headerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

			var iconLbl = new System.Windows.Controls.Label
			{
				Content = isEmergency ? "🚫" : "⚠",
				FontSize = 14,
				Foreground = System.Windows.Media.Brushes.White,
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				Padding = new System.Windows.Thickness(14, 0, 4, 0)
			};
			var titleLbl = new System.Windows.Controls.Label
			{
				Content = title,
				FontSize = 13,
				FontWeight = System.Windows.FontWeights.SemiBold,
				FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
				Foreground = System.Windows.Media.Brushes.White,
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				Padding = new System.Windows.Thickness(0, 0, 8, 0)
			};
			var hubLinkLbl = new System.Windows.Controls.Label
			{
				Content = "☰ Dashboard",
				FontSize = 10,
				FontWeight = System.Windows.FontWeights.SemiBold,
				Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 255, 255, 255)),
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				Padding = new System.Windows.Thickness(4, 0, 6, 0),
				Cursor = System.Windows.Input.Cursors.Hand,
				ToolTip = "Open Meridian Dashboard",
				VerticalContentAlignment = System.Windows.VerticalAlignment.Center
			};
			hubLinkLbl.MouseEnter += (_, __) =>
				hubLinkLbl.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x78, 0xDC, 0xA0));
			hubLinkLbl.MouseLeave += (_, __) =>
				hubLinkLbl.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 255, 255, 255));
			hubLinkLbl.MouseLeftButtonDown += (_, e) =>
			{
				// Marking the click handled stops it bubbling to the header, whose handler would
				// otherwise start a drag.
				e.Handled = true;
				ShowOrActivateHub(HubPage.Session);
			};
			var collapseBtn = new System.Windows.Controls.Label
			{
				Content = "—",
				FontSize = 15,
				FontWeight = System.Windows.FontWeights.Bold,
				Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 255, 255, 255)),
				VerticalAlignment = System.Windows.VerticalAlignment.Center,
				Padding = new System.Windows.Thickness(8, 0, 12, 0),
				Cursor = System.Windows.Input.Cursors.Hand,
				ToolTip = "Collapse / expand"
			};
			System.Windows.Controls.Grid.SetColumn(iconLbl, 0);
			headerGrid.Children.Add(iconLbl);
			System.Windows.Controls.Grid.SetColumn(titleLbl, 1);
			headerGrid.Children.Add(titleLbl);
			System.Windows.Controls.Grid.SetColumn(hubLinkLbl, 2);
			headerGrid.Children.Add(hubLinkLbl);
			System.Windows.Controls.Grid.SetColumn(collapseBtn, 3);
			headerGrid.Children.Add(collapseBtn);
			header.Child = headerGrid;
			System.Windows.Controls.Grid.SetRow(header, 0);
			layout.Children.Add(header);

			var bodyPanel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(22, 18, 22, 22) };
			body = bodyPanel;
			System.Windows.Controls.Grid.SetRow(bodyPanel, 1);
			layout.Children.Add(bodyPanel);

			bool collapsed = false;
			collapseBtn.MouseLeftButtonDown += (_, e) =>
			{
				// Handled for the same reason: a click on the toggle must not start a header drag.
				e.Handled = true;
				collapsed = !collapsed;
				// Collapsing leaves only the 44 px header, because the window height sizes to
				// content.
				bodyPanel.Visibility = collapsed ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
				collapseBtn.Content = collapsed ? "+" : "—";
			};

			frame.Child = layout;
			win.Content = frame;

			// Drag the card by its header.
			header.MouseLeftButtonDown += (_, e) =>
			{
				// DragMove throws unless the left button is down, hence the state check.
				if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) win.DragMove();
			};
			return win;
		}

		// Primary is green when enabled and dim when disabled; secondary is always the neutral gray.
		static System.Windows.Controls.Button BuildGuardButton(string text, bool isPrimary, bool isEnabled = true)
		{
			var bg = isPrimary
				? (isEnabled ? System.Windows.Media.Color.FromRgb(0x1E, 0x6E, 0x37)
				             : System.Windows.Media.Color.FromRgb(0x32, 0x32, 0x37))
				: System.Windows.Media.Color.FromRgb(0x2A, 0x2A, 0x2E);
			// The colours are fixed at creation. Setting IsEnabled later, as the manual button
			// does, does not recolour it.
			return new System.Windows.Controls.Button
			{
				Content = text, IsEnabled = isEnabled,
				Padding = new System.Windows.Thickness(18, 9, 18, 9),
				Background = new System.Windows.Media.SolidColorBrush(bg),
				Foreground = new System.Windows.Media.SolidColorBrush(isEnabled ? System.Windows.Media.Colors.White : System.Windows.Media.Color.FromRgb(0x6E, 0x6E, 0x73)),
				BorderThickness = new System.Windows.Thickness(0),
				FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
				FontSize = 13,
				FontWeight = isPrimary ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
				HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
				Cursor = System.Windows.Input.Cursors.Hand
			};
		}
	}
}
