/*
 * Sets up a Nancy host that serves only DataLinkAdapterMainModule from a custom root path. At
 * startup it registers the supplied adapter list in the IoC container. It also adds a check before
 * each request that answers 429 Too Many Requests when the ThrottleCache reports that the client
 * address has exceeded its rate.
 */
using Mimera.GatewayCore.Api.Adapter;
using DataLinkAdapter.Modules;
using Microsoft.Extensions.Logging;
using Nancy;
using Nancy.Bootstrapper;
using System.Collections.Generic;

namespace DataLinkAdapter
{
    public class DataLinkAdapterBootstrapper : DefaultNancyBootstrapper
    {
        private readonly IList<IAdapter> mDesiredAdapters;
        private readonly CustomRootPathProvider mRootPathProvider;
        private readonly ThrottleCache mThrottleCache;

        public DataLinkAdapterBootstrapper(IList<IAdapter> desiredAdapters, string rootPath, int maxClients,
            int maxRequests)
        {
            mDesiredAdapters = desiredAdapters;
            mRootPathProvider = new CustomRootPathProvider(rootPath);
            mThrottleCache = new ThrottleCache(maxClients, maxRequests);
        }

        protected override IRootPathProvider RootPathProvider => mRootPathProvider;

        protected override void ApplicationStartup(Nancy.TinyIoc.TinyIoCContainer container, IPipelines pipelines)
        {
            // If either argument is null, startup logs and returns before calling the base, so no
            // adapters are registered and no throttling is installed.
            if (container == null)
            {
                Logger.Instance.LogError(
                    "ApplicationStartup called with invalid parameter 'container' (null)");
                return;
            }

            if (pipelines == null)
            {
                Logger.Instance.LogError(
                    "ApplicationStartup called with invalid parameter 'pipelines' (null)");
                return;
            }

            base.ApplicationStartup(container, pipelines);

            // TinyIoC infers the registration type as IList<IAdapter>, so modules must ask for
            // that exact type.
            container.Register(mDesiredAdapters);

            // Putting the check at the start of the pipeline rejects throttled clients before any
            // other before-request hook runs.
            pipelines.BeforeRequest.AddItemToStartOfPipeline(ctx =>
            {
                if (mThrottleCache.IsRateExceeded(ctx.Request.UserHostAddress))
                {
                    return HttpStatusCode.TooManyRequests;
                }

                // Returning null tells Nancy to continue processing the request normally.
                return null;
            });
        }

        /// <summary>
        /// Overriding this replaces Nancy's module discovery, so only the listed module is served.
        /// </summary>
        protected override IEnumerable<ModuleRegistration> Modules
        {
            get
            {
                var result = new List<ModuleRegistration>();

                var desiredModule = new ModuleRegistration(typeof(DataLinkAdapterMainModule));
                result.Add(desiredModule);

                return result;
            }
        }

        private Response HandleTooManyRequests(NancyContext ctx)
        {
            if (mThrottleCache.IsRateExceeded(ctx.Request.UserHostAddress))
            {
                return HttpStatusCode.TooManyRequests;
            }

            return null;
        }
    }
}
