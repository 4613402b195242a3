/*
 * Configures the Nancy web host. It serves static folders and views from a fixed root path,
 * registers the shared dashboard access object in the container, and loads two modules. Each
 * request first passes a per-client rate limit keyed on the caller's address, and an over-limit
 * request is answered with 429 before routing. Route responses get security and no-cache headers
 * in an after-request hook. Static files get the same security headers through a wrapped
 * convention, which also gives images, scripts, styles and fonts long caching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CADashboard.Models;
using Mimera.UNICORN.Security.AccessControl;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.Responses;
using Nancy.TinyIoc;
using System.Runtime.Caching;
using Microsoft.Extensions.Logging;

namespace CADashboard
{
    /// <summary>
    /// Gives Nancy a root path fixed at construction; the static content directories and views are
    /// resolved against it.
    /// </summary>
    public class CustomRootPathProvider : IRootPathProvider, IHideObjectMembers
    {
        private readonly string mRootPath;

        public CustomRootPathProvider(string rootPath)
        {
            mRootPath = rootPath;
        }

        public string GetRootPath()
        {
            return mRootPath;
        }
    }

    /// <summary>
    /// Counter of accepted requests for one client; it is a reference type, so incrementing it
    /// changes the cached entry without re-adding it.
    /// </summary>
    public class ThrottleToken
    {
        public int NumberOfRequests { get; set; }
    }

    /// <summary>
    /// Limits how many distinct clients are tracked and how many requests each may make in a
    /// one-minute window, using an in-process MemoryCache whose entries expire on their own.
    /// </summary>
    public class ThrottleCache : IDisposable
    {
        private static readonly ILogger Logger = CADashboard.Logger.Instance;
        private readonly MemoryCache mClientCache;
        private readonly int mMaxClients;
        private readonly int mMaxRequests;
        /// <summary>
        /// Guards lookups, counter updates and the disposed flag; the lock is re-entrant, so
        /// Dispose can read IsDisposed while already holding it.
        /// </summary>
        private readonly object mLock = new object();
        private bool mDisposed;

        public ThrottleCache(int maxClients, int maxRequests)
        {
            Logger.LogTrace("ThrottleCache; starting up, maxClients: " + maxClients + " maxRequests: " + maxRequests);
            mClientCache = new MemoryCache("ThrottleClientCache");
            mMaxClients = maxClients;
            mMaxRequests = maxRequests;
        }

        /// <summary>
        /// Returns true when the caller must be refused. An unknown client is admitted only while
        /// fewer than mMaxClients are cached; otherwise it is refused without being tracked. Check
        /// and increment run under one lock, so two concurrent requests cannot both pass on the
        /// same count.
        /// </summary>
        public bool IsRateExceeded(string client)
        {
            lock (mLock)
            {
                var clientToken = mClientCache.Get(client) as ThrottleToken;
                if (clientToken == null)
                {
                    if (mClientCache.GetCount() >= mMaxClients)
                    {
                        Logger.LogTrace("ThrottleCache; too many clients, denying access for client: " + client + " Limit is: " + mMaxClients + " clients.");
                        return true;
                    }

                    Logger.LogDebug("ThrottleCache, adding new client: " + client);
                    clientToken = new ThrottleToken();
                    // Absolute expiry fixes the window instead of sliding it: a client first seen
                    // at time t is forgotten at t + 60 s however many requests came in between,
                    // then starts again from zero. Until then it also counts toward mMaxClients.
                    mClientCache.Add(client, clientToken, DateTimeOffset.Now.AddMinutes(1));
                }

                // Checked before the increment below, so the value compared is the number of
                // requests already accepted in this window; refused requests are not counted.
                if (clientToken.NumberOfRequests > mMaxRequests)
                {
                    Logger.LogTrace("ThrottleCache; too many requests, denying access for client: " + client + " Limit is: " + mMaxRequests + " requests/minute.");
                    return true;
                }

                clientToken.NumberOfRequests++;
                return false;
            }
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

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ThrottleCache()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (mLock)
            {
                if (!IsDisposed)
                {
                    mClientCache.Dispose();
                    mDisposed = true;
                }
            }
        }
    }
    
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        private readonly CADashboardAccess mCADashboardAccess;
        private readonly CustomRootPathProvider mRootPathProvider;
        private readonly ThrottleCache mThrottleCache;

        public Bootstrapper(CADashboardAccess caDashboardAccess, string rootPath, int maxClients, int maxRequests)
        {
            mCADashboardAccess = caDashboardAccess;
            mRootPathProvider = new CustomRootPathProvider(rootPath);
            mThrottleCache = new ThrottleCache(maxClients, maxRequests);
        }

        protected override IRootPathProvider RootPathProvider => mRootPathProvider;

        protected override void ApplicationStartup(TinyIoCContainer container,
            Nancy.Bootstrapper.IPipelines pipelines)
        {
            // With a null argument the method returns before the base startup, so nothing is
            // registered and neither pipeline hook is added.
            if (container == null)
            {
                Logger.Instance.LogError($"{nameof(ApplicationStartup)} called with invalid parameter 'container' (null)");
                return;
            }

            if (pipelines == null)
            {
                Logger.Instance.LogError($"{nameof(ApplicationStartup)} called with invalid parameter 'pipelines' (null)");
                return;
            }

            base.ApplicationStartup(container, pipelines);

            // Registers this existing instance, so modules that resolve the type receive the
            // object passed to the constructor.
            container.Register(mCADashboardAccess);

            // Put at the start of the before-request pipeline so throttling runs ahead of other
            // before-hooks. Returning a status code ends the request with that code; returning
            // null lets it continue.
            pipelines.BeforeRequest.AddItemToStartOfPipeline(ctx =>
            {
                if (mThrottleCache.IsRateExceeded(ctx.Request.UserHostAddress))
                {
                    return HttpStatusCode.TooManyRequests;
                }

                return null;
            });

            // Added at the end, so these values replace any headers of the same name set by the
            // route or by earlier after-hooks.
            pipelines.AfterRequest.AddItemToEndOfPipeline(ctx =>
            {
                ctx.Response.Headers["X-Frame-Options"] =
                    "deny"; //Dont allow any other sites to show this in an iframe.
                ctx.Response.Headers["X-Content-Type-Options"] =
                    "nosniff"; //Stop any browser sniffing MIME type if it thinks a js file is a jpeg or similar, we set the type ourselves giving this flag.
                ctx.Response.Headers["Cache-Control"] =
                    "no-cache, no-store, must-revalidate"; //Default should be no caching.
                ctx.Response.Headers["Pragma"] = "no-cache"; //Needed incase the browser is a bit old and doesnt support Cache-Control
                ctx.Response.Headers["X-XSS-Protection"] =
                    "1; mode=block"; //Dont let any XSS attacks through, just block.
                ctx.Response.Headers["Strict-Transport-Security"] =
                    "max-age=15552000; includeSubDomains; preload"; //Force https. Note: max-age=6 months. Also possibility to submit to Google for "preloading"
                ctx.Response.Headers["Content-Security-Policy"] =
                    "default-src 'none'; script-src 'self'; connect-src 'self'; img-src 'self'; style-src 'self' 'unsafe-inline';base-uri 'self';form-action 'self'; font-src 'self'";
            });
        }

        /// <summary>
        /// Maps each URL folder to the same-named directory under the root path through the
        /// header-adding wrapper. With a null argument neither these nor the base conventions are
        /// applied.
        /// </summary>
        protected override void ConfigureConventions(NancyConventions nancyConventions)
        {
            if (nancyConventions == null)
            {
                Logger.Instance.LogError($"{nameof(ConfigureConventions)} called with invalid value (null)");
                return;
            }

            nancyConventions.StaticContentsConventions.Add(AddResponseHeaders("css", "css"));
            nancyConventions.StaticContentsConventions.Add(AddResponseHeaders("images", "images"));
            nancyConventions.StaticContentsConventions.Add(AddResponseHeaders("js", "js"));
            nancyConventions.StaticContentsConventions.Add(AddResponseHeaders("lib", "lib"));
            nancyConventions.StaticContentsConventions.Add(AddResponseHeaders("views", "views"));

            base.ConfigureConventions(nancyConventions);
        }

        /// <summary>
        /// Wraps Nancy's directory convention: requestedPath is the URL prefix and contentPath the
        /// folder under the root path. When the request is outside that folder the inner builder
        /// yields null, and that null is returned unchanged so other conventions can still handle
        /// the request.
        /// </summary>
        private static Func<NancyContext, string, Response> AddResponseHeaders(string requestedPath, string contentPath)
        {
            var responseBuilder = StaticContentConventionBuilder.AddDirectory(requestedPath, contentPath);

            return (ctx, root) =>
            {
                var response = responseBuilder(ctx, root);
                if (response != null)
                {
                    response.Headers["X-Frame-Options"] =
                        "deny"; //Dont allow any other sites to show this in an iframe.
                    response.Headers["X-Content-Type-Options"] =
                        "nosniff"; //Stop any browser sniffing MIME type if it thinks a js file is a jpeg or similar, we set the type ourselves giving this flag.
                    response.Headers["X-XSS-Protection"] =
                        "1; mode=block"; //Dont let any XSS attacks through, just block.
                    response.Headers["Strict-Transport-Security"] =
                        "max-age=15552000; includeSubDomains; preload"; //Force https. Note: max-age=6 months. Also possibility to submit to Google for "preloading"
                    response.Headers["Content-Security-Policy"] =
                        "default-src 'none'; script-src 'self'; connect-src 'self'; img-src 'self'; style-src 'self' 'unsafe-inline';base-uri 'self';form-action 'self'; font-src 'self'";

                    // Matched as case-sensitive substrings of the content type: "image/png",
                    // "application/javascript", "text/css" and "font/woff2" all match, while
                    // "text/html" does not.
                    var types = new[] {"image", "javascript", "css", "font"};

                    if (response.ContentType != null && types.Any(response.ContentType.Contains))
                    {
                        // 31536000 seconds is 365 days; with immutable the browser does not
                        // revalidate, so a changed asset is only picked up under a new URL.
                        response.Headers["Cache-Control"] = "max-age=31536000, immutable";
                    }
                    else
                    {
                        // Everything else, including responses without a content type, is kept out
                        // of caches, as the after-request hook does for routes.
                        response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
                        response.Headers["Pragma"] = "no-cache";
                    }
                }

                return response;
            };
        }

        /// <summary>
        /// Listing modules explicitly means only these two are loaded instead of the ones Nancy
        /// would find by scanning, so a new module must be added here.
        /// </summary>
        protected override IEnumerable<ModuleRegistration> Modules
        {
            get
            {
                var moduleRegistrations = new List<ModuleRegistration>();
                var mainModule = new ModuleRegistration(typeof(Modules.MainModule));
                var restModule = new ModuleRegistration(typeof(Modules.RestModule));
                moduleRegistrations.Add(mainModule);
                moduleRegistrations.Add(restModule);
                return moduleRegistrations;
            }
        }
    }
}
