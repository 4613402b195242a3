using System;
using System.Threading;
using Mimera.ExecutableHelper.Manager;
using Microsoft.Extensions.Logging;
using Mimera.GatewayCore.GatewayLogger;
using static Mimera.ExecutableHelper.Support.Utilities;

namespace Mimera.ExecutableHelper
{
    /// <summary>
    /// The control unit: the console program that starts the Gateway Core from Configuration/Manifest.xml
    /// and stops it on Enter, Ctrl-C or an internal stop request.
    /// </summary>
    public sealed class ControlUnit : IGatewayManagerCallback
    {
        #region Fields

        /// <summary>
        /// A manual-reset event stays signalled once set, so Enter, Ctrl-C and an internal stop can
        /// all set it, in any order and any number of times.
        /// </summary>
        private readonly ManualResetEvent mStopEvent = new ManualResetEvent(false);

        #endregion

        #region IGatewayManagerCallback

        /// <summary>Gets the name the gateway runs under.</summary>
        public string RunningServiceName => AssemblyName;

        /// <summary>Ends the wait of <see cref="Main"/>: the gateway stopped itself.</summary>
        public void StopRunningService()
        {
            mStopEvent.Set();
        }

        #endregion

        /// <summary>
        /// Starts the gateway, waits for Enter, Ctrl-C or an internal stop, then stops it.
        /// </summary>
        public static int Main()
        {
            try
            {
                return Run();
            }
            catch (Exception e)
            {
                // This writes to stderr because the failure may happen before any logger exists.
                // For the same reason the logger is disposed only if it was created.
                Console.Error.WriteLine($"{AssemblyName} stopped: {e.GetType().Name}: {e.Message}");
                ProcessLoggerInstance?.Dispose();
                return 1;
            }
        }

        private static int Run()
        {
            // The order matters: the logger instance must exist before RunLog is created, and
            // SetupProcessLogLevel dereferences RunLog without a null check.
            InitializeAssembly();
            GetLoggerInstance();
            RunLog = Logger.CreateRunLogger(typeof(ControlUnit));
            DumpApplicationConfig(System.Reflection.Assembly.GetEntryAssembly().Location);
            SetupProcessLogLevel();
            SetupProcessPriority();

            var controlUnit = new ControlUnit();
            using (var gatewayManager = new GatewayManager(controlUnit.RunningServiceName))
            {
                // Setting Cancel keeps Ctrl-C from terminating the process, so the orderly stop
                // path below still runs.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; controlUnit.mStopEvent.Set(); };
                // ReadLine returns null once input ends, which does not stop the process. The
                // thread is a background thread so it never keeps the process alive.
                new Thread(() => { if (Console.ReadLine() != null) controlUnit.mStopEvent.Set(); }) { IsBackground = true }.Start();

                gatewayManager.StartGatewayCoreSession(controlUnit);
                Console.WriteLine($"{controlUnit.RunningServiceName} started. Press 'Enter' or Ctrl-C to stop.");
                controlUnit.mStopEvent.WaitOne();

                RunLog.LogInformation($"{controlUnit.RunningServiceName} stopping.");
                // The stop runs while the manager is still alive. Leaving the using block then
                // disposes it.
                gatewayManager.StopGatewayCoreSession();
            }

            ProcessLoggerInstance.Dispose();
            return 0;
        }
    }
}
