/*
 * Builds status value definitions from the run data and picture data definitions that the
 * session's strategy service returns for non-excluded components. Each SAC id is first mapped to
 * an external id, or kept when unmapped, and that external id selects an optional conversion rule
 * that replaces the unit and decimals. Run data is processed before picture data, and the first
 * definition for a SAC id is kept, so run data wins on a clash. StatusDataDefinition is the
 * immutable result type.
 */
using System.Collections.Specialized;
using System.Collections.Generic;
using GE.Healthcare.UNICORN.Common.Strategy;
using GE.Healthcare.UNICORN.SPDC.Session;
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    /// <summary>
    /// Immutable; Id holds the SAC id, not the external id, because the helper passes item.Key.
    /// </summary>
    class StatusDataDefinition : IStatusDataDefinition
    {
        public StatusDataDefinition(int id, string name, string unit, int precision, bool isDigital)
        {
            Id = id;
            Name = name;
            Unit = unit;
            Precision = precision;
            IsDigital = isDigital;
        }

        public int Id { get; }
        public string Name { get; }
        public string Unit { get; }
        public int Precision { get; }
        public bool IsDigital {get; }
    }

     class StatusDataDefinitionHelper
    {
        /// <summary>
        /// Retrieves status data definitions from the strategy service of the current UNICORN session.
        /// </summary>
        /// <param name="session">Current UNICORN session.</param>
        /// <param name="sacToExternal">Mapping of UNICORN SAC ID to UnicornExtendedAPI external ID.</param>
        /// <param name="conversion">Data conversion rule dictionary.</param>
        /// <returns>List of status data definitions.</returns>
        internal List<StatusDataDefinition> GetStatusDataDefinitions(ISession session, Dictionary<int, int> sacToExternal, Dictionary<int, DataConversion> conversion)
        {
            Dictionary<int, StatusDataDefinition> statusDataDefinitions = new Dictionary<int, StatusDataDefinition>();
            // A null session yields an empty list.
            if (session != null)
            {
                GE.Healthcare.UNICORN.SPDC.Strategy.IStrategyService strategyService = session.GetStrategyService();
                StringCollection excludedComponentsNames = session.GetInstrumentService().GetExcludedComponents();
                Dictionary<int, RunDataDefinition> runDataDefinitions = strategyService.GetRunDataDefinitions(excludedComponentsNames);
                Dictionary<int, PictureDataDefinition> pictureDataDefinitions = strategyService.GetPictureDataDefinitions(excludedComponentsNames);
                // Run data goes first, so its definitions take precedence when a SAC id appears in
                // both dictionaries.
                StatusDataFromRunDataDefinitions(sacToExternal, conversion, runDataDefinitions, statusDataDefinitions);
                StatusDataFromPictureDataDefinitions(sacToExternal, conversion, pictureDataDefinitions, statusDataDefinitions);
            }
            return new List<StatusDataDefinition>(statusDataDefinitions.Values);
        }

        /// <summary>
        /// Converts a Dictionary of PictureDataDefinitions to StatusDataDefinitions and adds it to the provided dictionary.
        /// </summary>
        /// <param name="sacToExternal">Mapping of UNICORN SAC ID to UnicornExtendedAPI external ID.</param>
        /// <param name="conversion">Data conversion rule dictionary.</param>
        /// <param name="pictureDataDefinitions">Dictionary of PictureDataDefinitions.</param>
        /// <param name="statusDataDefinitions">Dictionary where StatusDataDefinitions will be inserted.</param>
        private static void StatusDataFromPictureDataDefinitions(Dictionary<int, int> sacToExternal, Dictionary<int, DataConversion> conversion, Dictionary<int, PictureDataDefinition> pictureDataDefinitions, Dictionary<int, StatusDataDefinition> statusDataDefinitions)
        {
            foreach (var item in pictureDataDefinitions)
            {
                // Unmapped SAC ids fall back to themselves as the external id, so with an empty
                // map the conversion is looked up by SAC id.
                if (!sacToExternal.TryGetValue(item.Key, out int id))
                {
                    id = item.Key;
                }
                int decimals;
                bool isDigital;
                string unit;
                // Analog items take their unit and decimals from their analog data; digital ones
                // get an empty unit, 0 decimals and IsDigital true.
                if (item.Value.IsAnalog)
                {
                    GE.Healthcare.UNICORN.Common.Strategy.ParameterData analogData = item.Value.GetAnalogData;
                    unit = analogData.Unit;
                    decimals = analogData.NumberOfDecimals;
                    isDigital = false;
                }
                else
                {
                    unit = string.Empty;
                    decimals = 0;
                    isDigital = true;
                }

                // A conversion overrides the unit and decimals but leaves IsDigital unchanged. For
                // example, SAC 101 mapped to 5, with a rule for 5 giving 3 decimals and unit "mL",
                // produces definition 101 with "mL" and precision 3, whatever the analog data
                // said.
                if (conversion.TryGetValue(id, out DataConversion conversionOut))
                {
                    unit = conversionOut.Unit;
                    decimals = conversionOut.Decimals;
                }

                StatusDataDefinition statusData = new StatusDataDefinition(item.Key, item.Value.Name, unit, decimals, isDigital);
                // A SAC id already present, whether from run data or an earlier entry, is not
                // replaced.
                if (!statusDataDefinitions.ContainsKey(item.Key))
                {
                    statusDataDefinitions.Add(item.Key, statusData);
                }
            }
        }

        /// <summary>
        /// Converts a Dictionary of RunDataDefinitions to StatusDataDefinitions and adds it to the provided dictionary.
        /// </summary>
        /// <param name="sacToExternal">Mapping of UNICORN SAC ID to UnicornExtendedAPI external ID.</param>
        /// <param name="conversion">Data conversion rule dictionary.</param>
        /// <param name="runDataDefinitions">Dictionary of RunDataDefinitions.</param>
        /// <param name="statusDataDefinitions">Dictionary where StatusDataDefinitions will be inserted.</param>
        private static void StatusDataFromRunDataDefinitions(Dictionary<int, int> sacToExternal, Dictionary<int, DataConversion> conversion, Dictionary<int, RunDataDefinition> runDataDefinitions, Dictionary<int, StatusDataDefinition> statusDataDefinitions)
        {
            foreach (var item in runDataDefinitions)
            {
                if (!sacToExternal.TryGetValue(item.Key, out int id))
                {
                    id = item.Key;
                }
                // Uses the same analog/digital split as the picture path.
                GetRunDataInfo(item, out string unit, out int decimals, out bool isDigital);
                // Looks up the conversion by external id and overrides the unit and decimals, as
                // in the picture path.
                if (conversion.ContainsKey(id))
                {
                    unit = conversion[id].Unit;
                    decimals = conversion[id].Decimals;
                }

                StatusDataDefinition statusData = new StatusDataDefinition(item.Key, item.Value.Name, unit, decimals, isDigital);
                if (!statusDataDefinitions.ContainsKey(item.Key))
                {
                    statusDataDefinitions.Add(item.Key, statusData);
                }
            }
        }

        /// <summary>
        /// Reads the unit, decimals and digital flag from a run data definition. Analog items give
        /// their parameter data's unit and decimals; anything else is treated as digital, with an
        /// empty unit and 0 decimals.
        /// </summary>
        internal static void GetRunDataInfo(
            KeyValuePair<int, RunDataDefinition> item,
            out string unit,
            out int decimals,
            out bool isDigital)
        {
            if (item.Value.IsAnalog)
            {
                GE.Healthcare.UNICORN.Common.Strategy.ParameterData analogData = item.Value.GetAnalogData;
                unit = analogData.Unit;
                decimals = analogData.NumberOfDecimals;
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
