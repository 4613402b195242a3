namespace Mimera.GatewayCore.PDC.Configuration
{
    /// <summary>
    /// Sandbox-Enabled Application deployment folder structure list
    /// </summary>
    public enum DeploymentPath
    {
        /// <summary>
        /// Only Bin is fixed at 0; the rest take 1 to 4 in declared order, so reordering changes
        /// their values.
        /// </summary>
        Bin = 0, /* /bin root path */
        
        Adapters, /* /bin/Adapters */
        
        Components, /*/bin/Components */
        
        Configuration, /* /bin/Configuration */
        
        ProgramData,
    }
}
