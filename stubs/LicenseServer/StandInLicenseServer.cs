// Stands in for the product's licence server, which cannot be had here. The add-on talks to it
// at LicenseManager.ServerBaseUrl: the licence check at start (POST /license/check) and the
// update check (GET /sync/version, DormeVel.8.cs). This stand-in REFUSES EVERY LICENCE REQUEST
// (HTTP 403, {"status":"invalid",...}) and answers GET /sync/version with the version given in
// its own setting. It never grants anything.
//
// Start by hand:
//   dotnet run --project stubs/LicenseServer -- --port 8765 --version 1.8.0
// or, once built, `mono stubs/LicenseServer/bin/Debug/net48/LicenseServer.StandIn.exe --port 8765
// --version 1.8.0` (on Windows run the .exe directly). The version may also come from the environment variable
// DORMEVEL_STANDIN_VERSION. Then point the add-on at it: set DORMEVEL_LICENSE_SERVER to
// http://127.0.0.1:8765 or write that URL into license_server.txt in the add-on's data folder.
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;

namespace DormeVel.Stubs.LicenseServer
{
    /// <summary>An HttpListener on 127.0.0.1 that refuses licences and reports a version.</summary>
    public sealed class StandInLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _version;
        private Thread _thread;

        /// <param name="port">Loopback port to listen on.</param>
        /// <param name="version">What GET /sync/version reports.</param>
        public StandInLicenseServer(int port, string version)
        {
            _version = string.IsNullOrEmpty(version) ? "1.7.0" : version;
            BaseUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        /// <summary>The URL to give the add-on as its licence server.</summary>
        public string BaseUrl { get; }

        /// <summary>How many licence requests were refused.</summary>
        public int Refused;

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "StandInLicenseServer" };
            _thread.Start();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }   // stopped
                try { Answer(ctx); } catch { }
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            if (ctx.Request.HttpMethod == "GET" && path == "/sync/version")
            {
                Reply(ctx, 200, "{\"version\":\"" + _version + "\"}");
                return;
            }
            // Any other request is a licence request: refused.
            Interlocked.Increment(ref Refused);
            Reply(ctx, 403, "{\"status\":\"invalid\",\"reason\":\"stand-in licence server: every licence is refused\"}");
        }

        private static void Reply(HttpListenerContext ctx, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.OutputStream.Close();
        }

        public static int Main(string[] args)
        {
            int port = 8765;
            string version = Environment.GetEnvironmentVariable("DORMEVEL_STANDIN_VERSION");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--version") version = args[i + 1];
            }
            using (var server = new StandInLicenseServer(port, version))
            {
                server.Start();
                Console.WriteLine("Licence server stand-in on " + server.BaseUrl + " (refuses every licence; version "
                    + (string.IsNullOrEmpty(version) ? "1.7.0" : version) + "). Ctrl+C to stop.");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
