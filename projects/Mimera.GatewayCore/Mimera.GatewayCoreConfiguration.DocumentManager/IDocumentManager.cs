using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.PDC.Exceptions;
using Mimera.GatewayCoreConfiguration.Deployment;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Xml.Schema;

namespace Mimera.GatewayCoreConfiguration.DocumentManager
{
    /// <summary>
    /// Constants for default XML schemas stored inside Gateway library.
    /// </summary>
    /// <remarks>
    /// Currently limited to Control Unit Element.
    /// </remarks>
    enum EmbeddedXmlSchemas
    {
        /// <summary>DeployItems.xsd</summary>
        ControlUnitDeployItems,

        /// <summary>MessageRouting.xsd</summary>
        ControlUnitMessageRouting
    }

    /// <summary>
    /// IDocumentManager.
    /// </summary>
    public interface IDocumentManager : IDisposable
    {
        /// <summary>
        /// <see cref="IDeploymentUtility.ValidateCoreCompatibility(IList{IDictionary{DeploymentDocument, string}})"/>
        /// </summary>
        /// <param name="coreRequirement"><see cref="IDeploymentUtility.ValidateCoreCompatibility(IList{IDictionary{DeploymentDocument, string}})"/></param>
        void ValidateCoreCompatibility(IList<IDictionary<DeploymentDocument, string>> coreRequirement);

        /// <summary>
        /// Deploy.
        /// </summary>
        /// <param name="configurationSettings">Sets up environment variables.</param>
        void Deploy(IDictionary<DeploymentSetting, string> configurationSettings);

        /// <summary>
        /// Compares 2 version strings.
        /// </summary>
        /// <param name="version1">Pattern 2.0.*.*.</param>
        /// <param name="version2">Pattern 2.0.*.*</param>
        int VersionCompare(string version1, string version2);
        /// <summary>
        /// Deployment items.
        /// </summary>
        /// <remarks>
        /// If  <see cref="HasDeploymentItems"/> is true, the list of subscriptions are accessible.
        /// </remarks>
        Mimera.GatewayCoreConfiguration.Deserialized.DeploymentItems DeployItems { get; }

        /// <summary>
        /// Message routing items.
        /// </summary>
        /// <remarks>
        /// If  <see cref="HasDeploymentItems"/> is true, the list of subscriptions are accessible.
        /// </remarks>
        Mimera.GatewayCoreConfiguration.Deserialized.MessageRouting CoreMessageRouting { get; }

        /// <summary>
        /// Get enabled subscriptions for a specified identifier.
        /// </summary>
        /// <exception cref="GatewayWarningException"></exception>
        IDictionary<String, IList<ISubscription>> MessageSubscription { get; }

        /// <summary>
        /// Deployment Items.
        /// </summary>
        IList<IDeploymentItem> DeploymentItems { get; }

        /// <summary>
        /// Checks if there is any deployment items.
        /// </summary>
        bool HasDeploymentItems { get; }

        /// <summary>
        /// Checks if Gateway queues are existing. Normally these queues are created once during first time deployment and
        /// are then persistent. However some elements does allow to have them created during deployment when they don't exist.
        /// </summary>
        bool HasGatewayCoreQueues { get; }
    }

    /// <summary>
    /// Interface ISubscription.
    /// </summary>
    public interface ISubscription
    {
        /// <summary>
        /// Settable through this interface, so a subscription can still be changed after
        /// MessageSubscription hands it out. Nothing here rejects a null or empty value.
        /// </summary>
        string RouteIdentifier { get; set; }
        /// <summary>
        /// SinkIdentifier and SinkChannel are separate strings. The interface links neither of them
        /// to RouteIdentifier.
        /// </summary>
        string SinkIdentifier { get; set; }
        string SinkChannel { get; set; }
        /// <summary>
        /// There is no setter, so callers of this interface can change the list's contents but
        /// cannot replace the list itself. An empty list is allowed.
        /// </summary>
        IList<string> SourceIdentities { get; }
    }
}
