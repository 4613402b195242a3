using Mimera.GatewayCore.GatewayLogger;
using Configurator = Mimera.ExecutableHelper.Configuration.ConfigurationManager;

namespace Mimera.ExecutableHelper.Support
{
    public static partial class Utilities
    {
        #region public methods

        /// <summary>
        /// Initialize all the control unit assembly settings.
        /// </summary>
        public static void InitializeAssembly()
        {
            /* Get the control unit configuration from the Physical Unit Manifest. */
            GetManifest();

            /* Set the control unit data and log paths; It must be called after GetManifest(). */
            SetCustomPaths();
        }

        /// <summary>
        /// Creates the Logger instance.
        /// </summary>
        public static void GetLoggerInstance()
        {
            // Each call builds a new Logger and replaces the one held in ProcessLoggerInstance.
            ProcessLoggerInstance = new Logger();
        }

        /// <summary>
        /// Set the control unit process log level using the specific control unit name.
        /// </summary>
        public static void SetupProcessLogLevel()
        {
            // The level is resolved in Configurator from the control unit name; this wrapper adds
            // nothing.
            Configurator.SetupProcessLogLevel();
        }

        /// <summary>
        /// Set the control unit process priority using the specific control unit name.
        /// </summary>
        public static void SetupProcessPriority()
        {
            // The priority is resolved in Configurator from the control unit name; this wrapper
            // adds nothing.
            Configurator.SetupProcessPriority();
        }

        #endregion public methods
    }
}
