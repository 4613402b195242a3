/*
 * Declares the configuration service: it reads and writes ConfigItem settings per adapter name for
 * data-source, client and admin adapters and for the gateway as a whole. Through IDeployment it
 * also exposes deployment checks and state transition timeouts.
 */
using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCoreConfiguration.Deployment;
using System.Collections.Generic;

namespace Mimera.GatewayCore.PDC.Configuration
{
    public interface IConfigurationManagerService : IDeployment, IService, System.IDisposable
    {
        ConfigItem GetDataSourceAdapterConfiguration(string adapterName);

        /// <summary>
        /// Each setter reports its outcome as a bool.
        /// </summary>
        bool SetDataSourceAdapterConfiguration(string adapterName, ConfigItem configItem);

        ConfigItem GetClientAdapterConfiguration(string adapterName);

        bool SetClientAdapterConfiguration(string adapterName, ConfigItem configItem);

        ConfigItem GetAdminAdapterConfiguration(string adapterName);

        bool SetAdminAdapterConfiguration(string adapterName, ConfigItem configItem);

        ConfigItem GetConfiguration();

        bool SetConfiguration(ConfigItem configItem);

        string GetInformation();
    }

    public interface IDeployment
    {
        IDeploymentUtility GatewayDeploymentUtility { get; }

        bool HasConfiguration(ConfigurationType configurationType);

        bool GetDeploymentStructure();

        bool IsPerformanceRunEnabled();

        /// <summary>
        /// Keyed by StateTransitionTimeoutType, so each timeout kind holds at most one int value.
        /// </summary>
        Dictionary<StateTransitionTimeoutType, int> StateTransitionTimeouts { get; }
    }

    /// <summary>
    /// These two values are the possible keys of StateTransitionTimeouts.
    /// </summary>
    public enum StateTransitionTimeoutType
    {
        BroadcastSuccessTimeout,
        TransitionToTerminateTimeout
    }
}
