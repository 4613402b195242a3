using System.Diagnostics;
using System.IO;
using Mimera.GatewayCore;
using Mimera.GatewayCore.Api.Gateway;
using Xunit;

namespace GatewayCore.Tests
{
    /// <summary>G1 and G2: the control unit and the gateway core's life cycle.</summary>
    public class LifeCycleTests
    {
        [Fact]
        public void ControlUnitStartsFromItsManifestAndStopsOnEnter()
        {
            var exe = Path.Combine(Path.GetDirectoryName(typeof(LifeCycleTests).Assembly.Location), "Mimera.ControlUnit.exe");
            var start = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                string line, output = "";
                while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Gateway Core deployed."))
                {
                    output += line + "\n";
                }
                Assert.True(line != null, output);
                process.StandardInput.WriteLine();
                var rest = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("Gateway Core termination.", rest);
            }
        }

        [Fact]
        public void SecondInitializeIsRejectedAndStopEndsTheRunner()
        {
            var notStarted = new Mimera.GatewayCore.GatewayCore("gw-test-not-initialized");
            Assert.Equal(GatewayCoreReply.StartRequestRejected, notStarted.Start());
            notStarted.Dispose();

            using (var gateway = Gateway.Start(DeploymentTests.DeployItems, DeploymentTests.MessageRouting))
            {
                Assert.Equal(GatewayState.StartOfGatewayInitiated, gateway.Core.State);
                Assert.Equal(GatewayCoreReply.InitializeRequestRejected, gateway.Core.Initialize(gateway));
                Assert.Equal(GatewayCoreReply.StartRequestRejected, gateway.Core.Start());

                gateway.Core.Stop();
                Assert.True(gateway.Core.IsStopped);
                Assert.Contains(GatewayState.TerminationPendingTransitionToStopped, gateway.States);
            }
        }
    }
}
