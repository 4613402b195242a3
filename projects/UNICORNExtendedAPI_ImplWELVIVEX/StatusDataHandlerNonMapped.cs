/*
 * Status data handler with no id mapping, so status ids are the SAC ids. Init caches run data and
 * picture data definitions for non-excluded components. GetCurrentStatusData reads live run and
 * picture values over a connection and uses those cached definitions to interpret them, so before
 * Init the values arrive without content. Definitions are produced separately through
 * StatusDataDefinitionHelper with empty maps, which keeps native units and decimals.
 */
using GE.Healthcare.UNICORN.Common.InstrumentState;
using GE.Healthcare.UNICORN.Common.Session;
using GE.Healthcare.UNICORN.Common.Strategy;
using GE.Healthcare.UNICORN.PDC.InstrumentState;
using GE.Healthcare.UNICORN.PluginAPI;
using GE.Healthcare.UNICORN.SPDC.Session;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    public class StatusDataHandlerNonMapped : StatusDataHandler
    {
        /// <summary>
        /// Empty until Init runs, and still empty when Init receives a null session.
        /// </summary>
        Dictionary<int, RunDataDefinition> mRunDataDefinitions = new Dictionary<int, RunDataDefinition>();
        Dictionary<int, PictureDataDefinition> mPictureDataDefinitions = new Dictionary<int, PictureDataDefinition>();

        public StatusDataHandlerNonMapped(ILogTextMessageAPI logger)
        {
            Logger = logger;
        }

        internal override void Init(ISession session)
        {
            if (session != null)
            {
                GE.Healthcare.UNICORN.SPDC.Strategy.IStrategyService strategyService = session.GetStrategyService();
                StringCollection excludedComponentsNames = session.GetInstrumentService().GetExcludedComponents();
                mRunDataDefinitions = strategyService.GetRunDataDefinitions(excludedComponentsNames);
                mPictureDataDefinitions = strategyService.GetPictureDataDefinitions(excludedComponentsNames);
            }
        }

        /// <summary>
        /// Creates definition of status values.
        /// </summary>
        /// <param name="session">UNICORN session</param>
        /// <returns>List of StatusDataDefinitions</returns>
        public override List<IStatusDataDefinition> GetStatusDataDefinitions(ISession session)
        {
            StatusDataDefinitionHelper helper = new StatusDataDefinitionHelper();
            // Definitions are re-read from the session on each call rather than taken from the
            // Init cache; the empty mapping and conversion dictionaries leave ids and units
            // unchanged.
            return new List<IStatusDataDefinition>(helper.GetStatusDataDefinitions(session, new Dictionary<int, int>(), new Dictionary<int, DataConversion>()));
        }

        /// <summary>
        /// Reads the current run data and picture data and converts them to status data.
        /// </summary>
        /// <param name="session">UNICORN session</param>
        /// <param name="connection">Connection used to read the data</param>
        /// <returns>List of status data</returns>
        public override List<IStatusData> GetCurrentStatusData(ISession session, IConnection connection)
        {
            Dictionary<int, StatusData> currentStatusValues = new Dictionary<int, StatusData>();
            // A null session or connection yields an empty list.
            if (session != null && connection != null)
            {
                GE.Healthcare.UNICORN.SPDC.InstrumentState.IInstrumentStateService instrumentStateService = session.GetInstrumentStateService();
                Hashtable runData = instrumentStateService.GetRunData(connection);
                Hashtable pictureData = instrumentStateService.GetPictureData(connection);

                // The foreach casts each key to int; entries whose value is not a RunDataItem are
                // skipped.
                foreach (int key in runData.Keys)
                {
                    int id = key;
                    if (runData[key] is RunDataItem value)
                    {
                        StatusData statusData = GetRunDataAsStatusData(key, value.Value, mRunDataDefinitions, id);
                        // Run data is added first, so for an id present in both tables the run
                        // data value is kept and the picture value is dropped.
                        if (!currentStatusValues.ContainsKey(id))
                        {
                            currentStatusValues.Add(id, statusData);
                        }
                    }
                }

                foreach (int key in pictureData.Keys)
                {
                    int id = key;
                    if (pictureData[key] is PictureDataItem value)
                    {
                        StatusData statusData = GetPictureDataAsStatusData(key, value.Value, mPictureDataDefinitions, id);
                        if (!currentStatusValues.ContainsKey(id))
                        {
                            currentStatusValues.Add(id, statusData);
                        }
                    }
                }
            }
            return new List<IStatusData>(currentStatusValues.Values);
        }

        /// <summary>
        /// Copies the first element of the picture value into ValueFloat, ValueInt or ValueString
        /// according to its runtime type. A null or empty list, a key missing from the cached
        /// definitions, or any other element type gives a StatusData with only Id and TimeStamp
        /// set.
        /// </summary>
        private StatusData GetPictureDataAsStatusData(int key, System.Collections.ArrayList value, Dictionary<int, PictureDataDefinition> pictureDataDictionary, int externalId)
        {
            StatusData status = new StatusData
            {
                Id = externalId
            };

            if (value != null && value.Count > 0)
            {
                if (pictureDataDictionary.ContainsKey(key))
                {
                    if (value[0] is float f)
                    {
                        status.ValueFloat = f;
                    }
                    else
                    if (value[0] is int i)
                    {
                        status.ValueInt = i;
                    }
                    else
                    if (value[0] is string s)
                    {
                        status.ValueString = s;
                    }
                }
                status.Id = externalId;
            }

            return status;
        }

        /// <summary>
        /// Works like the picture conversion, except every value ends up in ValueString: floats and
        /// ints are formatted by the definition's GetValueText, and strings are taken as they are.
        /// For example, a first element 2.5f for a known key becomes definition.GetValueText(2.5f),
        /// while an empty list leaves all value fields null.
        /// </summary>
        private StatusData GetRunDataAsStatusData(int key, System.Collections.ArrayList value, Dictionary<int, RunDataDefinition> runDataDictionary, int externalId)
        {
            StatusData status = new StatusData
            {
                Id = externalId
            };

            if (value != null && value.Count > 0)
            {
                if (runDataDictionary.ContainsKey(key))
                {
                    RunDataDefinition definition = runDataDictionary[key];
                    if (value[0] is float floatValue)
                    {
                        status.ValueString = definition.GetValueText(floatValue);
                    }
                    else
                    if (value[0] is int intValue)
                    {
                        status.ValueString = definition.GetValueText(intValue);
                    }
                    else
                    if (value[0] is string stringValue)
                    {
                        status.ValueString = stringValue;
                    }
                }
                status.Id = externalId;
            }

            return status;
        }
    }
}
