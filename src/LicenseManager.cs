using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>Where the licence stands, as the HUD badge shows it.</summary>
    public enum LicenseStatus
    {
        /// <summary>A trial is running (<see cref="LicenseManager.TrialDaysRemaining"/> days left).</summary>
        Trial_Active,
        /// <summary>No licence in force: no trial left, or nothing known yet.</summary>
        Trial_Expired,
        /// <summary>The licence has run out.</summary>
        Expired,
        /// <summary>The licence server refused the key or the machine.</summary>
        Invalid,
        /// <summary>A stored licence kept while the server cannot be reached.</summary>
        Offline_Grace
    }

    /// <summary>
    /// The add-on's licence. At start (<see cref="InitialiseAsync"/>) it asks the licence server
    /// at <see cref="ServerBaseUrl"/> about this machine and its key, and keeps the answer for the
    /// HUD and the hub. The PSI monitor never depends on it; the Guard does, through
    /// <see cref="HasGuard"/>.
    /// <para>Settings: the server's address comes from the environment variable
    /// DORMEVEL_LICENSE_SERVER, else from the first line of license_server.txt in the data folder;
    /// with neither there is no server to ask. The licence key, if the user has one, is the first
    /// line of license.key in the data folder.</para>
    /// </summary>
    public sealed class LicenseManager
    {
        /// <summary>The environment variable that names the licence server.</summary>
        internal const string ServerUrlVariable = "DORMEVEL_LICENSE_SERVER";
        /// <summary>The data-folder file that names the licence server.</summary>
        internal const string ServerUrlFileName = "license_server.txt";
        /// <summary>The data-folder file that holds the user's licence key.</summary>
        internal const string KeyFileName = "license.key";

        private static volatile string _dataDir;
        private static volatile string _machineId = "";

        private readonly object _sync = new object();
        private LicenseStatus _status = LicenseStatus.Trial_Expired;
        private int _trialDays;
        private int _guardPreviewDays;

        /// <summary>
        /// Nothing is in force until the server has answered. The constructor runs as a field
        /// initialiser, before <see cref="SetDataDir"/>, so it touches no file.
        /// </summary>
        public LicenseManager() { }

        /// <summary>The version this client reports (header X-App-Version) and compares updates against.</summary>
        public static string ClientVersion { get { return DormeVel.ProductVersion; } }

        /// <summary>Binds the data folder (settings, key).</summary>
        public static void SetDataDir(string dataDir) { _dataDir = dataDir; }

        /// <summary>The machine's licence code, sent with the check.</summary>
        public static void SetMachineId(string machineId) { _machineId = machineId ?? ""; }

        /// <summary>The licence server's base URL from the settings, without a trailing "/"; null when none is set.</summary>
        public string ServerBaseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable(ServerUrlVariable);
                if (string.IsNullOrWhiteSpace(url)) url = FirstLine(ServerUrlFileName);
                return string.IsNullOrWhiteSpace(url) ? null : url.Trim().TrimEnd('/');
            }
        }

        public LicenseStatus Status { get { lock (_sync) return _status; } }

        /// <summary>Days left in the trial; 0 outside a trial.</summary>
        public int TrialDaysRemaining { get { lock (_sync) return _status == LicenseStatus.Trial_Active ? _trialDays : 0; } }

        /// <summary>Days left of the Guard preview the server reported; 0 when none.</summary>
        public int CoreGuardSamplingDaysRemaining { get { lock (_sync) return _guardPreviewDays; } }

        /// <summary>
        /// True only while a licence that includes the Guard module is in force. Such a licence
        /// would have to be proven by the licence server's signed grant, and this build holds no
        /// means to verify one: no server reply, key, setting, stored file or date turns Guard on.
        /// </summary>
        public bool HasGuard { get { return false; } }

        /// <summary>
        /// The check at start: POST {ServerBaseUrl}/license/check with the machine id, the key and
        /// the client version (5 s timeout). A refusal (HTTP 4xx, or a reply whose "status" is
        /// "invalid") makes the licence Invalid; "expired" and "trial_expired" say so; "trial"
        /// starts the trial with its "trialDaysRemaining". A reply that claims a grant cannot be
        /// verified here and counts as Invalid. No server set, no answer, or a server error leaves
        /// no licence in force (Trial_Expired): nothing is stored that could be graced. Never throws.
        /// </summary>
        public async Task InitialiseAsync()
        {
            string baseUrl = ServerBaseUrl;
            if (baseUrl == null) { Apply(LicenseStatus.Trial_Expired, 0, 0); return; }
            try
            {
                string body = "{\"machineId\":\"" + JsonEscape(_machineId) + "\",\"key\":\"" + JsonEscape(FirstLine(KeyFileName) ?? "")
                    + "\",\"version\":\"" + JsonEscape(ClientVersion) + "\"}";
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    client.DefaultRequestHeaders.Add("X-App-Version", ClientVersion);
                    using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage resp = await client.PostAsync(baseUrl + "/license/check", content).ConfigureAwait(false))
                    {
                        int code = (int)resp.StatusCode;
                        string json = resp.Content == null ? null : await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (code >= 500) { Apply(LicenseStatus.Trial_Expired, 0, 0); return; }
                        if (code >= 400) { Apply(LicenseStatus.Invalid, 0, 0); return; }
                        ApplyReply(json);
                    }
                }
            }
            catch
            {
                // Unreachable, timed out or unreadable: no licence in force.
                Apply(LicenseStatus.Trial_Expired, 0, 0);
            }
        }

        private void ApplyReply(string json)
        {
            string status = (JsonString(json, "status") ?? "").ToLowerInvariant();
            int guardDays = JsonInt(json, "guardPreviewDaysRemaining");
            switch (status)
            {
                case "trial":
                    int days = JsonInt(json, "trialDaysRemaining");
                    Apply(days > 0 ? LicenseStatus.Trial_Active : LicenseStatus.Trial_Expired, days, guardDays);
                    break;
                case "trial_expired": Apply(LicenseStatus.Trial_Expired, 0, guardDays); break;
                case "expired": Apply(LicenseStatus.Expired, 0, 0); break;
                default: Apply(LicenseStatus.Invalid, 0, 0); break;
            }
        }

        private void Apply(LicenseStatus status, int trialDays, int guardPreviewDays)
        {
            lock (_sync)
            {
                _status = status;
                _trialDays = Math.Max(0, trialDays);
                _guardPreviewDays = Math.Max(0, guardPreviewDays);
            }
        }

        private static string FirstLine(string fileName)
        {
            string dir = _dataDir;
            if (string.IsNullOrEmpty(dir)) return null;
            try
            {
                string path = Path.Combine(dir, fileName);
                if (!File.Exists(path)) return null;
                foreach (string line in File.ReadAllLines(path))
                    if (!string.IsNullOrWhiteSpace(line)) return line.Trim();
            }
            catch { }
            return null;
        }

        private static string JsonEscape(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // The quoted string value of "field" (case-insensitive key), or null.
        private static string JsonString(string json, string field)
        {
            int i = ValueStart(json, field);
            if (i < 0 || json[i] != '"') return null;
            int end = json.IndexOf('"', i + 1);
            return end < 0 ? null : json.Substring(i + 1, end - i - 1);
        }

        // The whole-number value of "field", or 0.
        private static int JsonInt(string json, string field)
        {
            int i = ValueStart(json, field);
            if (i < 0) return 0;
            int end = i;
            while (end < json.Length && (char.IsDigit(json[end]) || (end == i && json[end] == '-'))) end++;
            return int.TryParse(json.Substring(i, end - i), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int v) ? v : 0;
        }

        private static int ValueStart(string json, string field)
        {
            if (string.IsNullOrEmpty(json)) return -1;
            string key = "\"" + field + "\"";
            int i = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return -1;
            i += key.Length;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
            if (i >= json.Length || json[i] != ':') return -1;
            i++;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
            return i < json.Length ? i : -1;
        }
    }
}
