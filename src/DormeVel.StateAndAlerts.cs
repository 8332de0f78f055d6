/*
 * Holds the add-on's shared per-position, per-account and alert state, plus the helpers that act
 * on it. Account connection and mode checks decide whether baseline recording is suspended, and
 * that result feeds the HUD badge alongside license status and an optional update version fetched
 * over HTTP. Monitoring can be switched off only while the guard engine is neither in strict lock
 * nor holding, and switching it starts or stops three timers and updates the overlay. Alert firing
 * maps a PSI score to a zone, picks the highest detector as the culprit, and raises a throttled
 * voice alert and toast on zone transitions. Direction closes go through a broker adapter that
 * either cancels working orders or leaves them in place before submitting a market order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Media;
using System.Net.Http;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using DrawingBrush = System.Windows.Media.Brush;
using DrawingBrushes = System.Windows.Media.Brushes;
using DrawingColor = System.Windows.Media.Color;
using DrawingPoint = System.Windows.Point;
using DrawingFontFamily = System.Windows.Media.FontFamily;
using DrawingRectangle = System.Windows.Shapes.Rectangle;

// These namespaces are required for NinjaScript dependencies
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.AddOns
{
	/// <summary>
	/// DormeVel — real-time behavioural monitor add-on.
	/// </summary>
	public partial class DormeVel : AddOnBase
	{
		// ── License & config ─────────────────────────────────────────────────

		private readonly LicenseManager _licenseManager = new LicenseManager();


		// ── Walk-forward replay ───────────────────────────────────────────────

		private readonly object _replayRuntimeLock = new object();
		/// <summary>
		/// Ordinal comparison makes these position and account keys case-sensitive and
		/// culture-independent.
		/// </summary>
		private readonly ConcurrentDictionary<string, bool> _legCountsByPosKey = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
		private readonly ConcurrentDictionary<string, bool> _practiceByAccount = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);

		// ── Slim guard-preview alert loop ─────────────────────────────────────

		private readonly int _instanceId = Interlocked.Increment(ref _instanceSeq);
		private List<GuardHold> _lastHolds = new List<GuardHold>();

		private readonly ConcurrentDictionary<string, byte> _guardCancelLogged = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

		private DateTime _replayModeSinceUtc = DateTime.MinValue;

		private readonly List<GuardRule> _pendingAckRules = new List<GuardRule>();

		/// <summary>Rule message cache for the operator guard ack scrim.</summary>
		private readonly ConcurrentDictionary<string, string> _ruleMessages = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

		private readonly ConcurrentDictionary<string, int> _pauseBaselineNetQty = new ConcurrentDictionary<string, int>();
		private readonly ConcurrentDictionary<string, byte> _pauseBaselineAccounts = new ConcurrentDictionary<string, byte>();
		private static readonly TimeSpan BootstrapReplayWindow = TimeSpan.FromSeconds(2.0);
		private static readonly TimeSpan HistoricalReplayQuietWindow = TimeSpan.FromSeconds(30.0);
		private static readonly TimeSpan IntegrityRepairGrace = TimeSpan.FromSeconds(1.0);
		private static readonly TimeSpan BrokerFlatGrace = TimeSpan.FromSeconds(5.0);

		private WallClockGate _partialCloseGate = new WallClockGate(PartialCloseGraceSec);


		// ── State ─────────────────────────────────────────────────────────────

		private readonly TradingClock _clock = new TradingClock();
		/// <summary>
		/// Guards _subscribedAccounts; RefreshBaselineSuspendStatus iterates that list only while
		/// holding this lock.
		/// </summary>
		private readonly object _accountsLock = new object();
		private readonly List<Account> _subscribedAccounts = new List<Account>();

		private readonly Dictionary<string, Account> _activeAccountRefs = new Dictionary<string, Account>();
		private readonly ConcurrentDictionary<string, DateTime> _positionEntryTimes = new ConcurrentDictionary<string, DateTime>();
		private readonly ConcurrentDictionary<string, double> _positionEntryPrices = new ConcurrentDictionary<string, double>();
		private DateTime _lastRoundTripCloseTime = DateTime.MinValue;
		private readonly ConcurrentDictionary<string, MarketPosition> _positionDirections = new ConcurrentDictionary<string, MarketPosition>();
		private readonly ConcurrentDictionary<string, double> _positionQuantities = new ConcurrentDictionary<string, double>();
		private readonly ConcurrentDictionary<string, DateTime> _accountSubscribedAt = new ConcurrentDictionary<string, DateTime>();
		private DateTime _lastHistoricalReplayUtc = DateTime.MinValue;
		private readonly ConcurrentDictionary<string, double> _positionMinPnl = new ConcurrentDictionary<string, double>();
		private readonly ConcurrentDictionary<string, DateTime> _integrityFirstSeen = new ConcurrentDictionary<string, DateTime>();

		/// <summary>
		/// Per-position record stored in _lifecycles by posKey; Counts starts true, so a new
		/// lifecycle counts unless something clears it.
		/// </summary>
		internal sealed class PositionLifecycle
		{
			public Guid LifecycleId { get; set; }
			public DateTime EntryTime { get; set; }
			public double MaxQtySeen { get; set; }
			public bool OriginObserved { get; set; }
			public DateTime MintedAt { get; set; }
			public MarketPosition Direction { get; set; }
			public string PosKey { get; set; }
			public double AccumulatedPnl { get; set; }
			public int QtyAtLastScaleIn { get; set; }
			public int PostLastScaleInCloseQty { get; set; }
			public bool Counts { get; set; } = true;
			public bool IsRemoved { get; set; }
			public bool Recorded { get; set; }

			public DateTime LastCloseFillTime { get; set; }
		}

		/// <summary>
		/// posKey → active lifecycle.
		/// </summary>
		private readonly ConcurrentDictionary<string, PositionLifecycle> _lifecycles = new ConcurrentDictionary<string, PositionLifecycle>();

		private readonly ConcurrentDictionary<string, PositionLifecycle> _retiringLifecycles = new ConcurrentDictionary<string, PositionLifecycle>();


		// ── Detector state ────────────────────────────────────────────────────
		private DateTime _lastSessionDate = DateTime.MinValue;
		private WallClockGate _desyncRepairGate = new WallClockGate(DesyncGraceSec);

		/// Master off switch. false = the whole monitor idles: timers stopped.
		private volatile bool _monitoringEnabled = true;

		private SessionData _currentSession = new SessionData();


		// ── Alert state ───────────────────────────────────────────────────────
		private DateTime _lastCritAlert = DateTime.MinValue;
		/// <summary>
		/// This and the critical and caution timestamps start at DateTime.MinValue, so the first
		/// alert in each zone always clears the 3- or 5-minute throttle in CheckAndFireAlerts.
		/// </summary>
		private DateTime _lastWarnAlert = DateTime.MinValue;
		private DateTime _lastCautAlert = DateTime.MinValue;
		private double _lastNotifPsi = 100.0;
		/// <summary>
		/// Static, so it is shared by every add-on instance: only one speech alert plays at a time,
		/// and any alert raised meanwhile falls back to a beep.
		/// </summary>
		private static volatile bool _voiceAlertPlaying = false;

		// ── Naked position alert ───────────────────────────────────────────────
		private WallClockGate _nakedAlertGate = new WallClockGate(120.0);
		private DateTime _nakedSinceTime = DateTime.MinValue;
		private readonly Dictionary<string, DateTime> _bookFlatSinceUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);

		// ── Direction-close consolidation ─────────────────────────────────────
		private readonly Dictionary<string, DirClose> _dirCloses = new Dictionary<string, DirClose>(StringComparer.Ordinal);
		/// <summary>"…closing now" toast throttle.</summary>
		private WallClockGate _directionToastGate = new WallClockGate(4.0);

		/// <summary>
		/// State for one direction close, kept in _dirCloses; Nt8DirCloseBroker reads the account
		/// and instrument from it and sets LegsLeft.
		/// </summary>
		private sealed class DirClose
		{
			public Account Acct;
			public Instrument Instr;
			public DirectionCloseRun Run;
			/// <summary>
			/// Set by Submit when a partial close leaves cancel-before-flatten orders working.
			/// </summary>
			public bool LegsLeft;
			public bool HoldsKey;
			public int KeyWaits;
			public DispatcherTimer Timer;
			public Execution LastFill;
		}

		/// <summary>
		/// Adapter that lets the direction-close logic drive NinjaTrader orders for a single
		/// DirClose's account and instrument.
		/// </summary>
		private sealed class Nt8DirCloseBroker : IDirCloseBroker
		{
			private readonly DormeVel _addOn;
			private readonly DirClose _c;

			public Nt8DirCloseBroker(DormeVel addOn, DirClose c)
			{
				_addOn = addOn;
				_c = c;
			}

			public int LiveNet()
			{
				return NetPositionFor(_c.Acct, _c.Instr);
			}

			public void Refresh(DirCloseOrderView v)
			{
				// Tag holds the Order created in Submit; a view without one is treated as no
				// longer working.
				Order order = v.Tag as Order;
				if (order == null)
				{
					v.Working = false;
					return;
				}
				v.Filled = order.Filled;
				v.Working = DirCloseOrderState.CanStillFill(order.OrderState);
			}

			/// <summary>
			/// Quantity is the absolute value, and the sign picks the side: negative sells,
			/// anything else buys to cover. Example: signedQty -3 against a live net of 3 with two
			/// matching working orders cancels both, then sells 3; signedQty -1 against the same
			/// net keeps them and sets LegsLeft.
			/// </summary>
			public DirCloseOrderView Submit(int signedQty)
			{
				int qty = Math.Abs(signedQty);
				int liveNet = NetPositionFor(_c.Acct, _c.Instr);
				List<Order> working = new List<Order>();
				foreach (Order o in _c.Acct.Orders)
				{
					// Only working orders on the same instrument, matched by full name, that
					// GuardOrderPolicy marks for cancelling before a flatten are collected.
					if (o != null && o.Instrument != null && o.Instrument.FullName == _c.Instr.FullName
						&& IsWorking(o) && GuardOrderPolicy.CancelBeforeFlatten(o.Name))
						working.Add(o);
				}
				// Pre-cancelling happens only when this close takes the whole live position flat.
				if (qty == Math.Abs(liveNet) && working.Count > 0)
				{
					// A failed cancel is logged, and the close order is still submitted.
					try { _c.Acct.Cancel(working); }
					catch (Exception ex) { _addOn.LogWarning("[Guard] Direction close pre-cancel failed: " + ex.Message); }
				}
				else if (working.Count > 0)
				{
					_c.LegsLeft = true;
				}
				OrderAction action = signedQty < 0 ? OrderAction.Sell : OrderAction.BuyToCover;
				// Market, Day order with no limit or stop price, named "Guard reduce".
				Order order = _c.Acct.CreateOrder(_c.Instr, action, OrderType.Market, OrderEntry.Automated,
					TimeInForce.Day, qty, 0.0, 0.0, "", "Guard reduce", NinjaTrader.Core.Globals.MaxDate, null);
				_c.Acct.Submit(new[] { order });
				_addOn.LogWarning(string.Format("[Guard] Direction close submitted: {0} {1} {2} (live {3})",
					action, qty, _c.Instr.MasterInstrument.Name, liveNet));
				// Working starts true; Refresh later reads the order's real fill and state.
				return new DirCloseOrderView { Qty = qty, Working = true, Tag = order };
			}

			public void Cancel(DirCloseOrderView v)
			{
				Order order = v.Tag as Order;
				// CancelSent is set only if the Cancel call returns without throwing.
				if (order == null) return;
				try
				{
					_c.Acct.Cancel(new[] { order });
					v.CancelSent = true;
					_addOn.LogWarning("[Guard] Direction close: cancelling our close " + order.Id + " (" + order.OrderState + ")");
				}
				catch (Exception ex)
				{
					_addOn.LogWarning("[Guard] Direction close cancel failed: " + ex.Message);
				}
			}
		}

		// ── Session history ───────────────────────────────────────────────────

		private readonly ConcurrentQueue<(DateTime sessionDate, SessionDetail detail)> _pendingSaves =
			new ConcurrentQueue<(DateTime, SessionDetail)>();


		// ── Display settings ─────────────────────────────────────────────────
		private DisplaySettings _displaySettings = new DisplaySettings();

		private double _lastSeenPsi = 100.0;

		private DateTime _lastAlertCountUtc = DateTime.MinValue;

		private WallClockGate _slippedSealGate = new WallClockGate(3.0);
		private WallClockGate _sizeCapReduceGate = new WallClockGate(3.0);

		private readonly ConcurrentDictionary<string, int> _pauseBaselineRatchet = new ConcurrentDictionary<string, int>();
		private readonly ConcurrentDictionary<string, byte> _reduceInFlight = new ConcurrentDictionary<string, byte>();

		/// <summary>
		/// ConnectionLost still counts as active, so an account that drops its connection stays
		/// monitored; any exception is logged and treated as inactive.
		/// </summary>
		private bool IsAccountActive(Account acct)
		{
			try
			{
				if (acct?.Connection == null) return false;
				ConnectionStatus status = acct.Connection.Status;
				return status == ConnectionStatus.Connected || status == ConnectionStatus.ConnectionLost;
			}
			catch (Exception ex)
			{
				LogMonitorException("IsAccountActive(" + (acct?.Name ?? "?") + ")", ex);
				return false;
			}
		}

		/// <summary>
		/// Precedence across subscribed accounts is Playback, then Simulation, then Live, then
		/// Unknown. Example: [Live, Sim] ends as Simulation, [Sim, Live] stays Simulation because
		/// Live only replaces Unknown, and any Playback account stops the scan at once.
		/// </summary>
		private void RefreshBaselineSuspendStatus()
		{
			TradingMode mode = TradingMode.Unknown;
			lock (_accountsLock)
			{
				foreach (Account acct in _subscribedAccounts)
				{
					TradingMode accountMode = TradingClock.InferMode(acct);
					if (accountMode == TradingMode.Playback)
					{
						mode = TradingMode.Playback;
						break;
					}
					if (accountMode == TradingMode.Simulation)
						mode = TradingMode.Simulation;
					else if (mode == TradingMode.Unknown && accountMode == TradingMode.Live)
						mode = TradingMode.Live;
				}
			}
			_clock.UpdateMode(mode);

			// Any non-null reason suspends baseline recording, and GetHudBadgeText shows that same
			// text as the badge.
			string reason;
			if (mode == TradingMode.Simulation)
				reason = "SIM";
			else if (mode == TradingMode.Playback)
				reason = "PLAYBACK";
			else if (_profile != null && _profile.IsTestModeActive)
				reason = "TEST";
			else
				reason = null;

			_baselineRecordingSuspended = reason != null;
			_baselineSuspendReason = reason;
		}

		private void ResetHudSession()
		{
			_overlayWindow?.ResetHudSession();
		}

		private void RefreshHudBadge()
		{
			_overlayWindow?.UpdateBaselineStatus(GetHudBadgeText());
		}

		/// <summary>
		/// Missing parts become 0 and parts after the third are ignored: "1.4" gives [1,4,0]. A
		/// non-numeric part makes int.Parse throw, which IsNewerVersion catches.
		/// </summary>
		internal static int[] ParseVersionParts(string v)
		{
			string[] p = v.Split('.');
			return new int[] {
				p.Length > 0 ? int.Parse(p[0]) : 0,
				p.Length > 1 ? int.Parse(p[1]) : 0,
				p.Length > 2 ? int.Parse(p[2]) : 0
			};
		}

		/// <summary>
		/// License problems take priority, then the suspend reason, then LEARNING below 5 baseline
		/// sessions, then either the guard-preview countdown or, on a paid license, an update
		/// notice. Null means no badge. A null license manager reads as Trial_Expired and shows
		/// "ACTIVATE LICENSE".
		/// </summary>
		private string GetHudBadgeText()
		{
			LicenseStatus ls = _licenseManager?.Status ?? LicenseStatus.Trial_Expired;
			if (ls == LicenseStatus.Trial_Active)
			{
				int days = _licenseManager?.TrialDaysRemaining ?? 0;
				return "TRIAL — " + days + "d left";
			}
			if (ls == LicenseStatus.Trial_Expired)     return "ACTIVATE LICENSE";
			if (ls == LicenseStatus.Expired)            return "LICENSE EXPIRED";
			if (ls == LicenseStatus.Invalid)            return "INVALID KEY";
			if (ls == LicenseStatus.Offline_Grace)      return "OFFLINE";

			// While guard sampling days remain, the countdown replaces the update notice.
			int guardDays = _licenseManager?.CoreGuardSamplingDaysRemaining ?? 0;
			if (guardDays > 0)
			{
				if (_baselineSuspendReason != null) return _baselineSuspendReason;
				if (_baseline != null && _baseline.SessionCount < 5)
					return "LEARNING";
				return "GUARD PREVIEW — " + guardDays + "d left";
			}

			// License paid: normal operation
			if (_baselineSuspendReason != null) return _baselineSuspendReason;
			if (_baseline != null && _baseline.SessionCount < 5)
				return "LEARNING";
			if (_updateVersion != null)
				return "⬆ UPDATE " + _updateVersion;
			return null;
		}

		/// <summary>
		/// Uses a 5-second timeout and sends the client version as a header. A non-success response
		/// leaves _updateVersion unchanged; a success either sets it or clears it.
		/// </summary>
		private async System.Threading.Tasks.Task CheckForUpdateAsync()
		{
			if (_licenseManager == null) return;

			string baseUrl = _licenseManager.ServerBaseUrl;
			// Trimming the trailing slash avoids a double slash once the path is appended.
			if (baseUrl != null) baseUrl = baseUrl.TrimEnd('/');
			else baseUrl = "https://updates.example";

			using (var client = new System.Net.Http.HttpClient())
			{
				client.Timeout = TimeSpan.FromSeconds(5);
				client.DefaultRequestHeaders.Add("X-App-Version", LicenseManager.ClientVersion);
				var resp = await client.GetAsync(baseUrl + "/sync/version");
				if (resp.IsSuccessStatusCode)
				{
					var json = await resp.Content.ReadAsStringAsync();
					string latest = ExtractJsonField(json, "version");
					// A missing field or a version that is not newer clears any earlier update
					// notice.
					if (latest != null && IsNewerVersion(latest, LicenseManager.ClientVersion))
						_updateVersion = latest;
					else
						_updateVersion = null;
				}
			}
		}

		/// <summary>
		/// Compares major, minor and patch numerically, not as text: "1.10.0" against "1.9.3"
		/// returns true at the minor part. Equal versions and unparsable input both return false.
		/// </summary>
		internal static bool IsNewerVersion(string candidate, string current)
		{
			try
			{
				int[] c = ParseVersionParts(candidate);
				int[] r = ParseVersionParts(current);
				for (int i = 0; i < 3; i++)
				{
					if (c[i] > r[i]) return true;
					if (c[i] < r[i]) return false;
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Finds the first occurrence of "field": case-insensitively, skips spaces and tabs, and
		/// accepts only a quoted string value, returning the text up to the next quote. Example:
		/// {"version": "2.1.0"} gives 2.1.0, while {"version":2} gives null.
		/// </summary>
		internal static string ExtractJsonField(string json, string field)
		{
			if (string.IsNullOrEmpty(json)) return null;
			string key = "\"" + field + "\":";
			int i = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
			if (i < 0) return null;
			i += key.Length;
			while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
			if (i >= json.Length || json[i] != '"') return null;
			i++;
			int end = json.IndexOf('"', i);
			if (end < 0) return null;
			return json.Substring(i, end - i);
		}

		private void SetMonitoring(bool enabled)
		{
			// A refused stop pushes the overlay back to on, so the HUD toggle keeps showing that
			// monitoring continues; enabling is never refused.
			if (!enabled && GuardIsRestraining())
			{
				System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
					_overlayWindow?.SetMonitoringState(true));
				return;
			}
			_monitoringEnabled = enabled;
			if (enabled)
			{
				_psiPollTimer?.Start();
				_adminTimer?.Start();
				_integrityTimer?.Start();
			}
			else
			{
				_psiPollTimer?.Stop();
				_adminTimer?.Stop();
				_integrityTimer?.Stop();
			}
			// Overlay state changes go through the application dispatcher so they run on the UI
			// thread.
			System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
				_overlayWindow?.SetMonitoringState(enabled));
		}

		private void OnHudMonitoringToggled(bool enabled)
		{
			SetMonitoring(enabled);
		}

		private void OnHudMonitoringStopRequested()
		{
			SetMonitoring(false);
		}

		private bool GuardIsRestraining()
		{
			// Reading _guardEngine once means the null check and the later use see the same
			// instance.
			GuardEngine guard = _guardEngine;
			return guard != null && (guard.IsStrictLockActive || CurrentHolds().Count > 0);
		}

		/// <summary>
		/// Returns the first matching reason in this priority order, or null when none of the
		/// listed conditions applies.
		/// </summary>
		private string MonitoringStopBlockReason()
		{
			GuardEngine guard = _guardEngine;
			if (guard == null) return null;
			if (guard.IsStrictLockActive)
				return "Strict Lock is on — Meridian can't be turned off until it releases.";
			List<GuardHold> holds = CurrentHolds();
			if (holds.Any(IsDisconnectHold))
				return "Guard disconnect active — Meridian stays on until it ends.";
			if (holds.Any(IsRuleHold))
				return "Guard pause active — Meridian stays on until it ends.";
			if (holds.Any(h => h.Source == HoldSource.AckBlock))
				return "Acknowledge the Guard alert first, then you can turn Meridian off.";
			if (holds.Any(h => h.Source == HoldSource.DailyTradeLimit))
				return "Daily trade limit reached — Meridian stays on until the trading day ends.";
			if (holds.Any(h => h.Source == HoldSource.WaitAfterTrade))
				return "Waiting after your last trade — Meridian stays on until the wait ends.";
			return null;
		}

		private void LogWarning(string message)
		{
			NinjaScript.Log(message, LogLevel.Warning);
		}

		private void LogMonitorException(string context, Exception ex)
		{
			// A null exception logs nothing; otherwise only the type name and message are written,
			// without the stack trace.
			if (ex == null) return;
			NinjaScript.Log(
				"[TradeMonitor] " + context + ": " + ex.GetType().Name + " — " + ex.Message,
				LogLevel.Warning);
		}

		// ── Alert firing ──────────────────────────────────────────────────────

		private void CheckAndFireAlerts(double psi, double d1, double d2, double d3, double d4, double d5, double d6, double d7, bool classANotifFired)
		{
			// A Stable zone resets _prevAlertZone, and that reset is the only thing that re-arms
			// the Warning and Caution alerts after a drop.
			PsiZone zone = SessionData.ZoneOf(psi);

			if (zone == PsiZone.Stable)
			{
				_prevAlertZone = PsiZone.Stable;
				return;
			}

			// Culprit: strictly highest detector. Indices: D1 Revenge … D7 Overtrading.
			string[] culpritNames = { "Revenge Trading", "No Stop-Loss", "Oversizing",
			                          "Loss Hold Bias", "Holding Too Long",
			                          "Rule Violation", "Overtrading" };
			double[] scores = { d1, d2, d3, d4, d5, d6, d7 };
			int culpritIdx = 0;
			// Strict > means ties keep the lower index: with d1 = 1.5 and d3 = 1.5 the culprit is
			// Revenge Trading.
			for (int i = 1; i < 7; i++) if (scores[i] > scores[culpritIdx]) culpritIdx = i;
			string culprit = "";
			// A culprit is named only when the top score exceeds 1.0; otherwise every message goes
			// out without a suffix.
			if (scores[culpritIdx] > 1.0)
			{
				// Index 5 is D6, which uses its last violation detail to tell a session-window
				// breach apart from a daily-loss-limit hit.
				if (culpritIdx == 5)
				{
					// Distinguish a time-window violation from a daily-loss-limit hit.
					string sub = _engine.LastD6ViolationDetail;
					if (!string.IsNullOrEmpty(sub) &&
					    (sub.StartsWith("Session ended") || sub.StartsWith("Session starts")))
					{
						culprit = "Outside Trading Hours";
					}
					else
					{
						culprit = "Daily Loss Limit Hit";
					}
				}
				else
				{
					culprit = culpritNames[culpritIdx];
				}
			}
			string culpritSuffix = culprit.Length > 0 ? " · " + culprit : "";

			DateTime now = NinjaTrader.Core.Globals.Now;

			// _prevAlertZone changes only when an alert actually fires, so a throttled entry into
			// Critical can still alert on a later poll once 3 minutes have passed. Returning here
			// keeps the lower-zone checks from running.
			if (zone == PsiZone.Critical && _prevAlertZone != PsiZone.Critical)
			{
				if ((now - _lastCritAlert).TotalMinutes >= 3.0)
				{
					_lastCritAlert = now;
					_prevAlertZone = PsiZone.Critical;
					TryPlayVoiceAlert("PSI critical." + (culprit.Length > 0 ? " " + culprit + "." : ""));
					// classANotifFired suppresses only the toast; the voice alert has already been
					// requested.
					if (!classANotifFired)
					{
						var d = _uiDispatcher;
						// Toasts are skipped while the dispatcher is shutting down, and dispatch
						// failures are swallowed, so alerting never throws back to the caller.
						if (d != null && !d.HasShutdownStarted && !d.HasShutdownFinished)
						{
							try
							{
								d.BeginInvoke(new Action(() =>
								{
									new AlertToastWindow(
										string.Format("PSI {0}{1}",  (int)psi, culpritSuffix), true,
										"🔴  Stop Trading Now",
										7).Show();
								}));
							}
							catch (InvalidOperationException) { /* dispatcher transiently unavailable */ }
							catch (System.Threading.Tasks.TaskCanceledException) { }
						}
					}
				}
				return;
			}

			// Warning fires only from Stable or Caution. After a Critical alert, falling back to
			// Warning stays silent until PSI returns to Stable.
			if (zone == PsiZone.Warning && _prevAlertZone != PsiZone.Warning && _prevAlertZone != PsiZone.Critical)
			{
				if ((now - _lastWarnAlert).TotalMinutes >= 5.0)
				{
					_lastWarnAlert = now;
					_prevAlertZone = PsiZone.Warning;
					TryPlayVoiceAlert("PSI falling." + (culprit.Length > 0 ? " " + culprit + "." : ""));
					if (!classANotifFired)
					{
						var d = _uiDispatcher;
						if (d != null && !d.HasShutdownStarted && !d.HasShutdownFinished)
						{
							try
							{
								d.BeginInvoke(new Action(() =>
								{
									new AlertToastWindow(
										string.Format("PSI {0}{1}",  (int)psi, culpritSuffix), false,
										"⚠  PSI falling",
										7).Show();
								}));
							}
							catch (InvalidOperationException) { /* dispatcher transiently unavailable */ }
							catch (System.Threading.Tasks.TaskCanceledException) { }
						}
					}
				}
				return;
			}

			// Caution fires only straight from Stable; a Warning or Critical state must pass
			// through Stable first.
			if (zone == PsiZone.Caution && _prevAlertZone == PsiZone.Stable)
			{
				if ((now - _lastCautAlert).TotalMinutes >= 5.0)
				{
					_lastCautAlert = now;
					_prevAlertZone = PsiZone.Caution;
					TryPlayVoiceAlert("PSI dropping." + (culprit.Length > 0 ? " " + culprit + "." : ""));
					if (!classANotifFired)
					{
						var d = _uiDispatcher;
						if (d != null && !d.HasShutdownStarted && !d.HasShutdownFinished)
						{
							try
							{
								d.BeginInvoke(new Action(() =>
								{
									new AlertToastWindow(
										string.Format("PSI {0}{1}",  (int)psi, culpritSuffix), false,
										"⚡  PSI dropping",
										7).Show();
								}));
							}
							catch (InvalidOperationException) { /* dispatcher transiently unavailable */ }
							catch (System.Threading.Tasks.TaskCanceledException) { }
						}
					}
				}
			}
		}

		// ── Voice alert ───────────────────────────────────────────────────────

		private void TryPlayVoiceAlert(string text)
		{
			// With no profile loaded, voice alerts are allowed.
			if (_profile != null && !_profile.VoiceAlertsEnabled) return;
			if (_voiceAlertPlaying) { PlayBeep(); return; }
			// The flag is set before the task starts, so a second alert arriving while speech is
			// pending beeps instead of overlapping.
			_voiceAlertPlaying = true;
			// Speech runs on the thread pool, off the UI dispatcher.
			Task.Run(() =>
			{
				try
				{
					// Late-bound via reflection so no compile-time reference to
					// System.Speech is required.
					System.Type spType = Assembly.Load(
						"System.Speech, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35")
						?.GetType("System.Speech.Synthesis.SpeechSynthesizer");
					if (spType == null) { PlayBeep(); return; }
					using (IDisposable speaker = (IDisposable)Activator.CreateInstance(spType))
					{
						// Volume 100 is the synthesizer's maximum, and Rate -2 is slightly slower
						// than the default of 0.
						spType.GetProperty("Volume")?.SetValue(speaker, 100);
						spType.GetProperty("Rate")?.SetValue(speaker, -2);
						spType.GetMethod("Speak", new System.Type[] { typeof(string) })?.Invoke(speaker, new object[] { text });
					}
				}
				catch (Exception ex)
				{
					LogMonitorException("Voice alert (System.Speech)", ex);
					PlayBeep();
				}
				finally
				{
					// Cleared in finally, so a failed or skipped speech attempt never leaves later
					// alerts stuck on beeps.
					_voiceAlertPlaying = false;
				}
			});
		}

		private static void PlayBeep()
		{
			// Sound failures are swallowed, so a beep can never break the alert path.
			try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
		}
	}
}
