using Mimera.GatewayCore.GatewayLogger;
using Microsoft.Extensions.Logging;
using static System.Environment;
using static System.Reflection.Assembly;

namespace Mimera.ExecutableHelper.Support
{
    public static partial class Utilities
    {
        #region internal enums

        internal enum RunMode
        {
            ConsoleApplication,
            WindowsService
        }

        #endregion internal enums

        #region internal properties

        /// <summary>
        /// GetEntryAssembly can return null, for example under an unmanaged host. Location is then
        /// null, and GetDirectoryName passes the null through.
        /// </summary>
        internal static string AssemblyPath => System.IO.Path.GetDirectoryName(GetEntryAssembly()?.Location);

        /// <summary>
        /// A process run as a Windows service is not user-interactive. Any other non-interactive
        /// start is therefore also reported as a service.
        /// </summary>
        internal static RunMode AssemblyRunMode => UserInteractive ? RunMode.ConsoleApplication : RunMode.WindowsService;

        #endregion internal properties

        #region public properties

        /// <summary>
        /// Gets or sets the ILogger instance.
        /// </summary>
        public static ILogger RunLog { get; set; }

        /// <summary>
        /// Gets the Logger instance.
        /// </summary>
        /// <remarks>
        /// Gets initialized by <see cref="GetLoggerInstance"/>.
        /// </remarks>
        public static Logger ProcessLoggerInstance { get; private set; }

        /// <summary>
        /// Gets the executable name.
        /// </summary>
        public static string AssemblyName => GetEntryAssembly()?.GetName().Name;

        /// <summary>
        /// Gets the executable version.
        /// </summary>
        public static string AssemblyVersion => GetEntryAssembly()?.GetName().Version?.ToString();

        /// <summary>
        /// Gets  a value indicating whether the control unit is running as a service or as a process.
        /// </summary>
        public static bool IsRunningAsService => AssemblyRunMode.Equals(RunMode.WindowsService);

        #endregion public properties
    }
}
