/*
 * Event payload carrying one status value, which stays fixed after construction because its setter
 * is private.
 */
using System;
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    public class SystemStatusEventArgs : EventArgs
    {
        public SystemStatusEventArgs(IStatusData status)
        {
            StatusData = status;
        }
        public IStatusData StatusData { get; private set; }
    }
}
