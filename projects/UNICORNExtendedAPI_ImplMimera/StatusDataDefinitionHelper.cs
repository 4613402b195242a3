/*
 * Builds status data definitions from the strategy's run data definitions and picture data
 * definitions, leaving out excluded components. Both sources go into one dictionary keyed by
 * strategy key. Run data goes in first and the first entry for a key wins, so a run data item
 * hides a picture item with the same key. Unit and decimals come from the analog data, and then an
 * optional conversion entry, found through the external id, overrides them.
 */
using GE.Healthcare.UNICORN.PluginAPI;
using System.Collections.Generic;
using Mimera.UNICORN.Common.Events.EventArguments;
using Mimera.UNICORN.Common.Strategy;
using Mimera.UNICORN.SPDC.Events;
using Mimera.UNICORN.SPDC.Instrument;
using Mimera.UNICORN.SPDC.Session;
using Mimera.UNICORN.SPDC.Strategy;
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    internal class StatusDataDefinitionHelper
    {
        /// <summary>
        /// A null session returns an empty list. sacToExternal is used only to find conversion
        /// entries; every definition keeps its strategy key as Id.
        /// </summary>
        internal List<StatusDataDefinition> GetStatusDataDefinitions(ISession session, Dictionary<int, int> sacToExternal, Dictionary<int, DataConversion> conversion)
        {
            var statusDataDefinitions = new Dictionary<int, StatusDataDefinition>();

            if (session != null)
            {
                var strategy = session.GetStrategyService();
                var excludedComponents = session.GetInstrumentService().GetExcludedComponents();
                var runDataDefinitions = strategy.GetRunDataDefinitions(excludedComponents);

                var pictureDataDefinitions = strategy.GetPictureDataDefinitions(excludedComponents);

                // Must come before the picture data so that run data wins when keys collide.
                StatusDataFromRunDataDefinitions(sacToExternal, conversion, runDataDefinitions, statusDataDefinitions);

                StatusDataFromPictureDataDefinitions(sacToExternal, conversion, pictureDataDefinitions, statusDataDefinitions);
            }
            return new List<StatusDataDefinition>(statusDataDefinitions.Values);
        }

        private static void StatusDataFromPictureDataDefinitions(Dictionary<int, int> sacToExternal,
                                                                 Dictionary<int, DataConversion> conversion,
                                                                 Dictionary<int, PictureDataDefinition> pictureDataDefinitions,
                                                                 Dictionary<int, StatusDataDefinition> statusDataDefinitions)
        {
            foreach (KeyValuePair<int, PictureDataDefinition> item in pictureDataDefinitions)
            {
                // Keys with no mapping fall back to themselves, so with an empty map the
                // conversion is looked up by strategy key.
                if (!sacToExternal.TryGetValue(item.Key, out int id)) id = item.Key;

                bool isDigital;
                string unit;
                int decimals;
                if (item.Value.IsAnalog)
                {
                    var definition = item.Value.GetAnalogData;
                    unit = definition.Unit;
                    decimals = definition.NumberOfDecimals;
                    isDigital = false;
                }
                else
                {
                    unit = string.Empty;
                    decimals = 0;
                    isDigital = true;
                }

                // Only unit and decimals are overridden. For example, an analog item with 2
                // decimals and a conversion entry with 3 decimals and unit X ends up with 3 and X,
                // and stays analog.
                if (conversion.TryGetValue(id, out DataConversion dataInfo))
                {
                    unit = dataInfo.Unit;
                    decimals = dataInfo.Decimals;
                }

                var statusData = new StatusDataDefinition(item.Key, item.Value.Name, unit, decimals, isDigital);
                // Leaves any existing entry unchanged, whether it came from run data or from an
                // earlier picture item.
                if (!statusDataDefinitions.ContainsKey(item.Key)) statusDataDefinitions.Add(item.Key, statusData);
            }
        }

        private static void StatusDataFromRunDataDefinitions(Dictionary<int, int> sacToExternal,
                                                             Dictionary<int, DataConversion> conversion,
                                                             Dictionary<int, RunDataDefinition> runDataDefinitions,
                                                             Dictionary<int, StatusDataDefinition> statusDataDefinitions)
        {
            foreach (KeyValuePair<int, RunDataDefinition> item in runDataDefinitions)
            {
                if (!sacToExternal.TryGetValue(item.Key, out int id)) id = item.Key;

                GetRunDataInfo(item, out string unit, out int decimals, out bool isDigital);

                if (conversion.ContainsKey(id))
                {
                    unit = conversion[id].Unit;
                    decimals = conversion[id].Decimals;
                }

                var statusData = new StatusDataDefinition(item.Key, item.Value.Name, unit, decimals, isDigital);
                if (!statusDataDefinitions.ContainsKey(item.Key)) statusDataDefinitions.Add(item.Key, statusData);
            }
        }

        /// <summary>
        /// Analog items take unit and decimals from their analog data and are not digital; every
        /// other item is digital, with an empty unit and 0 decimals.
        /// </summary>
        internal static void GetRunDataInfo(KeyValuePair<int, RunDataDefinition> item, out string unit, out int decimals, out bool isDigital)
        {
            if (item.Value.IsAnalog)
            {
                var definition = item.Value.GetAnalogData;
                unit = definition.Unit;
                decimals = definition.NumberOfDecimals;
                isDigital = false;
            }
            else
            {
                unit = string.Empty;
                decimals = 0;
                isDigital = true;
            }
        }
    }
}
