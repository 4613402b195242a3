/*
 * Abstract base for status data sources. Init prepares for a session, GetStatusDataDefinitions
 * describes the available items, and GetCurrentStatusData reads their current values through a
 * connection; subclasses assign Logger.
 */
using System.Collections.Generic;
using GE.Healthcare.UNICORN.PluginAPI;
using Mimera.UNICORN.Common.Session;
using Mimera.UNICORN.SPDC.Session;
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    public abstract class StatusDataHandler
    {
        protected ILogTextMessageAPI Logger;

        internal abstract void Init(ISession session);
        public abstract List<IStatusDataDefinition> GetStatusDataDefinitions(ISession session);
        public abstract List<IStatusData> GetCurrentStatusData(ISession session, IConnection connection);
    }
}
