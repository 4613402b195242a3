namespace UNICORNExtendedAPI
{
    /// <summary>
    /// User and client information for a particular connection to Unicorn database server
    /// </summary>
    public class ConnectionInfo
    {
        /// <summary>
        /// Values are stored as passed, with no null or empty checks; the private setters keep them
        /// fixed outside this class.
        /// </summary>
        public ConnectionInfo(string userName, string clientName, string status)
        {
            UserName = userName;
            ClientName = clientName;
            Status = status;
        }

        /// <summary>
        /// Get user name in current connection
        /// </summary>
        public string UserName { get; private set; }

        /// <summary>
        /// Get client name in current connection
        /// </summary>
        public string ClientName { get; private set; }

        /// <summary>
        /// Get current status
        /// </summary>
        public string Status { get; private set; }
    }
}
