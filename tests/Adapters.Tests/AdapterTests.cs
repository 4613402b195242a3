/*
 * Runs the DataLinkAdapter and the CADashboard inside a gateway started by the shared Deployment
 * fixture and drives them over HTTPS on their two ports. Each test starts its own gateway, waits
 * until both ports listen, then logs in with a role and checks what comes back. Instruments are
 * posted to the DataLinkAdapter, either over REST or through its published API, and read back from
 * the dashboard. Other tests cover the dashboard's static files and headers, the cert.der chain
 * choice, refused requests, rate limiting, cleanup and a port that is already taken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Certificate.Tests;
using GatewayCore.Tests;
using Mimera.Certificate.CertificateUtilities;
using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Gateway;
using Newtonsoft.Json.Linq;
using Xunit;
using static Adapters.Tests.Deployment;

namespace Adapters.Tests
{
    /// <summary>A1 DataLinkAdapter and A2 CADashboard in the real gateway, behind the plug-in check, over HTTPS.</summary>
    public class AdapterTests : IClassFixture<Deployment>
    {
        /// <summary>
        /// Shared by every test in the class, so each test sets the options it needs in its own
        /// Start call.
        /// </summary>
        private readonly Deployment mDeployment;

        public AdapterTests(Deployment deployment)
        {
            mDeployment = deployment;
        }

        private string DataLink => $"https://localhost:{mDeployment.DataLinkPort}/";

        private string Dashboard => $"https://localhost:{mDeployment.DashboardPort}/";

        private static string Instrument(string id, string remoteControl) =>
            $@"{{""id"":""{id}"",""name"":""AKTA pure {id}"",""type"":""AKTA pure"",""location"":""Lab 2"",""heartbeat"":""2026-12-10T12:00:00Z"",""group"":""Purification"",
""alerts"":[{{""timeStamp"":""2026-12-10T11:59:00Z"",""type"":""Error"",""message"":""Air in sample""}}],""systemStates"":[{{""key"":""Run state"",""value"":""Running""}}],
""users"":[{{""name"":""alice"",""role"":""Operator"",""client"":""PC-17""}}],""systemMethodInfo"":[{{""key"":""Method running"",""value"":""Purification""}}],
""runData"":[{{""key"":""Column volume"",""value"":""4.7"",""unit"":""ml""}}],""remoteControl"":""{remoteControl}""}}";

        /// <summary>
        /// Checks the status first, so a refused request fails as a status mismatch rather than as
        /// a JSON parse error.
        /// </summary>
        private static JToken Json((HttpStatusCode Status, byte[] Body, WebHeaderCollection Headers) answer)
        {
            Assert.Equal(HttpStatusCode.OK, answer.Status);
            return JToken.Parse(Text(answer.Body));
        }

        [Fact]
        public void A1_A2_PostedInstrumentRunCurveAndUsageReachTheDashboardByPrivilege()
        {
            // Passing typeof(Client) adds the Client test plug-in, whose instance records each
            // post the DataLinkAdapter forwards.
            using (var gateway = mDeployment.Start(more: typeof(Client)))
            {
                Assert.True(Listening(mDeployment.DataLinkPort) && Listening(mDeployment.DashboardPort));
                var system = Login(mDeployment.DataLinkPort, "unicorn", "Unicorn#2024");
                const string curve = @"[{""id"":""A1"",""name"":""UV"",""unitX"":""ml"",""unitY"":""mAU"",""coords"":[{""x"":0,""y"":1.5},{""x"":1,""y"":2.5}]}]";
                const string usage = @"{""instrumentId"":""A1"",""accumulated"":{""runTime"":5,""idleTime"":2,""offlineTime"":1},""shortTerm"":[],""longTerm"":[]}";
                Assert.Equal("OK", Text(Send("POST", DataLink + "rest/INSTRUMENT/A1", Instrument("A1", "vnc://pc-17"), system).Body));
                Assert.Equal("OK", Text(Send("POST", DataLink + "rest/INSTRUMENT/A1/RUNCURVE", curve, system).Body));
                // The path is in lower case here and upper case above; all three posts are
                // expected to answer "OK".
                Assert.Equal("OK", Text(Send("POST", DataLink + "rest/instrument/A1/usagedata", usage, system).Body));
                // Each forward is recorded as a lower-case command name, a space and the posted
                // body unchanged, in the order of the posts.
                Assert.Equal(new[] { "updateinstrument " + Instrument("A1", "vnc://pc-17"), "updateinstrumentcurvedata " + curve, "updateinstrumentusagedata " + usage }, TestAdapter.Instances["Client"].Posts);

                var control = Login(mDeployment.DashboardPort, "operator", "Operator#2024");
                // The operator's privilege comes back as the text "True"; the viewer's, below, as
                // "False".
                Assert.Equal("True", Text(Send("GET", Dashboard + "rest/PRIVILEGE", session: control).Body));
                // The elevated value goes with each dashboard request; the operator sends "TRUE"
                // to get the full view, including remoteControl.
                var all = Json(Send("GET", Dashboard + "rest/ALLINSTRUMENTS", session: control, elevated: "TRUE"));
                Assert.Equal("AKTA pure A1", (string)all["A1"]["name"]);
                var instrument = Json(Send("GET", Dashboard + "rest/INSTRUMENT/A1", session: control, elevated: "TRUE"));
                Assert.Equal("vnc://pc-17", (string)instrument["remoteControl"]);
                // Both posted extensions are expected to be listed on the instrument, curve before
                // usage.
                Assert.Equal(new[] { "curve", "usage" }, instrument["extensions"].Select(e => (string)e["key"]));
                Assert.Equal("4.7", (string)Json(Send("GET", Dashboard + "rest/INSTRUMENT/A1/RUNDATA", session: control, elevated: "TRUE"))[0]["value"]);
                Assert.Equal(2.5, (double)Json(Send("GET", Dashboard + "rest/INSTRUMENT/A1/RUNCURVE", session: control, elevated: "TRUE"))[0]["coords"][1]["y"]);
                Assert.Equal("Air in sample", (string)Json(Send("GET", Dashboard + "rest/INSTRUMENT/A1/ALERTS", session: control, elevated: "TRUE"))[0]["message"]);
                Assert.Equal(5, (double)Json(Send("GET", Dashboard + "rest/INSTRUMENT/A1/USAGEDATA", session: control, elevated: "TRUE"))["accumulated"]["runTime"]);

                // A view user sees the instrument without its remote control, after the first post and after an update.
                var view = Login(mDeployment.DashboardPort, "viewer", "Viewer#2024");
                Assert.Equal("False", Text(Send("GET", Dashboard + "rest/PRIVILEGE", session: view).Body));
                // The viewer gets the instrument with remoteControl as an empty string, not with
                // the field left out.
                Assert.Equal("", (string)Json(Send("GET", Dashboard + "rest/INSTRUMENT/A1", session: view, elevated: "FALSE"))["remoteControl"]);
                // Reposting with a new remote control checks that the update is also blanked for
                // the viewer, while the operator sees the new value.
                Send("POST", DataLink + "rest/INSTRUMENT/A1", Instrument("A1", "vnc://pc-18"), system);
                Assert.Equal("", (string)Json(Send("GET", Dashboard + "rest/ALLINSTRUMENTS", session: view, elevated: "FALSE"))["A1"]["remoteControl"]);
                Assert.Equal("vnc://pc-18", (string)Json(Send("GET", Dashboard + "rest/INSTRUMENT/A1", session: control, elevated: "TRUE"))["remoteControl"]);
                // A viewer asking for the elevated view is refused with 401, not given the reduced
                // view.
                Assert.Equal(HttpStatusCode.Unauthorized, Send("GET", Dashboard + "rest/INSTRUMENT/A1", session: view, elevated: "TRUE").Status);

                // What another plug-in posts to the DataLinkAdapter's published API goes the same way.
                var dataLink = BehindTheCheck.Api<IGatewayClient>("GatewayClientAPIFactory").GetAdapters(new List<string> { "SendDashboardInfo" }).Single();
                ((IGatewayAccess)dataLink.GetPublishedApi().Single()).Post(Instrument("A2", ""), "updateinstrument");
                Assert.Equal("AKTA pure A2", (string)Json(Send("GET", Dashboard + "rest/INSTRUMENT/A2", session: view, elevated: "FALSE"))["name"]);
                Assert.Equal("updateinstrument " + Instrument("A2", ""), TestAdapter.Instances["Client"].Posts.Last());
                ((IGatewayAccess)dataLink.GetPublishedApi().Single()).Post(usage.Replace("A1", "A2"));
                Assert.Equal(5, (double)Json(Send("GET", Dashboard + "rest/INSTRUMENT/A2/USAGEDATA", session: view, elevated: "FALSE"))["accumulated"]["runTime"]);
            }
        }

        [Fact]
        public void A2_DashboardServesItsPagesFilesAndSecurityHeaders()
        {
            using (var gateway = mDeployment.Start())
            {
                Assert.True(Listening(mDeployment.DataLinkPort) && Listening(mDeployment.DashboardPort));
                var login = Send("GET", Dashboard);
                Assert.Contains("/js/login.js", Text(login.Body));
                Assert.Equal("deny", login.Headers["X-Frame-Options"]);
                Assert.StartsWith("default-src 'none'", login.Headers["Content-Security-Policy"]);
                Assert.Contains("id=\"instruments\"", Text(Send("GET", Dashboard + "APP").Body));
                Assert.Contains("/cert.der", Text(Send("GET", Dashboard + "about").Body));
                Assert.StartsWith("%PDF", Text(Send("GET", Dashboard + "help").Body));
                Assert.Equal("CADashboard", (string)Json(Send("GET", Dashboard + "version.json"))["name"]);
                // cert.der must be the fixture's CA certificate byte for byte.
                Assert.Equal(mDeployment.Ca.RawData, Send("GET", Dashboard + "cert.der").Body);
                var script = Send("GET", Dashboard + "lib/rest.js");
                Assert.Contains("GETDIGEST", Text(script.Body));
                // Scripts under lib are served with a one-year immutable cache header.
                Assert.Equal("max-age=31536000, immutable", script.Headers["Cache-Control"]);
                Assert.Equal(HttpStatusCode.NotFound, Send("GET", Dashboard + "nothing/here").Status);
                // The DataLinkAdapter's root page is expected to describe its POST route.
                Assert.Contains("POST /rest/INSTRUMENT/{id}", Text(Send("GET", DataLink).Body));
            }
        }

        [Fact]
        public void A2_CertDerIsTheRootCaWhenTheServerCertificateHasAnIntermediate()
        {
            // Issues a 2048-bit certificate valid for one year, named and addressed by the given
            // name, signed by the issuer.
            X509Certificate2 Issue(X509Certificate2 issuer, string name) => CertificateUtils.IssueCertificate(issuer, new CertificateInput
            {
                Strength = 2048, ValidYears = 1, FriendlyName = name, Subject = "CN=" + name, PrivateKeyPassword = "secret",
                SubjectAlternativeNames = new List<string> { name }, SubjectAlternativeIps = new List<string>(),
            });
            var intermediate = Issue(mDeployment.Ca, "Adapters Test Intermediate");
            var server = Issue(intermediate, "localhost");
            // The cert.der that the dashboard serves is this file in the deployment folder.
            var file = Path.Combine(mDeployment.Folder, "CADashboardView", "cert.der");
            try
            {
                // The intermediate goes into the LocalMachine CA store and the server certificate
                // into LocalMachine My, so the chain resolves from the stores.
                CertificateUtils.StoreCertificate(intermediate, StoreName.CertificateAuthority, StoreLocation.LocalMachine, false);
                CertificateUtils.StoreCertificate(server, StoreName.My, StoreLocation.LocalMachine, false);
                // Deleting the file first means the wait below only succeeds once the dashboard
                // has written it again.
                File.Delete(file);
                using (var gateway = mDeployment.Start(new Dictionary<string, string> { ["CertFingerprint"] = server.Thumbprint }))
                {
                    // With server, then intermediate, then root, the file must hold the root CA,
                    // not the intermediate that issued the server certificate.
                    Assert.True(Gateway.WaitFor(() => File.Exists(file) && File.ReadAllBytes(file).SequenceEqual(mDeployment.Ca.RawData)));
                }
            }
            finally
            {
                // Both certificates are removed even when the test fails, so later tests do not
                // see an extra chain in the machine stores.
                CertificateUtils.RemoveCertificateFromStore(server.Thumbprint, StoreName.My, StoreLocation.LocalMachine);
                CertificateUtils.RemoveCertificateFromStore(intermediate.Thumbprint, StoreName.CertificateAuthority, StoreLocation.LocalMachine);
            }
        }

        [Fact]
        public void LoginsAndRequestsAreRefusedForBadCredentialsWrongRoleNoSessionAndUnknownInstruments()
        {
            using (var gateway = mDeployment.Start())
            {
                Assert.True(Listening(mDeployment.DataLinkPort) && Listening(mDeployment.DashboardPort));
                // A bad password makes Login throw a WebException whose response carries 401.
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)Assert.Throws<WebException>(() => Login(mDeployment.DataLinkPort, "unicorn", "guess")).Response).StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)Assert.Throws<WebException>(() => Login(mDeployment.DashboardPort, "nobody", "Viewer#2024")).Response).StatusCode);
                var reader = Login(mDeployment.DataLinkPort, "reader", "Reader#2024");
                // The reader account logs in but may not post instruments; a post with no session,
                // next, is refused as well.
                Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", DataLink + "rest/INSTRUMENT/R1", Instrument("R1", ""), reader).Status);
                Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", DataLink + "rest/INSTRUMENT/R1", Instrument("R1", "")).Status);
                Assert.Equal(HttpStatusCode.Unauthorized, Send("GET", Dashboard + "rest/ALLINSTRUMENTS", elevated: "FALSE").Status);
                var view = Login(mDeployment.DashboardPort, "viewer", "Viewer#2024");
                // An unknown instrument id is expected to answer 500, not 404.
                Assert.Equal(HttpStatusCode.InternalServerError, Send("GET", Dashboard + "rest/INSTRUMENT/unknown", session: view, elevated: "FALSE").Status);
            }
        }

        [Fact]
        public void TooManyRequestsFromOneClientGet429()
        {
            // Only the DataLinkAdapter gets the MaxRequests limit of 2 in this gateway.
            using (var gateway = mDeployment.Start(dataLink: new Dictionary<string, string> { ["MaxRequests"] = "2" }))
            {
                Assert.True(Listening(mDeployment.DataLinkPort));
                // Four GETs from one client: the first three are expected to get 200 and the
                // fourth 429.
                Assert.Equal(new[] { 200, 200, 200, 429 }, Enumerable.Range(0, 4).Select(i => (int)Send("GET", DataLink).Status).ToArray());
            }
        }

        [Fact]
        public void CleanupRemovesInstrumentsNotUpdatedForCleanupDelayDays()
        {
            // The first gateway, with a 7-day delay, keeps the freshly posted C1.
            using (var gateway = mDeployment.Start(new Dictionary<string, string> { ["EnableCleanup"] = "true", ["CleanupDelay"] = "7" }))
            {
                Assert.True(Listening(mDeployment.DataLinkPort) && Listening(mDeployment.DashboardPort));
                Send("POST", DataLink + "rest/INSTRUMENT/C1", Instrument("C1", ""), Login(mDeployment.DataLinkPort, "unicorn", "Unicorn#2024"));
                Assert.NotNull(Json(Send("GET", Dashboard + "rest/ALLINSTRUMENTS", session: Login(mDeployment.DashboardPort, "viewer", "Viewer#2024"), elevated: "FALSE"))["C1"]);
            }
            // The second gateway starts with a delay of 0 days, so C1, posted by the first
            // gateway, is expected to disappear from the list.
            using (var gateway = mDeployment.Start(new Dictionary<string, string> { ["EnableCleanup"] = "true", ["CleanupDelay"] = "0" }))
            {
                Assert.True(Listening(mDeployment.DashboardPort));
                var view = Login(mDeployment.DashboardPort, "viewer", "Viewer#2024");
                // Waits instead of checking once, since the removal is not expected before the
                // first request.
                Assert.True(Gateway.WaitFor(() => Json(Send("GET", Dashboard + "rest/ALLINSTRUMENTS", session: view, elevated: "FALSE"))["C1"] == null));
            }
        }

        [Fact]
        public void DashboardOnATakenPortFailsAndSaysWhichPort()
        {
            // Holding a free loopback port open with this listener makes the dashboard's attempt
            // to listen on it fail.
            var taken = new System.Net.Sockets.TcpListener(IPAddress.Loopback, Security.Tests.Ports.Free());
            taken.Start();
            try
            {
                // Reads back the port number the listener actually bound.
                int port = ((IPEndPoint)taken.LocalEndpoint).Port;
                using (var gateway = mDeployment.Start(new Dictionary<string, string> { ["PortNumber"] = port.ToString() }))
                {
                    var dashboard = BehindTheCheck.Api<IGatewayDataSource>("GatewayDataSourceAPIFactory").GetAdapters(new List<string> { "ShowDashboardInfo" }).Single();
                    // The adapter is expected to end in FatalError and to name the port in its
                    // error text.
                    Assert.True(Gateway.WaitFor(() => dashboard.State == AdapterState.FatalError));
                    Assert.Contains($"check if port:{port} is free to use", dashboard.ErrorInfo);
                }
            }
            finally
            {
                // Frees the port even when the assertions fail.
                taken.Stop();
            }
        }
    }
}
