using Microsoft.Extensions.Logging;
using static System.FormattableString;
using Configurator = Mimera.ExecutableHelper.Configuration.ConfigurationManager;

namespace Mimera.ExecutableHelper.Support
{
    public static partial class Utilities
    {
        #region public methods

        /// <summary>
        /// Dumps the whole configuration from the app.config file to the log file.
        /// </summary>
        /// <param name="exeConfigPath">executable config full file path.</param>
        public static void DumpApplicationConfig(string exeConfigPath)
        {
            // When RunLog is null, the null-conditional call skips the whole expression, so the
            // config file is not even read. Invariant keeps the text culture-independent.
            RunLog?.LogInformation(Invariant($"{nameof(DumpApplicationConfig)} - ### ControlUnit App.config ###:{System.Environment.NewLine}{Configurator.GetAppConfigFile(exeConfigPath)}"));
        }

        /// <summary>
        /// Validate the compatibility of the executable using the Website specific code version.
        /// </summary>
        /// <param name="recommendedVersion">Website specific code version.
        /// If it's not empty and didn't match with the controlunit version, it will log an ERROR message,
        /// else will log an INFO message.
        /// </param>
        public static void ValidateCompatibility(string recommendedVersion)
        {
            // Only forwards. Comparing versions and choosing between ERROR and INFO both happen in
            // Configurator.
            Configurator.ValidateCompatibility(recommendedVersion);
        }

        #endregion public methods
    }
}
