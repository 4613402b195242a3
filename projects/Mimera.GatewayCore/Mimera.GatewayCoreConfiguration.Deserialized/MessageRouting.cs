/*
 * Maps a message routing document for XmlSerializer as a tree: the root holds one MessageRoutes
 * wrapper, which holds repeated MessageRoute elements keyed by an Owner attribute, each with
 * repeated RouteSink elements. A sink carries its settings as attributes and nests subscriptions,
 * each naming the publishers it accepts. These classes only hold parsed values; nothing here
 * validates names or levels.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace Mimera.GatewayCoreConfiguration.Deserialized
{
    [XmlRoot("MessageRouting")]
    public class MessageRouting
    {
        [XmlElement("MessageRoutes")]
        [DefaultValue(default(string))]
        public MessageRoutes Routes { get; set; }
    }

    [XmlRoot("MessageRoutes")]
    public class MessageRoutes
    {
        /// <summary>
        /// XmlElement on a list means MessageRoute elements repeat directly inside MessageRoutes
        /// with no extra wrapper; the same holds for the other lists here.
        /// </summary>
        [XmlElement("MessageRoute")]
        [DefaultValue(default(string))]
        public List<MessageRoute> Items { get; set; }
    }

    public class MessageRoute
    {
        [XmlAttribute("Owner")]
        [DefaultValue(default(string))]
        public string Owner { get; set; }

        [XmlElement("RouteSink")]
        [DefaultValue(default(string))]
        public List<RouteSink> RouteSinks { get; set; }
    }

    public class RouteSink
    {
        [XmlAttribute("Name")]
        [DefaultValue(default(string))]
        public string Name { get; set; }

        /// <summary>
        /// Capacity and both levels stay strings; no number is parsed at this stage.
        /// </summary>
        [XmlAttribute("Capacity")]
        [DefaultValue(default(string))]
        public string Capacity { get; set; }

        [XmlAttribute("WarningLevel")]
        [DefaultValue(default(string))]
        public string WarningLevel { get; set; }

        [XmlAttribute("ErrorLevel")]
        [DefaultValue(default(string))]
        public string ErrorLevel { get; set; }

        /// <summary>
        /// Read as an XML boolean, so "true", "false", "1" or "0"; other text makes deserialization
        /// fail.
        /// </summary>
        [XmlAttribute("Monitoring")]
        [DefaultValue(default(string))]
        public bool Monitoring { get; set; }

        [XmlAttribute("Channel")]
        [DefaultValue(default(string))]
        public string Channel { get; set; }

        [XmlElement("MessageSubscriptions")]
        [DefaultValue(default(string))]
        public MessageSubscriptions Subscriptions { get; set; }
    }

    public class MessageSubscriptions
    {
        [XmlElement("MessageSubscription")]
        [DefaultValue(default(string))]
        public List<MessageSubscription> Items { get; set; }
    }

    public class MessageSubscription
    {
        [XmlAttribute("Name")]
        [DefaultValue(default(string))]
        public string Name { get; set; }

        /// <summary>
        /// AcceptedPublishers is a wrapper element whose AcceptedPublisher children each give one
        /// name.
        /// </summary>
        [XmlElement("AcceptedPublishers")]
        [DefaultValue(default(string))]
        public AcceptedPublishers AcceptedPublishers { get; set; }
    }

    public class AcceptedPublishers
    {
        [XmlElement("AcceptedPublisher")]
        [DefaultValue(default(string))]
        public List<AcceptedPublisher> Items { get; set; }
    }

    public class AcceptedPublisher
    {
        [XmlAttribute("Name")]
        [DefaultValue(default(string))]
        public string Name { get; set; }
    }
}
