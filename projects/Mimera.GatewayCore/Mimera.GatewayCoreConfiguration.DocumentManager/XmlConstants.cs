namespace Mimera.GatewayCoreConfiguration.DocumentManager
{
    /// <summary>
    /// Constants for searching of node paths in XML documents.
    /// </summary>
    public static class XmlConstants
    {
        /// <summary>
        /// XPath DeployItems.
        /// </summary>
        public const string DeploymentItems = "//DeploymentItems";

        /// <summary>
        /// XPath MessageRouting.
        /// </summary>
        public const string MessageRouting = "//MessageRouting";

        /// <summary>
        /// Deployment schema version for first release of CS-CNTRL v2.0.0.0.
        /// </summary>
        public const string DeploymentItemsFmt = "2.0.*.*";

        /// <summary>
        /// Deployment schema version for released version v3.0.0.0.
        /// </summary>
        public const string MessageQueuesFmt3 = "3.0.*.*";
    }
}
