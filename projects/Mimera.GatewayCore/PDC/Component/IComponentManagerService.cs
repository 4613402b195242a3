/*
 * Declares a service that holds managed components, stores named data values against a component,
 * finds components by component name or contract name, and summarises deployment items.
 */
using System.Collections.Generic;
using Mimera.GatewayCore.Api.Component;

namespace Mimera.GatewayCore.PDC.Component
{
    public interface IComponentManagerService : IService, System.IDisposable
    {
        string DataDirectoryPath { get; }
        
        /// <summary>
        /// Stop Request from Component for Gateway application.
        /// </summary>
        /// <param name="message">Stop Request Message</param>
        bool StopRequest(string message);

        void RegisterComponent(IManagedComponent component);

        void RegisterComponentData(IManagedComponent component, string dataName, string dataValue);

        IManagedComponent GetComponent(string componentName);

        /// <summary>
        /// Returns a list, where GetComponent returns a single component, because several
        /// components may share one contract name.
        /// </summary>
        IList<IManagedComponent> GetComponents(string contractName);

        string GetComponentInformation(IList<Api.Configuration.IDeploymentItem> componentList);
    }
}
