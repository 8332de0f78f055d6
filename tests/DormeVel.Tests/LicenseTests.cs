/*
 * These tests drive LicenseManager against local HTTP endpoints. They check that no server reply
 * ever turns the guard on, and that a missing, unreachable or failing server leaves Trial_Expired
 * in force. The constructor gives each test a fresh temp data folder and a fixed machine id
 * through static setters, and Dispose resets the folder and deletes it. The server URL is read
 * from a file in that folder, or from an environment variable that outranks it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DormeVel.Stubs.LicenseServer;
using Xunit;

namespace NinjaTrader.NinjaScript.AddOns.Tests
{
    // LicenseManager's data folder and machine id are static: these tests run one at a time.
    [Collection("LicenseManager statics")]
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps each test's key and URL files apart from every other run.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "dv-lic-" + Guid.NewGuid().ToString("N"));

        public LicenseTests()
        {
            Directory.CreateDirectory(_dir);
            // Clearing the override makes the URL file written by PointAt the only source of the
            // server address.
            Environment.SetEnvironmentVariable(LicenseManager.ServerUrlVariable, null);
            LicenseManager.SetDataDir(_dir);
            LicenseManager.SetMachineId("MACHINE-1");
        }

        public void Dispose()
        {
            LicenseManager.SetDataDir(null);
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>
        /// Binding port 0 makes the OS choose a free port. The listener is stopped at once so a
        /// test server can bind that port itself.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// The trailing slash and newline are written deliberately, and ServerBaseUrl is expected
        /// to read back as the bare base URL without them.
        /// </summary>
        void PointAt(string url) => File.WriteAllText(Path.Combine(_dir, LicenseManager.ServerUrlFileName), url + "/\n");

        [Fact]
        public async Task StandInRefusesTheLicenceAndGuardStaysOff()
        {
            using (var server = new StandInLicenseServer(FreePort(), "1.9.0"))
            {
                server.Start();
                PointAt(server.BaseUrl);
                File.WriteAllText(Path.Combine(_dir, LicenseManager.KeyFileName), "SOME-KEY\n");
                var lm = new LicenseManager();
                Assert.Equal(LicenseStatus.Trial_Expired, lm.Status);   // nothing in force before the check
                Assert.Equal(server.BaseUrl, lm.ServerBaseUrl);

                await lm.InitialiseAsync();

                // Exactly one request reached the server, and its refusal yields Invalid rather
                // than leaving the pre-check Trial_Expired.
                Assert.Equal(1, server.Refused);
                Assert.Equal(LicenseStatus.Invalid, lm.Status);
                Assert.False(lm.HasGuard);
                Assert.Equal(0, lm.TrialDaysRemaining);
                Assert.Equal(0, lm.CoreGuardSamplingDaysRemaining);
            }
        }

        [Fact]
        public async Task NoServerOrNoAnswerLeavesNoLicenceInForce()
        {
            var lm = new LicenseManager();
            Assert.Null(lm.ServerBaseUrl);
            await lm.InitialiseAsync();
            Assert.Equal(LicenseStatus.Trial_Expired, lm.Status);

            // A refused connection is handled like having no server at all, so the status does not
            // change.
            PointAt("http://127.0.0.1:" + FreePort());                 // nothing listens there
            await lm.InitialiseAsync();
            Assert.Equal(LicenseStatus.Trial_Expired, lm.Status);
            Assert.False(lm.HasGuard);

            // The environment variable outranks the file.
            Environment.SetEnvironmentVariable(LicenseManager.ServerUrlVariable, "http://127.0.0.1:1");
            // The finally clears the override even if the assert fails, so later tests in the
            // collection still read the URL file.
            try { Assert.Equal("http://127.0.0.1:1", lm.ServerBaseUrl); }
            finally { Environment.SetEnvironmentVariable(LicenseManager.ServerUrlVariable, null); }
        }

        /// <summary>
        /// A trial with days left maps to Trial_Active, with the preview days landing in
        /// CoreGuardSamplingDaysRemaining. A trial with 0 days maps to Trial_Expired, and the
        /// status text is matched regardless of case. An active grant with guard true, or an
        /// unparseable body, maps to Invalid, and a 503 counts as no answer.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"status\":\"trial\",\"trialDaysRemaining\":9,\"guardPreviewDaysRemaining\":4}", LicenseStatus.Trial_Active, 9, 4)]
        [InlineData(200, "{\"status\":\"trial\",\"trialDaysRemaining\":0}", LicenseStatus.Trial_Expired, 0, 0)]
        [InlineData(200, "{\"status\": \"EXPIRED\"}", LicenseStatus.Expired, 0, 0)]
        [InlineData(200, "{\"status\":\"active\",\"guard\":true}", LicenseStatus.Invalid, 0, 0)]   // an unverifiable grant
        [InlineData(200, "not json", LicenseStatus.Invalid, 0, 0)]
        [InlineData(503, "", LicenseStatus.Trial_Expired, 0, 0)]
        public async Task ServerRepliesMapToStatusAndNeverToGuard(int code, string body, LicenseStatus status, int trialDays, int previewDays)
        {
            int port = FreePort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                string seen = null;
                // The worker serves one request, records its path and body, and replies with this
                // row's code and body. Awaiting it afterwards surfaces any exception it threw.
                var serve = Task.Run(() =>
                {
                    HttpListenerContext ctx = listener.GetContext();
                    using (var r = new StreamReader(ctx.Request.InputStream)) seen = ctx.Request.Url.AbsolutePath + " " + r.ReadToEnd();
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    ctx.Response.StatusCode = code;
                    ctx.Response.OutputStream.Write(b, 0, b.Length);
                    ctx.Response.Close();
                });
                PointAt("http://127.0.0.1:" + port);
                var lm = new LicenseManager();
                await lm.InitialiseAsync();
                await serve;

                // The check is posted to /license/check, and its JSON body opens with the machine
                // id set in the constructor.
                Assert.StartsWith("/license/check {\"machineId\":\"MACHINE-1\"", seen);
                Assert.Equal(status, lm.Status);
                Assert.Equal(trialDays, lm.TrialDaysRemaining);
                Assert.Equal(previewDays, lm.CoreGuardSamplingDaysRemaining);
                Assert.False(lm.HasGuard);
            }
        }
    }
}
