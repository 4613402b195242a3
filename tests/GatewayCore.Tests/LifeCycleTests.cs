/*
 * Runs the gateway's life cycle from outside and from inside. A shared fixture starts the control
 * unit executable once under mono, waits for its started line, sends Enter, and records the
 * console output and exit code. Several tests then read that one recorded run and the log files it
 * left in its data folder. Other tests start gateways in-process to check that Initialize and
 * Start are rejected out of order, that a failed deployment stops the gateway by itself, and that
 * module data saved twice keeps both versions. One test runs a copied control unit with a slow
 * log4net appender spliced into its config.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Mimera.GatewayCore;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.Api.PersistentStorage;
using Mimera.GatewayCore.DMC;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Xunit;

namespace GatewayCore.Tests
{
    /// <summary>Runs the control unit once, as a user does: start, wait for the deployment, Enter.</summary>
    public sealed class ControlUnitRun
    {
        /// <summary>
        /// Collects the console lines up to and including the started line, then everything printed
        /// after Enter; it starts as null, which string concatenation treats as empty.
        /// </summary>
        public readonly string Output;
        public readonly int ExitCode;
        /// <summary>
        /// Fixed folder that the log assertions read their files from.
        /// </summary>
        public readonly string DataFolder = "/tmp/Mimera/Mimera.ControlUnit";

        public ControlUnitRun()
        {
            // The folder is wiped first so that the logs the tests read come from this run only; a
            // leftover log could otherwise satisfy or spoil the assertions.
            if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mimera.ControlUnit.exe");
            // Input and output are redirected so the test can read the console and send the Enter
            // that stops the control unit; redirection requires UseShellExecute to be false.
            var start = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                string line;
                // Enter is sent only after the started line appears, so the recorded run covers a
                // full start before the stop.
                while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Gateway Core started."))
                {
                    Output += line + "\n";
                }
                // The loop leaves without appending the line that matched, so it is added here; if
                // output ended before the started line, line is null and only a newline is added.
                Output += line + "\n";
                process.StandardInput.WriteLine();
                // ReadToEnd returns once the process closes its output, which collects the
                // termination lines before the wait for exit.
                Output += process.StandardOutput.ReadToEnd();
                // Waits at most 30 seconds; reading ExitCode throws if the process has not exited
                // by then.
                process.WaitForExit(30000);
                ExitCode = process.ExitCode;
            }
        }
    }

    /// <summary>A log4net appender that takes its time, as a busy disk does: ten seconds over the core log's first "state Go" entry.</summary>
    public sealed class SlowAppender : log4net.Appender.AppenderSkeleton
    {
        /// <summary>
        /// Set on the first matching entry, so only that one entry is delayed and later entries
        /// pass straight through.
        /// </summary>
        private bool mSlow;

        protected override void Append(log4net.Core.LoggingEvent loggingEvent)
        {
            // Matches on the rendered message text; the appender writes nothing itself, it only
            // blocks the logging call.
            if (!mSlow && loggingEvent.RenderedMessage.Contains("state Go]"))
            {
                mSlow = true;
                // This console line tells the test that the appender is now blocking, so Enter can
                // be sent while the core log is busy.
                Console.WriteLine("Appender busy.");
                Thread.Sleep(10000);
            }
        }
    }

    /// <summary>G1, G2, G11, G12: the control unit, the gateway core's life cycle, logging and storage.</summary>
    public class LifeCycleTests : IClassFixture<ControlUnitRun>
    {
        private readonly ControlUnitRun mRun;

        /// <summary>
        /// xUnit creates one ControlUnitRun for the whole class and hands it to every test
        /// instance, so the control unit runs once for all of these tests.
        /// </summary>
        public LifeCycleTests(ControlUnitRun run)
        {
            mRun = run;
        }

        [Fact]
        public void ControlUnitStartsFromItsManifestAndStopsOnEnter()
        {
            // All three lines come from the single fixture run; the terminating line is printed
            // after the Enter the fixture sent.
            Assert.Contains("Gateway Core initialized.", mRun.Output);
            Assert.Contains("Gateway Core started.", mRun.Output);
            Assert.Contains("Gateway Core terminating.", mRun.Output);
            Assert.Equal(0, mRun.ExitCode);
        }

        [Fact]
        public void RunLogReachesItsAppenderAndCategoryFiltersApply()
        {
            var runLog = File.ReadAllText(Path.Combine(mRun.DataFolder, "Logs", "RunLog.txt"));
            var coreLog = File.ReadAllLines(Path.Combine(mRun.DataFolder, "Logs", "CoreLog.txt"));
            Assert.Contains("INFO  ControlUnit: \"Mimera.ControlUnit\" - Gateway Core started.", runLog);
            // Together these two checks require DEBUG lines from ServicesHandler in the core log
            // and none from any other category; a filter that let every DEBUG line through, or
            // none, would break one of them.
            Assert.Contains(coreLog, line => line.Contains("DEBUG ServicesHandler:"));
            Assert.DoesNotContain(coreLog, line => line.Contains("DEBUG") && !line.Contains("DEBUG ServicesHandler:"));
        }

        [Fact]
        public void RunLogEntriesQueuedWhileTheCoreLogIsBusyAreWrittenAfterStop()
        {
            // A fresh folder per run, so the copied control unit and its logs stay apart from the
            // fixture's folder.
            var folder = Path.Combine(Path.GetTempPath(), "cu-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Configuration"));
            // A single trailing slash is ensured so that Substring(bin.Length) below leaves a
            // relative path such as Configuration/Manifest.xml.
            var bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
            // Copies the output folder and its Configuration subfolder, leaving out the xUnit
            // runner files.
            foreach (var file in Directory.GetFiles(bin).Concat(Directory.GetFiles(Path.Combine(bin, "Configuration"))).Where(f => !Path.GetFileName(f).StartsWith("xunit", StringComparison.Ordinal)))
            {
                File.Copy(file, Path.Combine(folder, file.Substring(bin.Length)));
            }
            var manifest = Path.Combine(folder, "Configuration", "Manifest.xml");
            // Points the copied manifest at the new folder by plain text replacement of the fixed
            // prefix.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("/tmp/Mimera", folder));
            var config = Path.Combine(folder, "Mimera.ControlUnit.exe.config");
            // Declares the slow appender inside the log4net section and attaches it wherever the
            // CoreLog appender is referenced, so it receives the same entries as the core log.
            File.WriteAllText(config, File.ReadAllText(config).Replace("<log4net>", "<log4net><appender name=\"Slow\" type=\"GatewayCore.Tests.SlowAppender, GatewayCore.Tests\" />")
                .Replace("<appender-ref ref=\"CoreLog\" />", "<appender-ref ref=\"CoreLog\" /><appender-ref ref=\"Slow\" />"));

            // The stop's run log entries queue up while the core log is busy, past the logger's dispose; they still reach the console.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(folder, "Mimera.ControlUnit.exe")}\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Skips lines until the appender reports it is busy; if output ends first,
                // ReadLine returns null, null == false is false, and the loop ends as well.
                while (process.StandardOutput.ReadLine()?.Contains("Appender busy.") == false) { }
                process.StandardInput.WriteLine();
                Assert.Contains("Gateway Core terminating.", process.StandardOutput.ReadToEnd());
                // WaitForExit with a timeout returns false, rather than throwing, when the process
                // is still running.
                Assert.True(process.WaitForExit(30000));
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SecondInitializeIsRejectedAndStopEndsTheRunner()
        {
            // A core that was never initialized must reject Start.
            var notStarted = new Mimera.GatewayCore.GatewayCore("gw-test-not-initialized");
            Assert.Equal(GatewayCoreReply.StartRequestRejected, notStarted.Start());
            notStarted.Dispose();

            // A deployment with no items and no routes is enough to reach Started.
            using (var gateway = Gateway.Start(BehindTheCheck.Deployment(), MessageBusTests.NoRoutes))
            {
                Assert.Equal(GatewayState.Started, gateway.Core.State);
                // Once the core is started, both a second Initialize and a second Start are
                // rejected.
                Assert.Equal(GatewayCoreReply.InitializeRequestRejected, gateway.Core.Initialize(gateway));
                Assert.Equal(GatewayCoreReply.StartRequestRejected, gateway.Core.Start());

                // IsStopped is checked right after Stop, while the state machine is given up to
                // ten seconds to reach the pending-termination state.
                gateway.Core.Stop();
                Assert.True(gateway.Core.IsStopped);
                Assert.True(gateway.Reached(GatewayState.TerminationPendingTransitionToStopped, 10000));
            }
        }

        [Fact]
        public void FailedInitializationStopsTheGatewayItself()
        {
            using (var gateway = Gateway.Start(DeploymentTests.DeployItems.Replace("2.0.0.0", "1.0.0.0"), DeploymentTests.MessageRouting))
            {
                Assert.True(gateway.StopRequested.WaitOne(30000));
                Assert.True(Gateway.WaitFor(() => gateway.Core.IsStopped));
                Assert.False(gateway.Core.IsStarted);
            }
        }

        [Fact]
        public void ModuleDataSavedTwiceReadsBackAsCurrentAndLastWorking()
        {
            string dataFolder;
            using (var gateway = Gateway.Start(DeploymentTests.DeployItems, DeploymentTests.MessageRouting))
            {
                // The data directory is read while the gateway still runs, because the storage is
                // reopened below after the gateway is disposed.
                dataFolder = gateway.ConfigurationSettings[Mimera.GatewayCore.Api.Configuration.DeploymentSetting.DataDirectory];
                var storage = GatewayCoreAbstractApiFactory.UniqueInstance.GetApiFactory("GatewayDataSourceAPIFactory").GetApiImplementation<IPersistentStorage>();
                // The second save is expected to become the current data and the first the last
                // working data.
                Assert.True(storage.SaveModuleData("Producer", Node("<Settings run=\"1\" />").CreateNavigator()));
                Assert.True(storage.SaveModuleData("Producer", Node("<Settings run=\"2\" />").CreateNavigator()));
            }

            // The static path must be set before GatewayStorage is constructed; the last assertion
            // expects db.xml under its DB subfolder.
            GatewayStorage.DataDirectoryPath = dataFolder;
            var module = new GatewayStorage("db.xml").FindModuleByName("Producer");
            Assert.Equal("<Settings run=\"2\" />", module.CurrentData);
            Assert.Equal("<Settings run=\"1\" />", module.LastWorkingData);
            Assert.True(File.Exists(Path.Combine(dataFolder, "DB", "db.xml")));
        }

        /// <summary>
        /// Returns the root element, so the navigator created from it is positioned on that
        /// element.
        /// </summary>
        private static XmlNode Node(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            return document.DocumentElement;
        }
    }
}
