using System;
using System.Runtime.Serialization;

namespace Mimera.GatewayCore.Api.Adapter
{
    /// <summary>
    /// One attribute (key and value) of a <see cref="ConfigItem"/>.
    /// </summary>
    [DataContract]
    [Serializable]
    public class ConfigItemKeyValue
    {
        /// <summary>
        /// Key and Value go over the wire under these property names, so renaming either breaks
        /// stored or exchanged configuration.
        /// </summary>
        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
