/*
 * Runs the dashboard plug-in against a simulated instrument and a real gateway, and checks what
 * reaches the dashboard. Each test builds a fresh instrument server and plug-in, and Dispose ends
 * the plug-in. The constructor publishes the instrument and places the 7.8 host executable beside
 * the test host. It then initializes the Extended API extension, which the plug-in uses to read
 * the instrument. WriteSettings must run before the plug-in's Initialize, because the settings
 * decide whether the plug-in starts at all and where it sends data. The happy path polls the
 * dashboard until curve and usage data show up there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Adapters.Tests;
using GatewayCore.Tests;
using InstrumentSimulation;
using Mimera.UNICORN.Extensions.UNICORNExtendedAPIExtension;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Adapters.Tests.Deployment;

namespace UNICORN.Tests
{
    /// <summary>
    /// The dashboard extension beside the Extended API extension (UNICORNExtendedAPIExtension) on a simulated instrument, posting to the real
    /// DataLinkAdapter in the real gateway behind the plug-in check (as the adapter tests start it); what it posts is read back
    /// from CADashboard. The adapters' certificate is issued by the adapter tests' test CA, which Mono trusts for the run.
    /// </summary>
    public class DashboardExtensionTests : IClassFixture<Deployment>, IDisposable
    {
        /// <summary>
        /// The serial number is the key of the dashboard's REST lookup in U4. The configuration
        /// name, umlauts included, is expected back as the instrument's "type".
        /// </summary>
        private readonly SimulatedInstrument mInstrument = new SimulatedInstrument("AKTA pure 25") { SerialNumber = "2954321", ConfigurationName = "ÄKTA fläkt 5", HasVID = true };
        private readonly InstrumentServer mServer;
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own plug-in, and
        /// Dispose below ends it.
        /// </summary>
        private readonly DashboardExtension.DashboardExtension mPlugin = new DashboardExtension.DashboardExtension();
        private readonly Deployment mDeployment;

        public DashboardExtensionTests(Deployment deployment)
        {
            mDeployment = deployment;
            // the extension's blocking posts and the adapters' listeners share this process's thread pool
            ThreadPool.SetMinThreads(32, 32);
            // Curve 7 and data 1 are the definitions U4 later expects in runCurve and runData. The
            // curve's unit and decimals shape what the dashboard shows.
            mInstrument.Curves.Add(new CurveDefinition { Id = 7, CurveNo = 1, Name = "UV", Unit = "mAU", Decimals = 3 });
            mInstrument.Data.Add(new DataDefinition { Id = 1, Name = "Flow", Unit = "ml/min", Decimals = 2 });
            mServer = new InstrumentServer(new Version(7, 8), mInstrument);
            mServer.Publish();
            // The host executable of the chosen version must be in place before the extension
            // initializes, because the extension picks the Extended API build from it. The
            // dashboard plug-in then reads the instrument through that API.
            ExtendedApiTests.WriteInstrumentServer("7.8.0.0");
            new UNICORNExtendedAPIExtension().Initialize();
        }

        public void Dispose() => mPlugin.Dispose();

        [Fact]
        public void U4_PostsHeartbeatCurveAndUsageDataToTheGateway_AndLogsInAgainAfter401()
        {
            // The session, the run, the curve points, the value, the alert and the client
            // connection are all set before the gateway starts. This way the first posts already
            // carry every section that the assertions below read.
            mInstrument.StartSession();
            mInstrument.StartRun("Purification", false);
            mInstrument.AddCurvePoints(7, 1f, 2f, 3f);
            mInstrument.SetValue(1, 1.5f);
            mInstrument.RaiseAlert(AlertKind.Alert, 1, "Air sensor", false);
            mInstrument.Connect("alice", "PC-17", "Connected");

            // the DataLinkAdapter drops a session idle for 10 s: the one the extension opens at its start is gone by its first posts, 60 s later
            using (mDeployment.Start(dataLink: new Dictionary<string, string> { ["SessionLifeTime"] = "10" }))
            {
                Assert.True(Listening(mDeployment.DataLinkPort) && Listening(mDeployment.DashboardPort));
                WriteSettings("AKTA pure 25", true);

                // Initialize runs after WriteSettings, because the plug-in decides from those
                // settings whether to start and which gateway to post to.
                mPlugin.Initialize();

                // A separate dashboard login, used only to read back what the extension posted.
                var control = Login(mDeployment.DashboardPort, "operator", "Operator#2024");
                JObject instrument = null;
                // Polls once per second for up to 200 s until both runCurve and usageData hold
                // values. If that never happens, the server's log lines become the failure
                // message.
                Assert.True(Gateway.WaitFor(() =>
                {
                    Thread.Sleep(1000);
                    var answer = Send("GET", $"https://localhost:{mDeployment.DashboardPort}/rest/INSTRUMENT/2954321", session: control, elevated: "TRUE");
                    instrument = answer.Status == HttpStatusCode.OK ? JObject.Parse(Text(answer.Body)) : null;
                    return instrument?["runCurve"]?.HasValues == true && instrument["usageData"]?.HasValues == true;
                }, 200000), string.Join("\n", mServer.LogLines));
                // This line shows the 401 path was taken: the 10 s session lifetime expired the
                // extension's first session, so it had to log in again instead of failing.
                Assert.Contains(mServer.LogLines, l => l.Contains("Reconnecting to My Instruments dashboard"));
                Assert.DoesNotContain(mServer.LogLines, l => l.Contains("Failed to generate"));
                // Name comes from the system name and type from the configuration name. The image
                // is expected without the umlauts. Location and group come from WriteSettings.
                Assert.Equal(new[] { "AKTA pure 25", "ÄKTA fläkt 5", "AKTA flakt 5", "Lab 2", "Chromatography" }, new[] { "name", "type", "image", "location", "group" }.Select(k => (string)instrument[k]));
                Assert.Equal(new[] { "State", "Runtime" }, instrument["systemStates"].Select(s => (string)s["key"]));
                Assert.Equal("Purification", (string)instrument["systemMethodInfo"][0]["value"]);
                Assert.Contains("alice PC-17", instrument["users"].Select(u => $"{u["name"]} {u["client"]}"));
                Assert.Equal("Air sensor", (string)Assert.Single(instrument["alerts"])["message"]);
                // "1.50" shows the value of 1.5 formatted with the data definition's two decimals.
                Assert.Equal("Flow 1.50 ml/min", string.Join(" ", instrument["runData"].Select(r => $"{r["key"]} {r["value"]} {r["unit"]}")));
                JToken curve = Assert.Single(instrument["runCurve"]);
                Assert.Equal(new[] { "UV", "ml", "mAU" }, new[] { "name", "unitX", "unitY" }.Select(k => (string)curve[k]));
                // Only the y values are compared; the x values are not asserted here.
                Assert.Equal(new[] { 1f, 2f, 3f }, curve["coords"].Select(c => (float)c["y"]));
                Assert.Equal("2954321", (string)instrument["usageData"]["instrumentId"]);
                Assert.NotEmpty(instrument["usageData"]["shortTerm"]);
            }
        }

        [Theory]
        [InlineData("AKTA pure 25", false, "Configuration for Dashboard Extension indicates that it shall not be enabled: AKTA pure 25")]
        [InlineData("AKTA avant 25", true, "No configuration found for Dashboard Extension matching instrument: AKTA pure 25")]
        public void WithoutAnEnabledConfigurationOfItsSystemNothingIsSent(string configuredSystem, bool enabled, string reason)
        {
            // Both cases must end in the same warning: one where the configuration names this
            // system but disables it, and one where it is enabled but names another system.
            WriteSettings(configuredSystem, enabled);

            mPlugin.Initialize();

            // The reason is logged asynchronously, so the log is polled for up to 20 s.
            Assert.True(SpinWait.SpinUntil(() => mServer.LogLines.Any(l => l.Contains("Warning") && l.EndsWith("Dashboard Extension not initialized. Reason: " + reason)), 20000));
        }

        [Fact]
        public void DisposedWhileNoGatewayAnswers_ItsInitializationEnds()
        {
            // No gateway is started in this test, so every connect attempt fails.
            WriteSettings("AKTA pure 25", true);
            mPlugin.Initialize();
            Assert.True(SpinWait.SpinUntil(() => mServer.LogLines.Any(l => l.Contains("Unable to connect to the My Instruments dashboard.")), 20000));
            Thread.Sleep(1000); // by now it waits for the connect that its 60 s timer retries

            // Dispose must stop the pending initialization rather than leave it waiting for the
            // next retry.
            mPlugin.Dispose();

            // The "not initialized" line confirms within 5 s that initialization ended.
            Assert.True(SpinWait.SpinUntil(() => mServer.LogLines.Any(l => l.Contains("Dashboard Extension not initialized. Reason: ")), 5000));
        }

        [Theory]
        [InlineData("ÄKTA pure 25", "Pure")]
        [InlineData("ÄKTA avant 150", "Avant")]
        public void ASystemTypeWrittenWithItsUmlautGetsItsImage(string type, string image)
        {
            // GetImage is private and static, so it is reached by reflection. A type written with
            // the umlaut still maps to its family image.
            Assert.Equal(image, typeof(DashboardExtension.DashboardExtension).GetMethod("GetImage", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { type }));
        }

        #region Helpers

        /// <summary>The dashboard settings as DashboardConfigurationExtension's dialog stores them, for one system.</summary>
        private void WriteSettings(string systemName, bool enabled)
        {
            // The settings are stored as JSON under this user setting. There is one instrument
            // entry, and the global section points at the DataLinkPort with the extension's login.
            mServer.SetUserSetting("LSDashboard", "LSDashboardAdministrator", JsonConvert.SerializeObject(new
            {
                instruments = new[]
                {
                    new { name = systemName, group = "Chromatography", location = "Lab 2", curves = "1", rundata = "1", heartbeatInterval = 1, curveDataInterval = 1, usageDataInterval = 1, maxCurveCoordinates = 500, isCurveTimeUnit = false, isEnabled = enabled }
                },
                global = new { address = "localhost", port = mDeployment.DataLinkPort, uid = "unicorn", pwd = "Unicorn#2024" }
            }));
        }

        #endregion
    }
}
