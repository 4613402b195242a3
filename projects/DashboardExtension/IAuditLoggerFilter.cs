namespace DashboardExtension
{
    /// <summary>
    /// Interface defining the actual filtering types.
    /// </summary>
    interface IAuditLoggerFilter
    {
        #region Properties

        /// <summary>
        /// Clears the actual filtering properties.
        /// </summary>
        void Clear();
        #endregion
        
    }
}
