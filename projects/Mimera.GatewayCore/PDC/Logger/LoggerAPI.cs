/*
 * Exposes the gateway logging operations to callers of the core API by forwarding each call to the
 * ILoggerService that the services handler returns. The service is looked up on every call rather
 * than stored, so the object keeps no logging state beyond the handler reference. LoggerAPIFactory
 * builds instances of it. The single-category CreateLogger, named after the
 * Microsoft.Extensions.Logging provider method, is routed to the run logger.
 */
using System;

using Microsoft.Extensions.Logging;

using Mimera.GatewayCore.Api.Logger;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
namespace Mimera.GatewayCore.PDC.Logger
{
    /// <summary>
    /// Class implementing the LoggerAPI <see cref="IGatewayCoreGeneralApi"/>
    ///<inheritdoc cref="Api.Logger.ILoggerProvider"/>
    /// </summary>
    public class LoggerAPI : Api.Logger.ILoggerProvider
    {
        /// <summary>
        /// A <see cref="IServicesHandler"/> instance.
        /// </summary>
        private readonly IServicesHandler mServicesHandler;

        /// <summary>
        /// Initializes a new instance <see cref="LoggerAPI"/> class.
        /// </summary>
        /// <param name="servicesHandler">A <see cref="IServicesHandler"/> instance.</param>
        public LoggerAPI(IServicesHandler servicesHandler)
        {
            // Kept as given. The handler is first used when a method resolves the logger service,
            // so a null handler only shows up then.
            mServicesHandler = servicesHandler;
        }

        /// <inheritdoc cref="Api.Logger.ILoggerProvider.CreateRunLogger(Type)"/>
        public ILogger CreateRunLogger(Type type)
        {
            // Whatever ILoggerService the handler returns at call time is used, so a replaced
            // service is picked up without recreating this object.
            return mServicesHandler.GetService<ILoggerService>().CreateRunLogger(type);
        }

        /// <inheritdoc cref="Api.Logger.ILoggerProvider.CreateRunLogger(string)"/>
        public ILogger CreateRunLogger(string category)
        {
            return mServicesHandler.GetService<ILoggerService>().CreateRunLogger(category);
        }

        /// <inheritdoc cref="Api.Logger.ILoggerProvider.CreateCoreLogger(Type)"/>
        public ILogger CreateCoreLogger(Type type)
        {
            return mServicesHandler.GetService<ILoggerService>().CreateCoreLogger(type);
        }

        /// <inheritdoc cref="Api.Logger.ILoggerProvider.CreateCoreLogger(string)"/>
        public ILogger CreateCoreLogger(string category)
        {
            return mServicesHandler.GetService<ILoggerService>().CreateCoreLogger(category);
        }

        /// <inheritdoc cref="Api.Logger.ILoggerProvider.CreateLogger(string, string)"/>
        public ILogger CreateLogger(string loggerName, string category)
        {
            return mServicesHandler.GetService<ILoggerService>().CreateLogger(loggerName, category);
        }

        /// <inheritdoc cref="Microsoft.Extensions.Logging.ILoggerProvider.CreateLogger(string)"/>
        public ILogger CreateLogger(string categoryName)
        {
            // Category-only requests get a run logger, not a core logger, so loggers created
            // through the standard provider method land in the run category.
            return CreateRunLogger(categoryName);
        }

        /// <inheritdoc cref="Api.Logger.ILoggerProvider.EnableLogLevel(string, LogLevel)"/>
        public bool EnableLogLevel(string logNamespace, LogLevel logLevel)
        {
            return mServicesHandler.GetService<ILoggerService>().EnableLogLevel(logNamespace, logLevel);
        }

        /// <inheritdoc cref="Api.Logger.ILoggerProvider.ResetLogLevel(string)"/>
        public void ResetLogLevel(string logNamespace)
        {
            mServicesHandler.GetService<ILoggerService>().ResetLogLevel(logNamespace);
        }

        /// <inheritdoc cref="IDisposable.Dispose()"/>
        public void Dispose()
        {
            // Dispose(bool) holds no cleanup here, so this only matters for a subclass that
            // overrides it. SuppressFinalize follows the standard dispose pattern.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc cref="IDisposable.Dispose()"/>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
