/*
 * Loads the Extended API through its extension on simulated hosts of two versions and checks what
 * the API answers from a simulated instrument. Each test places the host executable of a version
 * beside the test host, initializes the extension, and takes the API from the factory the
 * extension registers. The constructor defines the curves and data and publishes the instrument
 * server before any test loads the API. State set on the instrument, before or after loading, must
 * show up in the API's answers. Tests cover build selection, alert mapping, unit conversion,
 * utilization booking, audit reading, run data formatting and trend curve points.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using InstrumentSimulation;
using Mimera.UNICORN.Extensions.UNICORNExtendedAPIExtension;
using UNICORNExtendedAPI;
using Xunit;

namespace UNICORN.Tests
{
    /// <summary>
    /// The Extended API as UNICORN gets it: the extension (UNICORNExtendedAPIExtension) picks the build for the version of
    /// "UNICORN Instrument Server.exe" beside the host, registers its factory, and the API answers from the simulated instrument.
    /// </summary>
    public class ExtendedApiTests
    {
        /// <summary>
        /// The serial number and configuration name are what the API's system information must
        /// return.
        /// </summary>
        private readonly SimulatedInstrument mInstrument = new SimulatedInstrument("System 1") { SerialNumber = "SN-1", ConfigurationName = "AKTA pure 25 L" };
        private readonly InstrumentServer mServer;

        public ExtendedApiTests()
        {
            // The ScanInterval of 6 comes back as DataFrequency 6.0 and spaces curve points 0.1
            // min apart in the trend test.
            mInstrument.Curves.Add(new CurveDefinition { Id = 7, CurveNo = 1, Name = "UV", Unit = "mAU", Decimals = 3, ScanInterval = 6f });
            // A non-analog curve. The trend test expects no curve data for it.
            mInstrument.Curves.Add(new CurveDefinition { Id = 8, CurveNo = 2, Name = "Fractions", IsAnalog = false });
            mInstrument.Data.Add(new DataDefinition { Id = 1, Name = "Flow", Unit = "ml/min", Decimals = 2 });
            // The Texts table turns the numeric value 1 into "Inject" in the run data.
            mInstrument.Data.Add(new DataDefinition { Id = 2, Name = "Valve", Texts = new[] { "Load", "Inject" } });
            // A picture datum. Its value is expected as the raw float rather than as formatted
            // text.
            mInstrument.Data.Add(new DataDefinition { Id = 3, Name = "Pressure", Unit = "MPa", Decimals = 3, IsPicture = true });
            mServer = new InstrumentServer(new Version(7, 8), mInstrument);
            mServer.Publish();
        }

        #region Jobs

        /// <summary>
        /// The 7.8 host loads the build named UNICORNExtendedAPI_ImplMimera.
        /// </summary>
        [Fact]
        public void U1_MimeraBuildAnswersFromTheInstrument()
        {
            mInstrument.StartRun("Purification", false);
            mInstrument.RaiseAlert(AlertKind.Alert, 1, "Air sensor", false);
            mInstrument.Connect("alice", "PC-17", "Connected");
            mServer.SetUserSetting("LSDashboard", "LSDashboardAdministrator", "{}");
            // The run, the alert and the connection are set before loading, so the first answers
            // already reflect them.
            IUNICORNExtendedAPI api = Load("7.8.0.0", "UNICORNExtendedAPI_ImplMimera");

            Assert.Equal("System 1", api.GetSystemName());
            Assert.Equal("SN-1", api.GetInstrumentInformation().SerialNumber);
            Assert.Equal(SystemRunState.Running, api.GetCurrentSystemStatus().SystemState);
            Assert.Equal("Purification", api.GetCurrentSystemStatus().MethodName);
            IAlert alert = Assert.Single(api.GetUnhandledAlerts());
            // This build reports an instrument alert of kind Alert as TypeOfAlert.Alarm.
            Assert.Equal(TypeOfAlert.Alarm, alert.Type);
            Assert.Contains(api.GetConnectedUsers(), c => c.UserName == "alice" && c.ClientName == "PC-17");
            Assert.Equal("{}", api.GetUserSettingValue("LSDashboard", "LSDashboardAdministrator", ApplicationTypeName.InstrumentServer));

            mInstrument.EndRun();
            mInstrument.AcknowledgeAlerts();
            // The run state and the alerts are expected to change at once. Database availability
            // is polled for up to 5 s, because its answer may lag the change.
            mServer.SetDatabaseAvailable(false);
            Assert.Equal(SystemRunState.Idle, api.GetCurrentSystemStatus().SystemState);
            Assert.Empty(api.GetUnhandledAlerts());
            Assert.True(SpinWait.SpinUntil(() => !api.IsDatabaseAvailable(), 5000));
        }

        /// <summary>
        /// The 7.5 host loads the build named UNICORNExtendedAPI_ImplWELVIVEX.
        /// </summary>
        [Fact]
        public void U2_WelvivexBuildAnswersFromTheInstrument()
        {
            mInstrument.StartRun("Wash", true);
            mInstrument.RaiseAlert(AlertKind.Error, 2, "Door open", false);
            mServer.SetUserSetting("LSDashboard", "LSDashboardAdministrator", "{}");
            IUNICORNExtendedAPI api = Load("7.5.0.0", "UNICORNExtendedAPI_ImplWELVIVEX");

            Assert.Equal("System 1", api.GetSystemName());
            Assert.Equal("Wash", api.GetCurrentSystemStatus().MethodName);
            // This build reports an alert of kind Error as TypeOfAlert.Message.
            Assert.Equal(TypeOfAlert.Message, Assert.Single(api.GetUnhandledAlerts()).Type);
            Assert.Equal("{}", api.GetUserSettingValue("LSDashboard", "LSDashboardAdministrator", ApplicationTypeName.InstrumentServer));
        }

        [Theory]
        [InlineData("7.5.0.0", "UNICORNExtendedAPI_ImplWELVIVEX")]
        [InlineData("7.8.0.0", "UNICORNExtendedAPI_ImplMimera")]
        public void U3_ExtensionRegistersTheBuildForTheHostVersion(string hostVersion, string build)
        {
            // The registered factory's assembly name identifies which build the extension chose
            // for the host version.
            WriteInstrumentServer(hostVersion);
            new UNICORNExtendedAPIExtension().Initialize();

            Assert.Equal(build, AbstractAPIFactory.UniqueInstance.GetAPIFactory("UNICORNExtendedAPIFactory").GetType().Assembly.GetName().Name);
        }

        #endregion

        #region Rules

        [Fact]
        public void ExtensionWithoutInstrumentServerFails()
        {
            // Without the host executable beside the test host, Initialize must throw
            // FileNotFoundException. Other tests copy the file back in Load before they need it.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UNICORN Instrument Server.exe"));

            Assert.Throws<FileNotFoundException>(() => new UNICORNExtendedAPIExtension().Initialize());
        }

        [Theory]
        [InlineData("7.8.0.0", "UNICORNExtendedAPI_ImplMimera")]
        [InlineData("7.5.0.0", "UNICORNExtendedAPI_ImplWELVIVEX")]
        public void AliveWhileTheInstrumentServiceFailsIsLogged(string hostVersion, string build)
        {
            Load(hostVersion, build);
            // With the instrument service unreachable, an Alive event must end in a logged message
            // rather than an exception. Both builds are checked.
            mInstrument.ServiceUnreachable = true;
            mInstrument.Raise("Alive", false);

            Assert.True(SpinWait.SpinUntil(() => mServer.LogLines.Any(l => l.Contains("The instrument service cannot be reached.")), 5000));
        }

        [Fact]
        public void UnitConversionOfKnownAndUnknownUnits()
        {
            Load("7.8.0.0", "UNICORNExtendedAPI_ImplMimera");
            // ConvertUnit is reached by reflection on the loaded build's assembly.
            MethodInfo convert = AbstractAPIFactory.UniqueInstance.GetAPIFactory("UNICORNExtendedAPIFactory").GetType().Assembly
                .GetType("UNICORNExtended.UnitConversion").GetMethod("ConvertUnit");
            float Convert(float value, string from, string to) => (float)convert.Invoke(null, new object[] { value, from, to });

            // 1.5 min is 90 s.
            Assert.Equal(90f, Convert(1.5f, "min", "sec"), 3);
            // 250 mbar is 25 kPa. The leading space and the upper-case "KPA" are accepted.
            Assert.Equal(25f, Convert(250f, " mbar", "KPA"), 3);
            // Both an unknown unit and a pair of units that cannot convert to each other throw.
            // Reflection wraps the exception in TargetInvocationException.
            Assert.Throws<TargetInvocationException>(() => Convert(1f, "furlong", "ml"));
            Assert.Throws<TargetInvocationException>(() => Convert(1f, "ml", "sec"));
        }

        [Fact]
        public void UtilizationSplitsRunsAtMidnightAndAddsUpMonths()
        {
            DateTime day = DateTime.Today.AddDays(-3);
            mInstrument.Audit("SystemSessionStarted", day.AddHours(8), "u");
            mInstrument.Audit("StartedMethodRun", day.AddHours(22), "u");
            mInstrument.Audit("EndedMethodRun", day.AddHours(26.5), "u");
            mInstrument.Audit("SystemSessionEnded", day.AddHours(30), "u");
            mInstrument.StartSession();
            IUNICORNExtendedAPI api = Load("7.8.0.0", "UNICORNExtendedAPI_ImplMimera");

            var daily = api.GetUtilizationData(day, day.AddDays(1), UtilizationType.Day);
            Assert.Equal(new[] { 7200.0, 9000.0 }, daily.Values.Select(u => u.Running));
            Assert.Equal(new[] { 50400.0, 12600.0 }, daily.Values.Select(u => u.Idle));
            Assert.Equal(new[] { 28800.0, 64800.0 }, daily.Values.Select(u => u.Offline));
            var monthly = api.GetUtilizationData(day, day.AddDays(1), UtilizationType.Month);
            // If both days fall in the same month, the month books 7200 + 9000 = 16200 s of
            // running. Otherwise each month keeps its own day's share.
            Assert.Equal(day.Month == day.AddDays(1).Month ? new[] { 16200.0 } : new[] { 7200.0, 9000.0 }, monthly.Values.Select(u => u.Running));
            Assert.Contains("<groupname>StartedMethodRun</groupname>", api.GetAuditTrailLog(day, day.AddDays(1)));
        }

        [Theory]
        [InlineData("7.8.0.0", "UNICORNExtendedAPI_ImplMimera")]
        [InlineData("7.5.0.0", "UNICORNExtendedAPI_ImplWELVIVEX")]
        public void AuditGroupNamesThatAreNoXmlNamesAreRead(string hostVersion, string build)
        {
            DateTime day = DateTime.Today.AddDays(-1);
            mInstrument.Audit("SystemSessionStarted", day.AddHours(8), "u");
            mInstrument.Audit("Column logbook", day.AddHours(9), "u");
            mInstrument.Audit("StartedMethodRun", day.AddHours(10), "u");
            mInstrument.Audit("EndedMethodRun", day.AddHours(12), "u");
            mInstrument.Audit("", day.AddHours(13), "u");
            mInstrument.Audit("SystemSessionEnded", day.AddHours(14), "u");
            mInstrument.StartSession();
            IUNICORNExtendedAPI api = Load(hostVersion, build);

            Assert.Equal(7200.0, api.GetUtilizationData(day, day, UtilizationType.Day)[day].Running);
            Assert.Contains("<groupname>Column logbook</groupname>", api.GetAuditTrailLog(day, day.AddDays(1)));
        }

        [Fact]
        public void LiveTimeInAStateIsBookedOnce()
        {
            mInstrument.StartSession();
            IUNICORNExtendedAPI api = Load("7.8.0.0", "UNICORNExtendedAPI_ImplMimera");
            // Asks for today's running seconds up to now, so live time in the current state is
            // included.
            double Running() => api.GetUtilizationData(DateTime.Today, DateTime.Now, UtilizationType.Day)[DateTime.Today].Running;

            mInstrument.SetState("Running");
            // Waits until the Running state is booked, then times the stay in that state.
            Assert.True(SpinWait.SpinUntil(() => Running() > 0, 5000));
            var spent = System.Diagnostics.Stopwatch.StartNew();
            Thread.Sleep(1500);
            mInstrument.SetState("Idle");
            Thread.Sleep(500);

            // If the live span were booked a second time after the switch to Idle, the total would
            // exceed the elapsed time plus the 0.2 s margin. The lower bound of 1.2 allows for the
            // delay before booking starts.
            Assert.InRange(Running(), 1.2, spent.Elapsed.TotalSeconds + 0.2);
        }

        [Fact]
        public void StatusAndRunDataFollowTheirDefinitions()
        {
            mInstrument.SetValue(1, 1.5f);
            mInstrument.SetValue(2, 1);
            mInstrument.SetValue(3, 0.25f);
            IUNICORNExtendedAPI api = Load("7.8.0.0", "UNICORNExtendedAPI_ImplMimera");

            var runData = api.GetRunData().OrderBy(r => r.Id).ToList();
            // Flow is formatted with two decimals, the valve value picks its text and the picture
            // value stays a float. The expected precisions are 2, 0 and 3, and the valve has an
            // empty unit.
            Assert.Equal(new object[] { "1.50", "Inject", 0.25f }, runData.Select(r => r.Value));
            Assert.Equal(new[] { "ml/min", string.Empty, "MPa" }, runData.Select(r => r.Unit));
            Assert.Equal(new[] { 2, 0, 3 }, runData.Select(r => r.Precision));
            mInstrument.SetState("Initializing");
            Assert.Equal(SystemRunState.Initializing, api.GetCurrentSystemStatus().SystemState);
            // The instrument state "Watch" must be reported as Idle.
            mInstrument.SetState("Watch");
            Assert.Equal(SystemRunState.Idle, api.GetCurrentSystemStatus().SystemState);
            // Messages for run states: UncertainConfiguration reads as words, ManualPause as its
            // name.
            Assert.Equal("Uncertain configuration", api.GetSystemRunStateMessage(SystemRunState.UncertainConfiguration));
            Assert.Equal("ManualPause", api.GetSystemRunStateMessage(SystemRunState.ManualPause));
        }

        [Fact]
        public void TrendCurvePointsComeFromTheRunsAccumulatedCurve()
        {
            IUNICORNExtendedAPI api = Load("7.8.0.0", "UNICORNExtendedAPI_ImplMimera");
            // Before any run there is no curve data.
            Assert.Empty(api.GetCurrentCurveData(7));
            mInstrument.Flow = 2f;
            mInstrument.StartRun("Run", false);
            // With ScanInterval 6 and flow 2 ml/min, points come 0.1 min apart, so the times are
            // 0, 0.1 and 0.2 min. The volumes are time times flow: 0, 0.2 and 0.4 ml.
            mInstrument.AddCurvePoints(7, 10f, 20f, 30f);

            ITrendCurveDefinition definition = Assert.Single(api.GetDefinitionsForAllTrendCurves());
            Assert.Equal(new object[] { 7, "min", "ml", "mAU", 3, 6.0 }, new object[] { definition.Id, definition.TimeUnit, definition.VolumeUnit, definition.AmplitudeUnit, definition.AmplitudePrecision, definition.DataFrequency });
            ITrendCurveData curve = Assert.Single(api.GetCurrentCurveData(7));
            Assert.Equal(new[] { 0f, 0.1f, 0.2f }, curve.CurvePoints.Select(p => (float)Math.Round(p.Time, 4)));
            Assert.Equal(new[] { 0f, 0.2f, 0.4f }, curve.CurvePoints.Select(p => (float)Math.Round(p.Volume, 4)));
            Assert.Equal(new[] { 10f, 20f, 30f }, curve.CurvePoints.Select(p => p.Amplitude));
            Assert.Empty(api.GetCurrentCurveData(8));
        }

        #endregion

        #region Helpers

        /// <summary>Starts the extension on a host of the version and returns its Extended API once it is ready.</summary>
        private static IUNICORNExtendedAPI Load(string hostVersion, string build)
        {
            WriteInstrumentServer(hostVersion);
            new UNICORNExtendedAPIExtension().Initialize();
            IAPIFactory factory = AbstractAPIFactory.UniqueInstance.GetAPIFactory("UNICORNExtendedAPIFactory");
            Assert.Equal(build, factory.GetType().Assembly.GetName().Name);
            var api = factory.GetAPIImplementation<IUNICORNExtendedAPI>();
            // The API is returned only after it reports ready. The wait gives up after 10 s.
            Assert.True(SpinWait.SpinUntil(api.IsUNICORNExtensionReady, 10000));
            return api;
        }

        /// <summary>Puts the UNICORN host stand-in of the version (7.8.0.0 or 7.5.0.0, built for the tests by their project) beside the test host, as UNICORN has it beside its plug-ins.</summary>
        internal static void WriteInstrumentServer(string version)
        {
            // Overwrites any executable left in place by an earlier test.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UNICORN " + version, "UNICORN Instrument Server.exe"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UNICORN Instrument Server.exe"), true);
        }

        #endregion
    }
}
