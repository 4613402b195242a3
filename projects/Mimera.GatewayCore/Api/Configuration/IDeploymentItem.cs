using System.Collections.Generic;

namespace Mimera.GatewayCore.Api.Configuration
{
    /// <summary>
    /// An item of the deployment: a plug-in, owner of its queues.
    /// </summary>
    public interface IDeploymentItem
    {
        string Name { get; set; }
        bool IsTerminating { get; set; }
        /// <summary>
        /// The aliases of DeployItemState compare equal, so State == Running holds for a Loaded
        /// item.
        /// </summary>
        DeployItemState State { get; set; }
        string GUID { get; set; }
        /// <summary>
        /// Supplier, Consumer, Depository and Mediator are equal to the plug-in kinds they join, so
        /// Item == Consumer holds for any client adapter.
        /// </summary>
        GatewayItem Item { get; set; }
        string Contract { get; set; }
        bool ConnectRequired { get; set; }
        bool Imported { get; set; }
        IDeploymentLibrary SourceDescriptor { get; set; }
        IDeploymentApi PublishedApi { get; set; }
        IDeploymentApi DependencyApi { get; set; }
    }

    /// <summary>
    /// The library that holds a deployment item.
    /// </summary>
    public interface IDeploymentLibrary
    {
        string Name { get; set; }
        string Location { get; set; }
        string Pattern { get; set; }
        string RequiredVersion { get; set; }
    }

    /// <summary>
    /// The API an item publishes or depends on: its factories and queues.
    /// </summary>
    public interface IDeploymentApi
    {
        string Name { get; set; }
        string Distribution { get; set; }
        IDeploymentLibrary ApiDescriptor { get; set; }
        /// <summary>
        /// Both lists have setters, so they may be null as well as empty; check both before
        /// iterating.
        /// </summary>
        IList<IDeploymentFactory> Factories { get; set; }
        IList<IDeploymentQueue> Queues { get; set; }
    }

    /// <summary>
    /// A named API factory.
    /// </summary>
    public interface IDeploymentFactory
    {
        string Name { get; set; }
        string GUID { get; set; }
    }

    /// <summary>
    /// A supplier or deposit queue of an item.
    /// </summary>
    public interface IDeploymentQueue
    {
        string Owner { get; set; }
        string Name { get; set; }
        string GUID { get; set; }
        string GUID2 { get; set; }
        string Type { get; set; }
        string Channel { get; set; }
        IList<string> RoutedMessages { get; set; }
        IDictionary<string, IList<string>> Subscriptions { get; set; }
        bool Monitoring { get; set; }
        bool Routing { get; set; }
        /// <summary>
        /// Capacity and the two levels are held as text, so a caller that needs a number must parse
        /// it and handle empty or non-numeric text.
        /// </summary>
        string Capacity { get; set; }
        string WarningLevel { get; set; }
        string ErrorLevel { get; set; }
    }
}
