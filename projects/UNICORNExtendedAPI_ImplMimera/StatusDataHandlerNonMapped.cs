/*
 * Status handler with no external id mapping, so every outward id equals the instrument key. Init
 * caches the run and picture data definitions. GetCurrentStatusData reads both hashtables from the
 * instrument state service and turns each entry into StatusData, rendering run data as text
 * through its definition and keeping picture data as typed values. A run data entry takes
 * precedence over a picture entry with the same key.
 */
using GE.Healthcare.UNICORN.PluginAPI;
using System.Collections;
using System.Collections.Generic;
using Mimera.UNICORN.Common.Session;
using Mimera.UNICORN.Common.Strategy;
using Mimera.UNICORN.Common.InstrumentState;
using Mimera.UNICORN.SPDC.InstrumentState;
using Mimera.UNICORN.SPDC.Run;
using Mimera.UNICORN.SPDC.Session;
using Mimera.UNICORN.SPDC.Strategy;
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    public class StatusDataHandlerNonMapped : StatusDataHandler
    {
        /// <summary>
        /// Empty until Init runs, so earlier reads return items that carry only Id and a timestamp.
        /// </summary>
        private Dictionary<int, RunDataDefinition> mRunDataDefinitions = new Dictionary<int, RunDataDefinition>();
        private Dictionary<int, PictureDataDefinition> mPictureDataDefinitions = new Dictionary<int, PictureDataDefinition>();
        public StatusDataHandlerNonMapped(ILogTextMessageAPI logger)
        {
            Logger = logger;
        }

        internal override void Init(ISession session)
        {
            if (session != null)
            {
                var strategy = session.GetStrategyService();
                var excludedComponents = session.GetInstrumentService().GetExcludedComponents();
                mRunDataDefinitions = strategy.GetRunDataDefinitions(excludedComponents);
                mPictureDataDefinitions = strategy.GetPictureDataDefinitions(excludedComponents);
            }
        }

        public override List<IStatusDataDefinition> GetStatusDataDefinitions(ISession session)
        {
            StatusDataDefinitionHelper helper = new StatusDataDefinitionHelper();

            // Empty mapping and conversion tables mean ids equal strategy keys and units come
            // unchanged from the definitions. The definitions are read fresh from the session on
            // every call, not from the cached ones.
            return new List<IStatusDataDefinition>(helper.GetStatusDataDefinitions(session, new Dictionary<int, int>(), new Dictionary<int, DataConversion>()));
        }

        /// <summary>
        /// Without a session or a connection the result is an empty list.
        /// </summary>
        public override List<IStatusData> GetCurrentStatusData(ISession session, IConnection connection)
        {
            var statusDataDictionary = new Dictionary<int, StatusData>();

            if (session != null && connection != null)
            {
                var instrumentStateservice = session.GetInstrumentStateService();
                Hashtable activeItems = instrumentStateservice.GetRunData(connection);
                Hashtable pictureData = instrumentStateservice.GetPictureData(connection);

                foreach (int key in activeItems.Keys)
                {
                    var externalId = key;

                    // Entries whose value is not a RunDataItem are skipped.
                    if (!(activeItems[key] is RunDataItem itemAsRunDataItem)) continue;
                    var status = GetRunDataAsStatusData(key, itemAsRunDataItem.Value, mRunDataDefinitions, externalId);
                    // Run data is added first, so the picture loop cannot replace a run data entry
                    // with the same key.
                    if (!statusDataDictionary.ContainsKey(externalId))
                    {
                        statusDataDictionary.Add(externalId, status);
                    }
                }

                foreach (int key in pictureData.Keys)
                {
                    var externalId = key;

                    // Entries whose value is not a PictureDataItem are skipped.
                    if (!(pictureData[key] is PictureDataItem itemAsPictureDataItem)) continue;
                    var status = GetPictureDataAsStatusData(key, itemAsPictureDataItem.Value, mPictureDataDefinitions, externalId);
                    if (!statusDataDictionary.ContainsKey(externalId))
                    {
                        statusDataDictionary.Add(externalId, status);
                    }
                }
            }
            return new List<IStatusData>(statusDataDictionary.Values);
        }

        /// <summary>
        /// Only the first list element is used: a boxed float goes to ValueFloat, an int to
        /// ValueInt and a string to ValueString. Any other type, an empty list or an unknown key
        /// leaves every value null.
        /// </summary>
        private StatusData GetPictureDataAsStatusData(int key, ArrayList value, Dictionary<int, PictureDataDefinition> pictureDataDictionary, int externalId)
        {
            StatusData retVal = new StatusData();
            retVal.Id = externalId;
            if (value != null && value.Count > 0)
            {
                if (pictureDataDictionary.ContainsKey(key))
                {
                    if (value[0] is float)
                    {
                        retVal.ValueFloat = (float)value[0];
                    }
                    else if (value[0] is int)
                    {
                        retVal.ValueInt = (int)value[0];
                    }
                    else if (value[0] is string valueText)
                    {
                        retVal.ValueString = valueText;
                    }

                    retVal.Id = externalId;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Numbers are rendered to text by the definition's GetValueText, so ValueFloat and
        /// ValueInt are never set for run data. An unknown key or an empty list leaves every value
        /// null.
        /// </summary>
        private StatusData GetRunDataAsStatusData(int key, ArrayList value, Dictionary<int, RunDataDefinition> runDataDictionary, int externalId)
        {
            StatusData retVal = new StatusData();
            retVal.Id = externalId;
            if (value != null && value.Count > 0)
            {
                if (runDataDictionary.ContainsKey(key))
                {
                    var definition = runDataDictionary[key];

                    if (value[0] is float floatValue)
                    {
                        retVal.ValueString = definition.GetValueText(floatValue);
                    }
                    else if (value[0] is int intValue)
                    {
                        retVal.ValueString = definition.GetValueText(intValue);
                    }
                    else if (value[0] is string valueText)
                    {
                        retVal.ValueString = valueText;
                    }

                    retVal.Id = externalId;
                }
            }
            return retVal;
        }
    }
}
