/*
 * Holds one lazily created, process-wide DataLinkAdapterAccess that exposes the gateway access
 * interface and carries an AccessControl object. The adapter assigns AccessControl when it starts
 * its web server, so the property stays null until then.
 */
using System;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Mimera.UNICORN.Security.AccessControl;

namespace DataLinkAdapter
{
    public partial class DataLinkAdapterAccess : IGatewayAccess
    {
        // This section of code is from Microsoft and is to be used to avoid concurrency problems
        // See: https://msdn.microsoft.com/en-us/library/ff650316.aspx

        private static readonly object ComponentLocker = new object();
        /// <summary>
        /// Volatile, so a thread that skips the lock on the first null check sees either null or a
        /// fully constructed instance.
        /// </summary>
        private static volatile DataLinkAdapterAccess mInstance;

        public static DataLinkAdapterAccess Instance
        {
            get
            {
                // Double-checked locking
                if (mInstance == null)
                {
                    lock (ComponentLocker)
                    {
                        if (mInstance == null)
                        {
                            mInstance = new DataLinkAdapterAccess();
                        }
                    }
                }

                return mInstance;
            }
        }

        // IGatewayAccess

        public IAccessControl AccessControl { get; set; }

    }

}
