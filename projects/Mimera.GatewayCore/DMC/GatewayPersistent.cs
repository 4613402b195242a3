namespace Mimera.GatewayCore.DMC
{
    using System;
    using System.Collections.Generic;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class GatewayPersistent
    {
        private List<GatewayPersistentModule> mItemsField = new List<GatewayPersistentModule>();

        [XmlElement("Module", Form = XmlSchemaForm.Unqualified)]
        public List<GatewayPersistentModule> Items
        {
            get
            {
                return this.mItemsField;
            }
            set
            {
                this.mItemsField = value;
            }
        }
    }

    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    public class GatewayPersistentModule
    {

        private string mCurrentDataField;

        private string mLastWorkingDataField;

        private string mNameField;

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string CurrentData
        {
            get
            {
                return this.mCurrentDataField;
            }
            set
            {
                this.mCurrentDataField = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string LastWorkingData
        {
            get
            {
                return this.mLastWorkingDataField;
            }
            set
            {
                this.mLastWorkingDataField = value;
            }
        }

        [XmlAttribute()]
        public string Name
        {
            get
            {
                return this.mNameField;
            }
            set
            {
                this.mNameField = value;
            }
        }
    }
}
