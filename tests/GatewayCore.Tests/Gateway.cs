using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Mimera.GatewayCore;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Gateway;

namespace GatewayCore.Tests
{
    /// <summary>
    /// Hosts a real Gateway Core the way the control unit's GatewayManager does: Initialize with a callback
    /// that hands over the deployment settings, Start once it is initialized, Stop at the end.
    /// </summary>
    internal sealed class Gateway : IGatewayCoreCallback, IDisposable
    {
        /// <summary>
        /// Each instance gets a name of its own, so gateways of successive tests never share one.
        /// </summary>
        public readonly Mimera.GatewayCore.GatewayCore Core = new Mimera.GatewayCore.GatewayCore("gw-test-" + Guid.NewGuid().ToString("N"));
        public readonly List<GatewayState> States = new List<GatewayState>();
        public readonly ManualResetEvent StopRequested = new ManualResetEvent(false);

        public string ProductInformation => "<Configuration name=\"tests\" />";
        public IDictionary<DeploymentSetting, string> ConfigurationSettings { get; }
        public bool IsRunningService => true;
        public void StopRunningService() => StopRequested.Set();

        private Gateway(IDictionary<DeploymentSetting, string> settings)
        {
            ConfigurationSettings = settings;
            // This is set after the caller's settings are taken, so it replaces any ControlUnitId
            // they hold.
            ConfigurationSettings[DeploymentSetting.ControlUnitId] = "GatewayCore.Tests";
            // The list is locked here and in Reached, because the handler may run on another
            // thread than the waiting test.
            Core.GatewayStateChanged += (sender, e) => { lock (States) { States.Add(e.NewState); } };
        }

        /// <summary>Initializes and starts a gateway on the given documents and waits until its deployment is loaded.</summary>
        public static Gateway Start(string deployItems, string messageRouting)
        {
            var gateway = new Gateway(Write(deployItems, messageRouting));
            // Each step must be granted before the next. Start is only asked once the core reports
            // itself initialized.
            Assert(gateway.Core.Initialize(gateway) == GatewayCoreReply.RequestGranted);
            Assert(WaitFor(() => gateway.Core.IsInitialized));
            Assert(gateway.Core.Start() == GatewayCoreReply.RequestGranted);
            // Waiting also ends on IsStopped, because a failed initialization stops the gateway.
            // Start still returns it so a test can look at that stop.
            Assert(WaitFor(() => gateway.Core.IsStarted || gateway.Core.IsStopped, 30000));
            return gateway;
        }

        /// <summary>Writes the deployment documents to a folder of their own and gives the settings that name them.</summary>
        internal static IDictionary<DeploymentSetting, string> Write(string deployItems, string messageRouting)
        {
            // A new folder per call keeps the documents and data directories of different gateways
            // apart.
            var folder = Path.Combine(Path.GetTempPath(), "gw-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "DeployItems.xml"), deployItems);
            File.WriteAllText(Path.Combine(folder, "MessageRouting.xml"), messageRouting);
            return new Dictionary<DeploymentSetting, string>
            {
                { DeploymentSetting.ControlUnitDeployItemsDocument, Path.Combine(folder, "DeployItems.xml") },
                { DeploymentSetting.ControlUnitMessageRoutingDocument, Path.Combine(folder, "MessageRouting.xml") },
                { DeploymentSetting.DataDirectory, folder }
            };
        }

        /// <summary>Waits until the gateway has passed through the state.</summary>
        public bool Reached(GatewayState state, int milliseconds = 20000) => WaitFor(() => { lock (States) return States.Contains(state); }, milliseconds);

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            // This polls every 20 ms. It returns true as soon as the condition holds, even on the
            // first check, and false once the deadline has passed.
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        private static void Assert(bool condition)
        {
            // Only Start calls this, hence the message.
            if (!condition) throw new InvalidOperationException("The gateway did not start.");
        }

        public void Dispose()
        {
            // The core is stopped before it is disposed, as the host does.
            Core.Stop();
            Core.Dispose();
        }
    }
}
