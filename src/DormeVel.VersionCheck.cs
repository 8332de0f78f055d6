/*
 * Fetches a remote version record and, if it names a version newer than the running product,
 * stores that version and its notes and asks the UI dispatcher to show an update chip.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class DormeVel : AddOnBase
    {
        private async System.Threading.Tasks.Task CheckInstalledVersionAsync()
        {
            try
            {
                using (var http = new System.Net.Http.HttpClient())
                {
                    // A request slower than eight seconds throws, and the catch below swallows it
                    // like any network error.
                    http.Timeout = System.TimeSpan.FromSeconds(8);
                    string json = await http.GetStringAsync("https://updates.example/version.json");
                    string latest = ExtractJsonField(json, "version");
                    string notes = ExtractJsonField(json, "notes");
                    // A missing or empty version field skips the comparison, so no update is
                    // offered.
                    if (!string.IsNullOrEmpty(latest) && IsNewerVersion(latest, ProductVersion))
                    {
                        _updateVersion = latest;
                        // Absent notes are kept as an empty string rather than null.
                        _updateNotes = notes ?? "";
                        // The chip is shown through the application dispatcher because the code
                        // after the await may not be on the UI thread; with no current application
                        // nothing is shown.
                        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => ShowUpdateChip());
                    }
                }
            }
            catch { /* no internet or site down = silent, no update shown */ }
        }
    }
}
