/*
 * Limits how many distinct clients are tracked and how many requests each may make, using an
 * in-memory cache where each client key holds a counter that expires one minute after that
 * client's first request. IsRateExceeded does the lookup, add and increment as one step under a
 * lock. Dispose releases the cache.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Runtime.Caching;

namespace DataLinkAdapter
{
    public class ThrottleToken
    {
        public int NumberOfRequests { get; set; }
    }

    public class ThrottleCache : IDisposable
    {
        /// <summary>
        /// Read once when the type is first used, so Logger.Instance must already be set by then;
        /// later reassignments are not seen.
        /// </summary>
        private static readonly ILogger mLogger = Logger.Instance;

        private readonly MemoryCache mClientCache;
        private readonly int mMaxClients;
        private readonly int mMaxRequests;
        private bool mDisposed;
        private readonly object mLock = new object();

        public ThrottleCache(int maxClients, int maxRequests)
        {
            mLogger.LogTrace("ThrottleCache; starting up, maxClients: " + maxClients + " maxRequests: " + maxRequests);

            mClientCache = new MemoryCache("ThrottleClientCache");
            mMaxClients = maxClients;
            mMaxRequests = maxRequests;
        }

        public bool IsRateExceeded(string client)
        {
            lock (mLock)
            {
                // The cast yields null both for an unknown client and for an entry that has
                // expired.
                var clientToken = mClientCache.Get(client) as ThrottleToken;

                if (clientToken == null)
                {
                    // A new client is refused once the cache holds mMaxClients entries; a refused
                    // client is not added, and room frees up only as entries expire.
                    if (mClientCache.GetCount() >= mMaxClients)
                    {
                        mLogger.LogTrace("ThrottleCache; too many clients, denying access for client: " + client + " Limit is: " + mMaxClients + " clients.");
                        return true;
                    }
                    else
                    {
                        mLogger.LogDebug("ThrottleCache, adding new client: " + client);
                        clientToken = new ThrottleToken();
                        // The expiry is absolute, so the counter resets one minute after the
                        // client's first request, not after its last.
                        mClientCache.Add(client, clientToken, DateTimeOffset.Now.AddMinutes(1));
                    }
                }

                // The check comes before the increment, so refused requests do not add to the
                // count.
                if (clientToken.NumberOfRequests > mMaxRequests)
                {
                    mLogger.LogTrace("ThrottleCache; too many requests, denying access for client: " + client + " Limit is: " + mMaxRequests + " requests/minute.");
                    return true;
                }
                else
                {
                    clientToken.NumberOfRequests++;
                }

                return false;
            }
        }

        // Dispose implementation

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
}
