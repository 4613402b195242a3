using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using InstrumentSimulation;
using Mimera.UNICORN.Extensions.UNICORNExtendedAPIExtension;
using Mimera.UNICORN.Security.AccessControl;
using Mimera.UNICORN.Security.AuditLogging;
using Mimera.UNICORN.Security.Http;
using Session = Mimera.UNICORN.Security.Http.Session;
using Mimera.UNICORN.Security.WebSocket;
using Mono.Security.Authenticode;
using Mono.Security.X509;
using Mono.Security.X509.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UNICORN.Tests
{
    /// <summary>
    /// The dashboard extension (008) beside the Extended API extension (027) on a simulated instrument, posting to an HTTPS
    /// listener on localhost that logs in and checks sessions with the security library's HTTP server support, as the
    /// gateway's DataLinkAdapter does. The listener's certificate is issued by a test CA that Mono trusts for the test's length.
    /// </summary>
    public class DashboardExtensionTests : IDisposable
    {
        private const string Realm = "LSGateway";

        private readonly SimulatedInstrument mInstrument = new SimulatedInstrument("AKTA pure 25") { SerialNumber = "2954321", ConfigurationName = "ÄKTA fläkt 5", HasVID = true };
        private readonly InstrumentServer mServer;
        private readonly DefaultAccessControl mAccess = new DefaultAccessControl(new NullAuditLogger(), 600);
        private readonly HttpListener mListener = new HttpListener();
        private readonly List<string[]> mRequests = new List<string[]>();
        private readonly DashboardExtension.DashboardExtension mPlugin = new DashboardExtension.DashboardExtension();
        private readonly X509Certificate mCa;
        private readonly string mCertificateFile;
        private readonly int mPort;

        public DashboardExtensionTests()
        {
            // the extension's blocking posts and the listener share this process's thread pool
            ThreadPool.SetMinThreads(32, 32);
            mInstrument.Curves.Add(new CurveDefinition { Id = 7, CurveNo = 1, Name = "UV", Unit = "mAU", Decimals = 3 });
            mInstrument.Data.Add(new DataDefinition { Id = 1, Name = "Flow", Unit = "ml/min", Decimals = 2 });
            mServer = new InstrumentServer(new Version(7, 8), mInstrument);
            mServer.Publish();
            typeof(ExtendedApiTests).GetMethod("WriteInstrumentServer", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "7.8.0.0" });
            new UNICORNExtendedAPIExtension().Initialize();
            UserConfiguration.AddUsers(mAccess, new Dictionary<string, string> { { "dashboard", $"dashboard:{Encryption.CreateHashedPassword("dashboard", Realm, "Secret12x")}:{Realm}:system:dashboard" } });

            // the listener's certificate for localhost, issued by a test CA that Mono's TLS trusts
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            mPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var caKey = new RSACryptoServiceProvider(2048);
            var serverKey = new RSACryptoServiceProvider(2048);
            var ca = Builder("CN=UNICORN Tests CA", caKey);
            ca.Extensions.Add(new BasicConstraintsExtension { CertificateAuthority = true });
            mCa = new X509Certificate(ca.Sign(caKey));
            var server = Builder("CN=localhost", serverKey);
            server.Extensions.Add(new SubjectAltNameExtension(null, new[] { "localhost" }, null, null));
            mCertificateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener", mPort + ".cer");
            Directory.CreateDirectory(Path.GetDirectoryName(mCertificateFile));
            File.WriteAllBytes(mCertificateFile, server.Sign(caKey));
            new PrivateKey { RSA = serverKey }.Save(Path.ChangeExtension(mCertificateFile, ".pvk"));
            X509StoreManager.NewCurrentUser.TrustedRoot.Import(mCa);
            mListener.Prefixes.Add($"https://localhost:{mPort}/");
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            mPlugin.Dispose();
            mListener.Close();
            X509StoreManager.NewCurrentUser.TrustedRoot.Remove(mCa);
            File.Delete(mCertificateFile);
            File.Delete(Path.ChangeExtension(mCertificateFile, ".pvk"));
            mAccess.Dispose();
        }

        [Fact]
        public void U4_PostsHeartbeatCurveAndUsageData_AndLogsInAgainAfter401()
        {
            mInstrument.StartSession();
            mInstrument.StartRun("Purification", false);
            mInstrument.AddCurvePoints(7, 1f, 2f, 3f);
            mInstrument.SetValue(1, 1.5f);
            mInstrument.RaiseAlert(AlertKind.Alert, 1, "Air sensor", false);
            mInstrument.Connect("alice", "PC-17", "Connected");
            WriteSettings("AKTA pure 25", true);

            mPlugin.Initialize();

            string instrument = "/rest/INSTRUMENT/2954321";
            Assert.True(SpinWait.SpinUntil(() => Posted(instrument + "/USAGEDATA").Any() && Posted(instrument + "/RUNCURVE").Any() && Posted(instrument).Any(), 200000), string.Join("\n", mServer.LogLines.Concat(Requests().Select(r => string.Join(" ", r.Take(2))))));
            Assert.DoesNotContain(mServer.LogLines, l => l.Contains("Failed to generate"));
            JObject heartbeat = JObject.Parse(Posted(instrument).Last());
            Assert.Equal(new[] { "AKTA pure 25", "ÄKTA fläkt 5", "AKTA flakt 5", "Lab 2", "Chromatography" }, new[] { "name", "type", "image", "location", "group" }.Select(k => (string)heartbeat[k]));
            Assert.Equal(new[] { "State", "Runtime" }, heartbeat["systemStates"].Select(s => (string)s["key"]));
            Assert.Equal("Purification", (string)heartbeat["systemMethodInfo"][0]["value"]);
            Assert.Contains("alice PC-17", heartbeat["users"].Select(u => $"{u["name"]} {u["client"]}"));
            Assert.Equal("Air sensor", (string)Assert.Single(heartbeat["alerts"])["message"]);
            Assert.Equal("Flow 1.50 ml/min", string.Join(" ", heartbeat["runData"].Select(r => $"{r["key"]} {r["value"]} {r["unit"]}")));
            JToken curve = Assert.Single(JArray.Parse(Posted(instrument + "/RUNCURVE").Last()));
            Assert.Equal(new[] { "UV", "ml", "mAU" }, new[] { "name", "unitX", "unitY" }.Select(k => (string)curve[k]));
            Assert.Equal(new[] { 1f, 2f, 3f }, curve["coords"].Select(c => (float)c["y"]));
            JObject usage = JObject.Parse(Posted(instrument + "/USAGEDATA").Last());
            Assert.Equal("2954321", (string)usage["instrumentId"]);
            Assert.NotEmpty(usage["shortTerm"]);

            // the gateway drops the session: posts are refused until the extension logs in again
            string[] last = Requests().Last();
            string session = last[1];
            mAccess.KillSession(session, last[3]);
            int refused = Requests().Count;
            Assert.True(SpinWait.SpinUntil(() => Requests().Skip(refused).Any(r => r[0] == instrument && r[1] != session && r[2] != null), 100000));
            Assert.Contains(Requests().Skip(refused), r => r[0] == instrument && r[2] == null);
            Assert.Contains(mServer.LogLines, l => l.Contains("Reconnecting to My Instruments dashboard"));
        }

        [Theory]
        [InlineData("AKTA pure 25", false, "Configuration for Dashboard Extension indicates that it shall not be enabled: AKTA pure 25")]
        [InlineData("AKTA avant 25", true, "No configuration found for Dashboard Extension matching instrument: AKTA pure 25")]
        public void WithoutAnEnabledConfigurationOfItsSystemNothingIsSent(string configuredSystem, bool enabled, string reason)
        {
            WriteSettings(configuredSystem, enabled);

            mPlugin.Initialize();

            Assert.True(SpinWait.SpinUntil(() => mServer.LogLines.Any(l => l.Contains("Warning") && l.EndsWith("Dashboard Extension not initialized. Reason: " + reason)), 20000));
            Assert.Empty(Requests());
        }

        #region Helpers

        /// <summary>The dashboard settings as 007's dialog stores them, for one system.</summary>
        private void WriteSettings(string systemName, bool enabled)
        {
            mServer.SetUserSetting("LSDashboard", "LSDashboardAdministrator", JsonConvert.SerializeObject(new
            {
                instruments = new[]
                {
                    new { name = systemName, group = "Chromatography", location = "Lab 2", curves = "1", rundata = "1", heartbeatInterval = 1, curveDataInterval = 1, usageDataInterval = 1, maxCurveCoordinates = 500, isCurveTimeUnit = false, isEnabled = enabled }
                },
                global = new { address = "localhost", port = mPort, uid = "dashboard", pwd = "Secret12x" }
            }));
        }

        private static X509CertificateBuilder Builder(string subject, RSA key)
        {
            return new X509CertificateBuilder(3)
            {
                SerialNumber = Guid.NewGuid().ToByteArray(), IssuerName = "CN=UNICORN Tests CA", SubjectName = subject, Hash = "SHA256",
                NotBefore = DateTime.UtcNow.AddDays(-1), NotAfter = DateTime.UtcNow.AddDays(1), SubjectPublicKey = key
            };
        }

        /// <summary>The posts to a path that the listener took (with a valid session), as their JSON.</summary>
        private IEnumerable<string> Posted(string path) => Requests().Where(r => r[0] == path && r[2] != null).Select(r => r[2]);

        /// <summary>The posts so far: path, session header, body (null when refused for its session) and client address.</summary>
        private List<string[]> Requests()
        {
            lock (mRequests) return mRequests.ToList();
        }

        /// <summary>Logs in with the security library's HTTP server support and takes posts of a valid session.</summary>
        private void Serve()
        {
            var serverSupport = new HttpServerSupport(mAccess);
            while (true)
            {
                HttpListenerContext context;
                try { context = mListener.GetContext(); } catch (Exception) { return; }

                var headers = context.Request.Headers.AllKeys.ToDictionary(k => k, k => (IEnumerable<string>)context.Request.Headers.GetValues(k));
                var request = new Nancy.Request(headers, context.Request.RemoteEndPoint.Address.ToString());
                string path = context.Request.Url.AbsolutePath;
                object result = "OK";
                if (path.Equals("/rest/getdigest", StringComparison.OrdinalIgnoreCase))
                {
                    result = serverSupport.GetDigestRequest(request);
                }
                else if (path.Equals("/rest/authenticate", StringComparison.OrdinalIgnoreCase))
                {
                    result = serverSupport.GetAuthenticateRequest(request);
                }
                else
                {
                    bool valid = serverSupport.ValidateRequest(request, "system", "dashboard");
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (mRequests) mRequests.Add(new[] { path, context.Request.Headers[Session.SESSION_ID_HEADER], valid ? body : null, request.UserHostAddress });
                    result = valid ? result : Nancy.HttpStatusCode.Unauthorized;
                }

                if (result is Nancy.HttpStatusCode code)
                    context.Response.StatusCode = (int)code;
                else
                    using (var writer = new StreamWriter(context.Response.OutputStream)) writer.Write((string)result);
                context.Response.Close();
            }
        }

        #endregion
    }
}
