using System;
using Microsoft.Extensions.Logging;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace Mimera.GatewayCore.Api.Logger
{
    /// <summary>
    /// The logger API for plug-ins: run, core and named loggers, and log levels per namespace.
    /// </summary>
    public interface ILoggerProvider : IGatewayCoreGeneralApi, IDisposable
    {
        /// <summary>
        /// Each kind of logger comes as a Type overload and as a string-category overload. Keep
        /// both when adding a kind.
        /// </summary>
        ILogger CreateRunLogger(Type type);
        ILogger CreateRunLogger(string category);
        ILogger CreateCoreLogger(Type type);
        ILogger CreateCoreLogger(string category);
        ILogger CreateLogger(string loggerName, string category);
        ILogger CreateLogger(string categoryName);
        bool EnableLogLevel(string logNamespace, LogLevel logLevel);
        void ResetLogLevel(string logNamespace);
    }
}
