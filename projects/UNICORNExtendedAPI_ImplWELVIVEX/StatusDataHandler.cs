/*
 * Contract for status data handlers: Init prepares the handler from a session, and definitions and
 * current values are then read per session and connection; subclasses assign Logger.
 */
using GE.Healthcare.UNICORN.PluginAPI;
using GE.Healthcare.UNICORN.SPDC.Session;
using System.Collections.Generic;
using GE.Healthcare.UNICORN.Common.Session;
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
