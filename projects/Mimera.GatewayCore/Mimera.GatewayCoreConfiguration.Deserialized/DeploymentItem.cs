/*
 * Shaped for XmlSerializer, mapping one deployment item from child elements of the same names,
 * then filling derived fields from ItemType. The raw strings describe the item and its library.
 * UpdateUnresolvedProperties resolves the item kind and overwrites the identifier, flags and
 * state, so values read from XML for those fields do not survive a call.
 */
using System;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using Mimera.GatewayCore.Api.Configuration;

namespace Mimera.GatewayCoreConfiguration.Deserialized
{
    public class DeploymentItem
    {
        [XmlElement("ItemType")]
        [DefaultValue(default(string))]
        public string ItemType { get; set; }

        [XmlElement("ItemDescription")]
        [DefaultValue(default(string))]
        public string ItemDescription { get; set; }

        [XmlElement("ItemName")]
        [DefaultValue(default(string))]
        public string ItemName { get; set; }

        [XmlElement("ItemContract")]
        [DefaultValue(default(string))]
        public string ItemContract { get; set; }

        [XmlElement("ItemApiFactory")]
        [DefaultValue(default(string))]
        public string ItemApiFactory { get; set; }

        [XmlElement("LibraryName")]
        [DefaultValue(default(string))]
        public string LibraryName { get; set; }

        [XmlElement("LibraryPath")]
        [DefaultValue(default(string))]
        public string LibraryPath { get; set; }

        [XmlElement("LibraryPattern")]
        [DefaultValue(default(string))]
        public string LibraryPattern { get; set; }

        [XmlElement("LibraryVersionRequired")]
        [DefaultValue(default(string))]
        public string LibraryVersionRequired { get; set; }

        [XmlElement("IsTerminating")]
        [DefaultValue(default(string))]
        public bool IsTerminating { get; set; }

        [XmlElement("Item")]
        [DefaultValue(default(string))]
        public GatewayItem Item { get; set; }

        [XmlElement("State")]
        [DefaultValue(default(string))]
        public DeployItemState State { get; set; }

        [XmlElement("GUID")]
        [DefaultValue(default(string))]
        public string GUID { get; set; }

        [XmlElement("ConnectRequired")]
        [DefaultValue(default(string))]
        public bool ConnectRequired { get; set; }

        [XmlElement("Imported")]
        [DefaultValue(default(string))]
        public bool Imported { get; set; }

        /// <summary>
        /// Order matters: Item must be resolved before Imported and ConnectRequired are computed
        /// from it.
        /// </summary>
        public void UpdateUnresolvedProperties()
        {
            // The identifier is the item name itself, not a generated value.
            GUID = ItemName;

            GatewayItem itemEnum;
            // Enum.TryParse is case-sensitive here; on a null or unmatched ItemType, Item keeps
            // its current value, whether read from the Item element or the enum default.
            if (Enum.TryParse<GatewayItem>(ItemType, out itemEnum))
                Item = itemEnum;

            // Example: ItemType "Share" gives Imported false and ConnectRequired false, while
            // "Channel" gives Imported true and ConnectRequired true.
            Imported = (Item != GatewayItem.Inbound && Item != GatewayItem.Share);
            ConnectRequired = (Item.Equals(GatewayItem.Channel) || Item.Equals(GatewayItem.Factory) || Item.Equals(GatewayItem.Replicate));
            // Termination and state are reset here rather than taken from XML.
            IsTerminating = false;
            State = DeployItemState.None;
        }
    }
}
