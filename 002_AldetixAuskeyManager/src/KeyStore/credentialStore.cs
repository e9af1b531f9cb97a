namespace Aldetix.AuskeyManager.KeyStore {
    using System.Xml.Serialization;
    using System;
    using System.Runtime.InteropServices;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [ComVisible(false)]
    public class credentialStore {
        
        private string pbeField;
        
        private byte[] saltField;
        
        private byte[] checkValueField;
        
        private credentialStoreCredentials credentialsField;
        
        private System.Xml.XmlElement storeExtensionsField;

        [System.ComponentModel.DefaultValueAttribute("")]
        public string pbe
        {
            get
            {
                return this.pbeField;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    this.pbeField = null;
                else
                    this.pbeField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] salt {
            get {
                return this.saltField;
            }
            set {
                this.saltField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] checkValue {
            get {
                return this.checkValueField;
            }
            set {
                this.checkValueField = value;
            }
        }
        
        public credentialStoreCredentials credentials {
            get {
                return this.credentialsField;
            }
            set {
                this.credentialsField = value;
            }
        }
        
        public System.Xml.XmlElement storeExtensions {
            get {
                return this.storeExtensionsField;
            }
            set {
                this.storeExtensionsField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [ComVisible(false)]
    public class credentialStoreCredentials {
        
        private credentialStoreCredentialsCredential[] credentialField;
        
        [System.Xml.Serialization.XmlElementAttribute("credential")]
        public credentialStoreCredentialsCredential[] credential {
            get {
                return this.credentialField;
            }
            set {
                this.credentialField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [ComVisible(false)]
    public class credentialStoreCredentialsCredential {
        
        private string name1Field;
        
        private string name2Field;
        
        private string abnField;
        
        private string legalNameField;

        private string personIdField;

        private string serialNumberField;
        
        private System.DateTime creationDateField;
        
        private System.DateTime notBeforeField;
        
        private System.DateTime notAfterField;
        
        private byte[] sha1fingerprintField;
        
        private byte[] publicCertificateField;
        
        private byte[] protectedPrivateKeyField;
        
        private System.Xml.XmlElement credentialExtensionsField;
        
        private string idField;
        
        private string credentialTypeField;
        
        private byte[] credentialSaltField;
        
        private byte[] integrityValueField;
        
        public string name1 {
            get {
                return this.name1Field;
            }
            set {
                this.name1Field = value;
            }
        }
        
        public string name2 {
            get {
                return this.name2Field;
            }
            set {
                this.name2Field = value;
            }
        }
        
        public string abn {
            get {
                return this.abnField;
            }
            set {
                this.abnField = value;
            }
        }
        
        public string legalName {
            get {
                return this.legalNameField;
            }
            set {
                this.legalNameField = value;
            }
        }
        
        public string personId {
            get {
                return this.personIdField;
            }
            set {
                this.personIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="positiveInteger")]
        public string serialNumber {
            get {
                return this.serialNumberField;
            }
            set {
                this.serialNumberField = value;
            }
        }
        
        public System.DateTime creationDate {
            get {
                return this.creationDateField;
            }
            set {
                this.creationDateField = value;
            }
        }
        
        public System.DateTime notBefore {
            get {
                return this.notBeforeField;
            }
            set {
                this.notBeforeField = value;
            }
        }
        
        public System.DateTime notAfter {
            get {
                return this.notAfterField;
            }
            set {
                this.notAfterField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] sha1fingerprint {
            get {
                return this.sha1fingerprintField;
            }
            set {
                this.sha1fingerprintField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] publicCertificate {
            get {
                return this.publicCertificateField;
            }
            set {
                this.publicCertificateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] protectedPrivateKey {
            get {
                return this.protectedPrivateKeyField;
            }
            set {
                this.protectedPrivateKeyField = value;
            }
        }
        
        public System.Xml.XmlElement credentialExtensions {
            get {
                return this.credentialExtensionsField;
            }
            set {
                this.credentialExtensionsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string credentialType {
            get {
                return this.credentialTypeField;
            }
            set {
                this.credentialTypeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="base64Binary")]
        public byte[] credentialSalt {
            get {
                return this.credentialSaltField;
            }
            set {
                this.credentialSaltField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="base64Binary")]
        public byte[] integrityValue {
            get {
                return this.integrityValueField;
            }
            set {
                this.integrityValueField = value;
            }
        }
    }
}
