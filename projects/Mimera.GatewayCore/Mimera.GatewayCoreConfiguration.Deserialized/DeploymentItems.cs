/*
 * XML root for deployment items: each DeployItem child, with no wrapper element around them,
 * becomes one entry of Items in document order.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace Mimera.GatewayCoreConfiguration.Deserialized
{
    [XmlRoot("DeploymentItems")]
    public class DeploymentItems
    {
        [XmlElement("DeployItem")]
        [DefaultValue(default(string))]
        public List<DeploymentItem> Items { get; set; }
    }
}
