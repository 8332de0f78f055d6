/*
 * A WPF window that shows the add-on's state on two pages: a Session page with the session totals,
 * today's accounts, PSI readings, the Guard panel, the journal, display and data tools, and a
 * License page with the licence and version. Both pages are built once in the constructor and then
 * swapped in a single content host. Each Show method clears its panel and refills it from the
 * host, the session, the baseline and the history store whenever RefreshCurrent runs.
 * RefreshCurrent runs on navigation, from the Refresh button, after several actions, and every 5
 * seconds while the Session page is shown. The day, account, PSI and Guard reads go through
 * Guarded, so one failing part shows an error line and the rest of the page still draws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>The dashboard's pages.</summary>
    public enum HubPage
    {
        /// <summary>The session, the accounts, the PSI, the Guard, the journal and the data tools.</summary>
        Session,
        /// <summary>The licence and version.</summary>
        License
    }

    /// <summary>
    /// The Meridian Dashboard (the hub). It is handed the add-on and reads it: the session, the
    /// accounts and the trader's day, the PSI engine, the Guard, and the diagnostics export. Its
    /// buttons call the add-on (journal, display size, Emergency Override, developer tools) or
    /// raise the events the add-on handles (baseline reset, history clear). The Session page is
    /// read again every 5 seconds while it is shown.
    /// </summary>
    public class MeridianDashboard : Window
    {
        /// <summary>
        /// Static, so it is shared by every dashboard; while it is null the export falls back to
        /// the temp folder and the License page leaves out the key-file line.
        /// </summary>
        private static string _dataDir;

        /// <summary>Raised after the trader confirms "Reset baseline".</summary>
        public event Action BaselineResetRequested;
        /// <summary>Raised after the trader confirms "Clear session history".</summary>
        public event Action HistoryClearRequested;

        /// <summary>
        /// Not readonly: UpdateSessionData and UpdateDataRefs replace these three when the add-on
        /// rolls the session or rebuilds the baseline and profile.
        /// </summary>
        private TradeBaseline _baseline;
        private StrategyProfile _profile;
        private SessionData _session;
        private readonly SessionHistoryStore _historyStore;
        /// <summary>
        /// The account list handed in at construction; it is used only when the provider is
        /// missing, throws or returns null.
        /// </summary>
        private readonly List<string> _connectedAccounts;
        /// <summary>
        /// Asked afresh each time the monitored-accounts dialog opens, so the dialog sees accounts
        /// connected after the hub was built.
        /// </summary>
        private readonly Func<List<string>> _connectedAccountsProvider;
        private readonly Action<string> _logWarning;
        private readonly LicenseManager _license;
        private readonly string _updateVersion;
        private readonly string _updateNotes;
        private readonly DormeVel _host;

        /// <summary>
        /// Holds whichever page is current. Because the pages are swapped rather than rebuilt,
        /// their controls keep the trader's picks and typed note across navigation.
        /// </summary>
        private readonly ContentControl _pageHost = new ContentControl();
        /// <summary>
        /// Keyed by page so NavigateTo can bold the button of the page it shows.
        /// </summary>
        private readonly Dictionary<HubPage, Button> _navButtons = new Dictionary<HubPage, Button>();
        private readonly ScrollViewer _sessionPage;
        private readonly ScrollViewer _licensePage;
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Decides what RefreshCurrent redraws and whether the timer redraws at all.
        /// </summary>
        private HubPage _current = HubPage.Session;

        // Session page parts read again on every refresh.
        private readonly StackPanel _sessionInfo = new StackPanel();
        private readonly StackPanel _dayInfo = new StackPanel();
        private readonly Grid _accountGrid = new Grid();
        private readonly StackPanel _psiInfo = new StackPanel();
        /// <summary>
        /// Built in the constructor because it needs the host, the Guard engine and the licence; it
        /// must exist before BuildSessionPage adds it to the page.
        /// </summary>
        private readonly GuardPageView _guardView;
        private readonly StackPanel _dataInfo = new StackPanel();
        private readonly StackPanel _licenseInfo = new StackPanel();

        // Session page controls.
        private readonly ComboBox _journalKind = new ComboBox { MinWidth = 110, Margin = new Thickness(0, 0, 6, 0) };
        private readonly ComboBox _journalEmotion = new ComboBox { MinWidth = 110 };
        private readonly TextBox _journalNote = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48, Margin = new Thickness(0, 4, 0, 4) };
        private readonly TextBlock _journalResult = new TextBlock();
        /// <summary>
        /// Holds strings, not numbers: ShowData selects the string that matches the saved scale and
        /// OnApplyDisplay parses it back. With the "0.##" format, 1.0 appears as "1" and 1.25 as
        /// "1.25", so a saved scale is preselected only when its formatted text equals an item.
        /// </summary>
        private readonly ComboBox _uiScale = new ComboBox { MinWidth = 80, Margin = new Thickness(0, 0, 6, 0) };
        private readonly TextBlock _displayResult = new TextBlock();
        private readonly TextBlock _exportResult = new TextBlock { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Parsed only when Test flatten is pressed; anything other than a whole number of 0 or
        /// more is refused there.
        /// </summary>
        private readonly TextBox _skipFlattens = new TextBox { Text = "0", Width = 40, Margin = new Thickness(0, 0, 6, 0) };
        private readonly TextBlock _devResult = new TextBlock { TextWrapping = TextWrapping.Wrap };

        /// <summary>The data folder; the diagnostics export is written under it.</summary>
        public static void SetDataDir(string dataDir)
        {
            _dataDir = dataDir;
        }

        /// <summary>
        /// The fields are set before the pages are built, because BuildSessionPage uses _guardView
        /// and the journal and scale combos. NavigateTo comes last, after the pages and the nav
        /// buttons exist, so the first read finds every part in place.
        /// </summary>
        public MeridianDashboard(TradeBaseline baseline, StrategyProfile profile, SessionHistoryStore historyStore,
            SessionData session, List<string> connectedAccounts, Action<string> logWarning, LicenseManager license,
            string updateVersion, string updateNotes, GuardEngine guard, DormeVel host,
            Func<List<string>> connectedAccountsProvider)
        {
            _baseline = baseline;
            _profile = profile;
            _historyStore = historyStore;
            _session = session;
            _connectedAccounts = connectedAccounts ?? new List<string>();
            _logWarning = logWarning;
            _license = license;
            _updateVersion = updateVersion;
            _updateNotes = updateNotes;
            _host = host;
            _connectedAccountsProvider = connectedAccountsProvider;
            _guardView = new GuardPageView(host, guard, license);

            Title = "Meridian Dashboard";
            Width = 820;
            Height = 700;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var nav = new StackPanel { Margin = new Thickness(8), MinWidth = 110 };
            foreach (HubPage page in Enum.GetValues(typeof(HubPage)))
            {
                // Each click handler captures its own page value.
                HubPage target = page;
                var button = new Button { Content = page.ToString(), Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(6, 3, 6, 3) };
                button.Click += (s, e) => NavigateTo(target);
                _navButtons[page] = button;
                nav.Children.Add(button);
            }
            var refresh = new Button { Content = "Refresh", Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(6, 3, 6, 3) };
            refresh.Click += (s, e) => RefreshCurrent();
            nav.Children.Add(refresh);

            // Each page sits in its own ScrollViewer, so a long history or commit list scrolls
            // instead of growing the window.
            _sessionPage = new ScrollViewer { Content = BuildSessionPage(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _licensePage = new ScrollViewer { Content = BuildLicensePage(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            var layout = new DockPanel();
            DockPanel.SetDock(nav, Dock.Left);
            layout.Children.Add(nav);
            layout.Children.Add(_pageHost);
            Content = layout;

            // A DispatcherTimer ticks on the UI thread, so the handler may touch the controls
            // directly. The License page is never polled; it changes only when shown or refreshed
            // by hand.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _refreshTimer.Tick += (s, e) =>
            {
                // IsVisible skips the work while the window is hidden or minimised-to-hidden, and
                // _current keeps the timer from redrawing the License page.
                if (IsVisible && _current == HubPage.Session)
                    RefreshCurrent();
            };
            // The timer starts only once the window has loaded and stops when it closes, so a
            // closed dashboard no longer reads the add-on.
            Loaded += (s, e) => _refreshTimer.Start();
            Closed += (s, e) => _refreshTimer.Stop();

            // Shows the Session page and reads it once before the window is displayed.
            NavigateTo(HubPage.Session);
        }

        /// <summary>Shows the page and reads it again.</summary>
        public void NavigateTo(HubPage page)
        {
            // The page is recorded before RefreshCurrent, which chooses what to redraw from
            // _current.
            _current = page;
            _pageHost.Content = page == HubPage.License ? _licensePage : _sessionPage;
            foreach (KeyValuePair<HubPage, Button> nav in _navButtons)
                nav.Value.FontWeight = nav.Key == page ? FontWeights.Bold : FontWeights.Normal;
            RefreshCurrent();
        }

        /// <summary>The session now running (a new object after a session roll).</summary>
        public void UpdateSessionData(SessionData session)
        {
            // Only the session panel is redrawn here; on the License page nothing is drawn now,
            // and the next visit to the Session page reads the new object.
            _session = session;
            if (_current == HubPage.Session)
                ShowSession();
        }

        /// <summary>The baseline and profile now in use (new objects after a reset or the Quick Setup).</summary>
        public void UpdateDataRefs(TradeBaseline baseline, StrategyProfile profile)
        {
            _baseline = baseline;
            _profile = profile;
            // A full refresh, because the baseline count in the data panel and the profile both
            // change.
            RefreshCurrent();
        }

        /// <summary>
        /// On the License page only the licence panel is read. On the Session page five parts are
        /// read in order; the Guard view is passed no panel, so its failures leave no error line.
        /// </summary>
        private void RefreshCurrent()
        {
            if (_current == HubPage.License)
            {
                ShowLicense();
                return;
            }
            ShowSession();
            ShowDay();
            ShowPsi();
            Guarded(_guardView.Refresh, null);
            ShowData();
        }

        // ── Session page ────────────────────────────────────────────────────

        private StackPanel BuildSessionPage()
        {
            // Children are added in display order, so this order is the page layout from top to
            // bottom.
            var page = new StackPanel { Margin = new Thickness(8) };

            page.Children.Add(Heading("Session"));
            page.Children.Add(_sessionInfo);

            page.Children.Add(Heading("Today"));
            page.Children.Add(_dayInfo);
            page.Children.Add(_accountGrid);

            page.Children.Add(Heading("PSI"));
            page.Children.Add(_psiInfo);

            _guardView.Margin = new Thickness(0, 12, 0, 0);
            page.Children.Add(_guardView);

            page.Children.Add(Heading("Journal"));
            // The combo boxes are filled only here, once, which is why BuildSessionPage runs only
            // from the constructor.
            foreach (JournalKind kind in Enum.GetValues(typeof(JournalKind)))
                _journalKind.Items.Add(kind);
            foreach (JournalEmotion emotion in Enum.GetValues(typeof(JournalEmotion)))
                _journalEmotion.Items.Add(emotion);
            // Index 0 selects Note and Neutral, so the casts in OnAddJournalEntry never meet a
            // null selection.
            _journalKind.SelectedIndex = 0;
            _journalEmotion.SelectedIndex = 0;
            page.Children.Add(Row(_journalKind, _journalEmotion));
            page.Children.Add(_journalNote);
            page.Children.Add(Row(MakeButton("Add journal entry", OnAddJournalEntry), _journalResult));

            page.Children.Add(Heading("Display"));
            // The offered HUD sizes; each is stored as its formatted text.
            foreach (double scale in new[] { 0.75, 0.9, 1.0, 1.1, 1.25, 1.5, 2.0 })
                _uiScale.Items.Add(scale.ToString("0.##", CultureInfo.InvariantCulture));
            page.Children.Add(Row(new TextBlock { Text = "HUD size ", VerticalAlignment = VerticalAlignment.Center }, _uiScale,
                MakeButton("Apply", OnApplyDisplay), _displayResult));

            page.Children.Add(Heading("Data"));
            page.Children.Add(_dataInfo);
            page.Children.Add(Row(
                MakeButton("Monitored accounts…", OnMonitoredAccounts),
                MakeButton("Reset baseline…", OnResetBaseline),
                MakeButton("Clear session history…", OnClearHistory)));

            page.Children.Add(Heading("Diagnostics"));
            page.Children.Add(Row(MakeButton("Export diagnostics", OnExportDiagnostics)));
            page.Children.Add(_exportResult);

            // Collapsed by default so the flatten and reset buttons are not one stray click away.
            var dev = new StackPanel();
            dev.Children.Add(new TextBlock
            {
                Text = "For testing on a Sim account. Test flatten runs a real flatten on every monitored account.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
            });
            dev.Children.Add(Row(MakeButton("Hard reset (Strict Lock, rules, PSI 100)…", OnDevHardReset)));
            dev.Children.Add(Row(new TextBlock { Text = "Skip flattens ", VerticalAlignment = VerticalAlignment.Center }, _skipFlattens,
                MakeButton("Test flatten…", OnDevTestFlatten)));
            dev.Children.Add(_devResult);
            page.Children.Add(new Expander { Header = "Developer tools", Content = dev, IsExpanded = false, Margin = new Thickness(0, 16, 0, 0) });
            return page;
        }

        private void ShowSession()
        {
            // The panel is rebuilt from nothing on every call.
            _sessionInfo.Children.Clear();
            SessionData s = _session;
            if (s == null)
            {
                Line(_sessionInfo, "No session yet.");
                return;
            }
            // DateTime.MinValue stands for a session that has not started yet.
            Line(_sessionInfo, s.Date == DateTime.MinValue ? "Session: not started" : "Session: " + s.Date.ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture));
            Line(_sessionInfo, string.Format(CultureInfo.InvariantCulture, "Trades {0} · wins {1} · P&L {2:F2}", s.TotalTrades, s.WinTrades, s.TotalPnl));
            Line(_sessionInfo, string.Format(CultureInfo.InvariantCulture, "PSI at start {0:F1} · lowest {1:F1}", s.StartPsi, s.MinPsi));
            Line(_sessionInfo, string.Format(CultureInfo.InvariantCulture, "Time in Caution {0:F0} min · in Critical {1:F0} min",
                s.TimeInCaution.TotalMinutes, s.TimeInCritical.TotalMinutes));
            Line(_sessionInfo, string.Format(CultureInfo.InvariantCulture, "Alerts {0} · positions without a stop {1}", s.AlertsFired, s.NakedPositionDetections));
        }

        private void ShowDay()
        {
            // The grid's rows and columns are cleared too, so AddGridRow can size the columns
            // again from the header row.
            _dayInfo.Children.Clear();
            _accountGrid.Children.Clear();
            _accountGrid.RowDefinitions.Clear();
            _accountGrid.ColumnDefinitions.Clear();
            if (_host == null)
                return;

            // Two separate Guarded blocks: a failure reading the day still lets the account table
            // draw, and both report errors in _dayInfo.
            Guarded(() =>
            {
                PersonDayRow day = _host.GetPersonDayRow();
                // When Show is false the realized line is skipped, but the Guard trade limit is
                // still shown; a NaN daily loss limit drops only that part of the line.
                if (day.Show)
                {
                    Line(_dayInfo, string.Format(CultureInfo.InvariantCulture, "Realized today {0:F2} · trades {1}{2}", day.RealizedPnl, day.Trades,
                        double.IsNaN(day.DailyLossLimit) ? "" : string.Format(CultureInfo.InvariantCulture, " · daily loss limit {0:F2}", day.DailyLossLimit)));
                }
                int limit = _host.DailyTradeLimitInForce();
                // A limit of 0 or less is shown as none.
                Line(_dayInfo, limit > 0 ? "Guard daily trade limit: " + limit : "Guard daily trade limit: none");
            }, _dayInfo);

            Guarded(() =>
            {
                List<AccountRow> rows = _host.GetAccountRows();
                if (rows.Count == 0)
                {
                    // This message goes to the day panel, not the grid, and the header row is
                    // never added.
                    Line(_dayInfo, "No monitored account is connected.");
                    return;
                }
                // Six headers, matching the six cells built for each account, so every row fills
                // the columns the header created.
                string[] headers = { "Account", "Positions", "Open P&L", "Working", "Realized", "Loss limit" };
                AddGridRow(headers, true);
                foreach (AccountRow row in rows)
                {
                    AddGridRow(new[]
                    {
                        row.Label + (row.Active ? "" : " (inactive)"),
                        row.Positions,
                        double.IsNaN(row.Upnl) ? "—" : row.Upnl.ToString("F2", CultureInfo.InvariantCulture),
                        row.WorkingOrders.ToString(CultureInfo.InvariantCulture),
                        row.HasRealized ? row.RealizedPnl.ToString("F2", CultureInfo.InvariantCulture) : "—",
                        double.IsNaN(row.DailyLossLimit) ? "—" : row.DailyLossLimit.ToString("F2", CultureInfo.InvariantCulture)
                    }, false);
                }
            }, _dayInfo);
        }

        /// <summary>
        /// Columns are created from the first row's cell count, here the six headers. The row index
        /// is the number of rows already defined, so the header lands in row 0 and the first
        /// account in row 1.
        /// </summary>
        private void AddGridRow(string[] cells, bool header)
        {
            if (_accountGrid.ColumnDefinitions.Count == 0)
            {
                for (int i = 0; i < cells.Length; i++)
                    _accountGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
            int rowIndex = _accountGrid.RowDefinitions.Count;
            _accountGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < cells.Length; i++)
            {
                // A null cell shows as empty text.
                var cell = new TextBlock { Text = cells[i] ?? "", Margin = new Thickness(0, 1, 14, 1), FontWeight = header ? FontWeights.Bold : FontWeights.Normal };
                Grid.SetRow(cell, rowIndex);
                Grid.SetColumn(cell, i);
                _accountGrid.Children.Add(cell);
            }
        }

        private void ShowPsi()
        {
            _psiInfo.Children.Clear();
            if (_host == null)
                return;
            Guarded(() =>
            {
                // The snapshot's per-dimension arrays are indexed by dimension number, so index 0
                // is unused.
                PsiInsightSnapshot psi = _host.GetPsiInsightSnapshot();
                Line(_psiInfo, string.Format(CultureInfo.InvariantCulture, "PSI {0:F1} · pressure {1:F2} (peak {2:F2}) · class A commits {3}",
                    psi.CurrentPsi, psi.CurrentPressure, psi.PeakPressure, psi.ClassACommitCount));
                // For D7 an array needs length 8; a shorter or null array shows peak 0.00 and last
                // commit "-". DimNames is zero-based, hence dim - 1.
                for (int dim = 1; dim <= 7; dim++)
                {
                    double peak = psi.PeakSeverityPerDim != null && psi.PeakSeverityPerDim.Length > dim ? psi.PeakSeverityPerDim[dim] : 0.0;
                    string last = psi.DimLastClass != null && psi.DimLastClass.Length > dim ? psi.DimLastClass[dim].ToString() : "-";
                    Line(_psiInfo, string.Format(CultureInfo.InvariantCulture, "D{0} {1}: peak {2:F2} · last commit {3}",
                        dim, PsiOverlayWindow.DimNames[dim - 1], peak, last));
                }
                CommitEvent[] commits = psi.RecentCommits;
                if (commits != null && commits.Length > 0)
                {
                    Line(_psiInfo, "Recent commits:");
                    // Only the last ten commits are listed: with 25 commits, i runs from 15 to 24.
                    for (int i = Math.Max(0, commits.Length - 10); i < commits.Length; i++)
                    {
                        CommitEvent c = commits[i];
                        Line(_psiInfo, string.Format(CultureInfo.InvariantCulture, "   {0:HH:mm:ss}  D{1} [{2}]  E+={3:F3}  P={4:F2}",
                            c.Time, c.Dim, c.Kind, c.Amount, c.Pressure));
                    }
                }
            }, _psiInfo);
        }

        private void ShowData()
        {
            _dataInfo.Children.Clear();
            Line(_dataInfo, "Baseline sessions learned: " + (_baseline != null ? _baseline.SessionCount.ToString(CultureInfo.InvariantCulture) : "—"));
            // The history is copied to an array before listing, so the loop walks a fixed set.
            SessionHistoryEntry[] past = _historyStore != null && _historyStore.Sessions != null ? _historyStore.Sessions.ToArray() : null;
            Line(_dataInfo, "Sessions in history: " + (past != null ? past.Length.ToString(CultureInfo.InvariantCulture) : "—"));
            // The history keeps the sessions oldest first; they are listed newest first.
            for (int i = (past != null ? past.Length : 0) - 1; i >= 0; i--)
            {
                SessionHistoryEntry h = past[i];
                Line(_dataInfo, string.Format(CultureInfo.InvariantCulture,
                    "   {0:ddd d MMM yyyy} · trades {1} · wins {2} · P&L {3:F2} · PSI start {4:F1} / low {5:F1} / final {6:F1} · alerts {7}",
                    h.Date, h.TotalTrades, h.WinTrades, h.TotalPnl, h.StartPsi, h.MinPsi, h.FinalPsi, h.AlertsFired));
            }
            DisplaySettings display = _host != null ? _host.CurrentDisplaySettings : null;
            // The saved scale is selected only while nothing is selected, so a 5-second refresh
            // never overwrites a size the trader has picked but not applied yet.
            if (display != null && _uiScale.SelectedItem == null)
                _uiScale.SelectedItem = display.UiScale.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private void OnAddJournalEntry()
        {
            if (_host == null)
                return;
            // The host reports whether the entry was saved; a failure is left to the host's log.
            bool saved = _host.RecordJournalEntry((JournalKind)_journalKind.SelectedItem, (JournalEmotion)_journalEmotion.SelectedItem, _journalNote.Text ?? "");
            _journalResult.Text = saved ? "  Added at " + DateTime.Now.ToString("HH:mm:ss") + "." : "  Could not be saved (see the log).";
            // On failure the note stays in the box so the trader can try again.
            if (saved)
                _journalNote.Text = "";
        }

        private void OnApplyDisplay()
        {
            if (_host == null)
                return;
            double scale;
            // With no selection the "as string" gives null, TryParse fails, and the trader is
            // asked to pick a size.
            if (!double.TryParse(_uiScale.SelectedItem as string, NumberStyles.Float, CultureInfo.InvariantCulture, out scale))
            {
                _displayResult.Text = "  Pick a size first.";
                return;
            }
            // When the host has no settings yet a new object is filled with the scale alone and
            // handed back.
            DisplaySettings settings = _host.CurrentDisplaySettings ?? new DisplaySettings();
            settings.UiScale = scale;
            _host.UpdateDisplaySettings(settings);
            _displayResult.Text = "  Saved.";
        }

        private void OnMonitoredAccounts()
        {
            List<string> accounts = null;
            // A failing provider is logged and the dialog falls back to the account list given at
            // construction.
            try { accounts = _connectedAccountsProvider != null ? _connectedAccountsProvider() : null; }
            catch (Exception ex) { _logWarning?.Invoke("[Hub] Account list failed: " + ex.Message); }
            var window = new ProfileSettingsWindow(_profile, accounts ?? _connectedAccounts, _logWarning) { Owner = this };
            // Modal; the refresh runs only after the dialog closes, so it shows any change made
            // there.
            window.ShowDialog();
            RefreshCurrent();
        }

        private void OnResetBaseline()
        {
            if (Confirm("Reset the baseline?\n\nEverything Meridian has learned about your normal trading is erased and learning starts again.", "Reset baseline"))
            {
                // The reset itself is left to the event's handler; the hub only asks and then
                // rereads.
                BaselineResetRequested?.Invoke();
                RefreshCurrent();
            }
        }

        private void OnClearHistory()
        {
            if (Confirm("Clear the session history?\n\nEvery past session's record is erased.", "Clear session history"))
            {
                // As with the baseline, the erase is done by whoever handles the event, and only
                // after a Yes.
                HistoryClearRequested?.Invoke();
                RefreshCurrent();
            }
        }

        private void OnExportDiagnostics()
        {
            if (_host == null)
                return;
            try
            {
                string text = DiagnosticsReport.Format(_host.GetDiagnosticsSnapshot());
                // The file goes to Diagnostics under the data folder, or under the temp folder
                // when none is bound, named by the local time, e.g.
                // Meridian-diagnostics-20240105-093012.txt.
                string folder = Path.Combine(_dataDir ?? Path.GetTempPath(), "Diagnostics");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "Meridian-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
                File.WriteAllText(path, text);
                // A clipboard failure does not stop the export.
                try { Clipboard.SetText(text); } catch { }
                _exportResult.Text = "Written to " + path + " (and copied to the clipboard).";
            }
            catch (Exception ex)
            {
                // Any failure in building, creating the folder or writing is shown on the page and
                // logged.
                _exportResult.Text = "Export failed: " + ex.Message;
                _logWarning?.Invoke("[Hub] Diagnostics export failed: " + ex.Message);
            }
        }

        private void OnDevHardReset()
        {
            if (_host == null)
                return;
            // The host does the reset only after a Yes; the page is then reread to show the
            // cleared state.
            if (!Confirm("Developer hard reset: clear Strict Lock, re-arm every rule and restart the PSI at 100?", "Hard reset"))
                return;
            _host.DevHardReset();
            _devResult.Text = "Hard reset done at " + DateTime.Now.ToString("HH:mm:ss") + ".";
            RefreshCurrent();
        }

        private void OnDevTestFlatten()
        {
            if (_host == null)
                return;
            int skip;
            // The skip count is checked before the confirmation, so a bad entry never reaches the
            // question.
            if (!int.TryParse(_skipFlattens.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out skip) || skip < 0)
            {
                _devResult.Text = "Skip flattens is a whole number, 0 or more.";
                return;
            }
            if (!Confirm("Test flatten: this closes the open positions on every monitored account. Go on?", "Test flatten"))
                return;
            // The host returns the text to show, whether the flatten worked or not.
            _devResult.Text = _host.DevTestFlatten(skip);
        }

        // ── License page ────────────────────────────────────────────────────

        private StackPanel BuildLicensePage()
        {
            var page = new StackPanel { Margin = new Thickness(8) };
            page.Children.Add(Heading("Licence"));
            page.Children.Add(_licenseInfo);
            return page;
        }

        private void ShowLicense()
        {
            // Redrawn from nothing on each call; a null licence shows that no check has run yet.
            _licenseInfo.Children.Clear();
            if (_license == null)
            {
                Line(_licenseInfo, "The licence has not been checked yet.");
            }
            else
            {
                LicenseStatus status = _license.Status;
                Line(_licenseInfo, "Status: " + LicenseText(status, _license.TrialDaysRemaining));
                // The licence manager decides this; the page only reports it.
                Line(_licenseInfo, _license.HasGuard ? "Guard: included" : "Guard: not included");
                int preview = _license.CoreGuardSamplingDaysRemaining;
                // The preview line appears only while days remain.
                if (preview > 0)
                    Line(_licenseInfo, "Guard preview: " + preview + " day(s) left");
            }
            // The key-file path is shown only when a data folder is bound, since it is built from
            // that folder.
            if (_dataDir != null)
                Line(_licenseInfo, "Licence key file (read at start): " + Path.Combine(_dataDir, LicenseManager.KeyFileName));
            Line(_licenseInfo, "Version " + DormeVel.ProductVersion + " (client " + LicenseManager.ClientVersion + ")");
            // Update lines appear only when an update version was handed in; its notes only when
            // not empty.
            if (!string.IsNullOrEmpty(_updateVersion))
            {
                Line(_licenseInfo, "Update available: " + _updateVersion);
                if (!string.IsNullOrEmpty(_updateNotes))
                    Line(_licenseInfo, _updateNotes);
            }
        }

        /// <summary>
        /// Maps each status to the trader-facing text; the default shows the raw enum name for any
        /// value outside the listed ones.
        /// </summary>
        private static string LicenseText(LicenseStatus status, int trialDaysLeft)
        {
            switch (status)
            {
                case LicenseStatus.Trial_Active: return "trial, " + trialDaysLeft + " day(s) left";
                case LicenseStatus.Trial_Expired: return "trial ended — activate a licence to continue";
                case LicenseStatus.Expired: return "licence expired";
                case LicenseStatus.Invalid: return "licence key not valid";
                case LicenseStatus.Offline_Grace: return "offline — the licence server cannot be reached; working on the grace period";
                default: return status.ToString();
            }
        }

        // ── Helpers ─────────────────────────────────────────────────────────

        // Runs one part of a refresh; a failure is shown in place of that part instead of
        // breaking the rest of the page.
        private static void Guarded(Action read, StackPanel showErrorIn)
        {
            // Lines the part wrote before failing stay above the error line.
            try
            {
                read();
            }
            catch (Exception ex)
            {
                // With no panel given, as for the Guard view, the failure is swallowed without a
                // trace on the page.
                if (showErrorIn != null)
                    Line(showErrorIn, "(not available: " + ex.Message + ")");
            }
        }

        private bool Confirm(string question, string title)
        {
            // Owned by the dashboard and modal; only Yes counts, so closing the box counts as No.
            return MessageBox.Show(this, question, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        private static TextBlock Heading(string text)
        {
            return new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 4) };
        }

        private static void Line(StackPanel panel, string text)
        {
            // Wrapping lets long lines, such as update notes or file paths, fit the window width.
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        }

        private static StackPanel Row(params UIElement[] children)
        {
            // Lays the given controls out side by side, in the order passed.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            foreach (UIElement child in children)
                row.Children.Add(child);
            return row;
        }

        private static Button MakeButton(string text, Action onClick)
        {
            var button = new Button { Content = text, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };
            // Wraps a plain Action as the Click handler, so the On… methods need no event
            // parameters.
            button.Click += (s, e) => onClick();
            return button;
        }
    }
}
