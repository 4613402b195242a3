/*
 * Serializable configuration tree node: a name, a root flag, key-value attributes and child items,
 * so a whole configuration nests beneath one root item.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mimera.GatewayCore.Api.Adapter
{
    [DataContract]
    [Serializable]
    public class ConfigItem
    {
        public ConfigItem()
        {
            IsRoot = false;
            NodeName = "";
        }

        private ICollection<ConfigItemKeyValue> mAttributes;

        private ICollection<ConfigItem> mSubNodes;

        [DataMember]
        public ICollection<ConfigItem> SubNodes
        {
            // Created on first access, so callers always get a list, never null; attributes below
            // work the same way.
            get { return mSubNodes ?? (mSubNodes = new List<ConfigItem>()); }
        }

        [DataMember]
        public ICollection<ConfigItemKeyValue> Attributes
        {
            get { return mAttributes ?? (mAttributes = new List<ConfigItemKeyValue>()); }
        }


        [DataMember]
        public bool IsRoot { get; set; }

        [DataMember]
        public string NodeName { get; set; }
    }
}
