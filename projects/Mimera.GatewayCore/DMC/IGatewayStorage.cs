namespace Mimera.GatewayCore.DMC
{
    /// <summary>
    /// Pick and Place Subsystem gateway storage access API.
    /// </summary>
    public interface IGatewayStorage
    {
        /// <summary>
        /// Find the <see cref="GatewayPersistentModule"/> matching the <paramref name="moduleName"/>.
        /// </summary>
        /// <param name="moduleName">module name.</param>
        /// <returns></returns>
        GatewayPersistentModule FindModuleByName(string moduleName);

        /// <summary>
        /// Add new entry to the persistent model if it doesn't exist.
        /// </summary>
        /// <param name="persistentModule"></param>
        void AddNewEntry(GatewayPersistentModule persistentModule);

        /// <summary>
        /// Save any changes to the file system.
        /// </summary>
        void SaveChanges();
    }
}
