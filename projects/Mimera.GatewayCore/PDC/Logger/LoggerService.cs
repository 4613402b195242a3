/*
 * Makes gateway logging available in two ways. As an ILoggerService, its methods forward straight
 * to the static GatewayLogger.Logger. Once Initialize runs, it also registers an API factory under
 * a fixed name on the shared GatewayCoreAbstractApiFactory instance, so modules can obtain
 * LoggerAPI objects. Initialize must run before that factory is reachable, and explicit Dispose
 * removes the registration again. A lock-guarded flag lets disposal take effect once; the
 * finalizer path only sets the flag.
 */
using System;

using Mimera.GatewayCore.Api.Logger;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Mimera.GatewayCore.GatewayLogger;

namespace Mimera.GatewayCore.PDC.Logger
{
    /// <summary>
    /// Class implementing the ILoggerService
    /// </summary>
    /// <seealso cref="IService"/>
    /// <seealso cref="Api.Logger.ILoggerProvider"/>
    public class LoggerService : ILoggerService
    {
        /// <summary>
        /// Guards mDisposed for Dispose and IsDisposed. The C# lock is reentrant, which
        /// Dispose(bool) relies on when it reads IsDisposed while already holding it.
        /// </summary>
        private readonly object mLock = new object();
        private IServicesHandler mServicesHandler;
        /// <summary>
        /// Key used both to register the factory and later to look it up and remove it, so both
        /// sides must use the same name.
        /// </summary>
        private const string ApiFactoryName = "GatewayLoggerFactory";
        private bool mDisposed;

        /// <inheritdoc cref="IService.Initialize(IServicesHandler)"/>
        public void Initialize(IServicesHandler serviceHandler)
        {
            // Stored before registering because the factory captures this handler and passes it to
            // every LoggerAPI it creates.
            mServicesHandler = serviceHandler;

            //Make Gateway Core APIs available to modules
            CreateAndRegisterfactory();
        }

        private void CreateAndRegisterfactory()
        {
            GatewayCoreAbstractApiFactory.UniqueInstance.RegisterApiFactory(ApiFactoryName, new LoggerAPIFactory(mServicesHandler));
        }

        /// <summary>
        /// Static because it touches only the shared factory registry. It checks for an existing
        /// registration first, so a service whose Initialize never ran does not try to remove a
        /// missing entry. It swallows GatewayCoreApiNotInitializedException, so disposal does not
        /// throw when the core API registry is unavailable.
        /// </summary>
        private static void UnregisterAPIFactory()
        {
            try
            {
                GatewayCoreAbstractApiFactory apiFactory = GatewayCoreAbstractApiFactory.UniqueInstance;
                if (apiFactory.GetApiFactory(ApiFactoryName) != null)
                {
                    apiFactory.UnregisterApiFactory(ApiFactoryName);
                }
            }
            catch (GatewayCoreApiNotInitializedException)
            {
            }
        }

        /// <inheritdoc cref="ILoggerProvider.CreateRunLogger(Type)"/>
        public Microsoft.Extensions.Logging.ILogger CreateRunLogger(Type type)
        {
            return GatewayLogger.Logger.CreateRunLogger(type);
        }

        /// <inheritdoc cref="ILoggerProvider.CreateRunLogger(string)"/>
        public Microsoft.Extensions.Logging.ILogger CreateRunLogger(string category)
        {
            return GatewayLogger.Logger.CreateRunLogger(category);
        }

        /// <inheritdoc cref="ILoggerProvider.CreateCoreLogger(string)"/>
        public Microsoft.Extensions.Logging.ILogger CreateCoreLogger(string category)
        {
            return GatewayLogger.Logger.CreateCoreLogger(category);
        }

        /// <inheritdoc cref="ILoggerProvider.CreateCoreLogger(Type)"/>
        public Microsoft.Extensions.Logging.ILogger CreateCoreLogger(Type type)
        {
            return GatewayLogger.Logger.CreateCoreLogger(type);
        }

        /// <inheritdoc cref="ILoggerProvider.CreateLogger(string)"/>
        public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
        {
            // Single-category requests are treated as run loggers, the same mapping LoggerAPI
            // uses.
            return CreateRunLogger(categoryName);
        }

        /// <inheritdoc cref="ILoggerProvider.CreateLogger(string, string)"/>
        public Microsoft.Extensions.Logging.ILogger CreateLogger(string loggerName, string category)
        {
            return GatewayLogger.Logger.CreateLogger(loggerName, category);
        }

        /// <inheritdoc cref="ILoggerProvider.EnableLogLevel(string, Microsoft.Extensions.Logging.LogLevel)"/>
        public bool EnableLogLevel(string logNamespace, Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            return GatewayLogger.Logger.EnableLogLevel(logNamespace, logLevel);
        }

        /// <inheritdoc cref="ILoggerProvider.ResetLogLevel(string)"/>
        public void ResetLogLevel(string logNamespace)
        {
            GatewayLogger.Logger.ResetLogLevel(logNamespace);
        }

        protected bool IsDisposed
        {
            get
            {
                lock (mLock)
                {
                    return mDisposed;
                }
            }
        }

        /// <inheritdoc cref="IDisposable.Dispose()"/>
        public void Dispose()
        {
            Dispose(true);
            // After explicit disposal the finalizer would have nothing left to do, so it is
            // suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="LoggerService"/> class.
        /// </summary>
        ~LoggerService()
        {
            Dispose(false);
        }

        /// <inheritdoc cref="IDisposable.Dispose()"/>
        protected virtual void Dispose(bool disposing)
        {
            // Both Dispose (passing true) and the finalizer (passing false) come through here. The
            // flag check makes every call after the first a no-op.
            lock (mLock)
            {
                if (!IsDisposed)
                {
                    // Unregistering touches other managed objects, so it runs only on explicit
                    // disposal and never from the finalizer.
                    if (disposing)
                    {
                        UnregisterAPIFactory();
                    }

                    mDisposed = true;
                }
            }
        }
    }
}
