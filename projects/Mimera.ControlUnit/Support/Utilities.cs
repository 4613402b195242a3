using Mimera.ExecutableHelper.Manager;
using System;
using System.IO;

namespace Mimera.ExecutableHelper.Support
{
    /// <summary>
    /// Provides all the essential control unit utilities.
    /// </summary>
    public static partial class Utilities
    {
        #region public properties

        /// <summary>
        /// Gets the <see cref="IFileManager"/> object.
        /// </summary>
        /// <remarks>
        /// Takes care of control unit config and log paths and managing the xml configuration files.
        /// </remarks>
        public static IFileManager FileManagerUtility { get; private set; }

        #endregion public properties

        #region private methods

        private static void SetCurrentDirectory()
        {
            /*
             * Explicitly set the current directory to the executable's base directory,
             * since a process started as a Windows service gets "C:\Windows\System32\" as its current directory.
             */
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        private static void GetFileManagerUtility()
        {
            // Each call replaces the instance, so callers check for null first to keep the
            // manifest state loaded earlier.
            FileManagerUtility = new FileManager();
        }

        private static void SetCustomPaths()
        {
            // Runs first so relative data and log paths resolve against the executable folder.
            SetCurrentDirectory();

            // Lazy creation lets GetManifest and this method share one FileManager, whichever runs
            // first.
            if (FileManagerUtility == null)
            {
                GetFileManagerUtility();
            }

            // Relies on the manifest already loaded into this same instance, which is why
            // InitializeAssembly calls GetManifest first.
            FileManagerUtility?.SetCustomDataPath();

            FileManagerUtility?.SetCustomLogPath();
        }

        private static void GetManifest()
        {
            if (FileManagerUtility == null)
            {
                GetFileManagerUtility();
            }

            // The manifest stays on the shared FileManager, where SetCustomPaths reads it
            // afterwards.
            FileManagerUtility?.GetControlUnitManifest();
        }

        #endregion private methods
    }
}
