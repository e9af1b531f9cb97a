namespace Aldetix.SecurityTokenManager.Exceptions {
    
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="STSFault", Namespace="http://vanguard.business.gov.au/2009/02")]
    public class BusinessContext : System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string eventCodeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string eventSeverityField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string eventDescriptionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string userAdviceField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string transactionIdField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string agencyReferenceField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string vanguardReferenceField;
        
        public BusinessContext() {
        }
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string EventCode {
            get {
                return this.eventCodeField;
            }
            internal set {
                this.eventCodeField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string EventSeverity {
            get {
                return this.eventSeverityField;
            }
            internal set {
                this.eventSeverityField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public string EventDescription {
            get {
                return this.eventDescriptionField;
            }
            internal set {
                this.eventDescriptionField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=3)]
        public string UserAdvice {
            get {
                return this.userAdviceField;
            }
            internal set {
                this.userAdviceField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=4)]
        public string TransactionId {
            get {
                return this.transactionIdField;
            }
            internal set {
                this.transactionIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=5)]
        public string AgencyReference {
            get {
                return this.agencyReferenceField;
            }
            internal set {
                this.agencyReferenceField = value;
            }
        }
        
        /// <remarks/>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=6)]
        public string VanguardReference {
            get {
                return this.vanguardReferenceField;
            }
            internal set {
                this.vanguardReferenceField = value;
            }
        }
    }
}
