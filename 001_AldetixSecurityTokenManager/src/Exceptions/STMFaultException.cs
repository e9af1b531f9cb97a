using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Permissions;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using System.Runtime.Serialization;

namespace Aldetix.SecurityTokenManager.Exceptions {
  /// <summary>
  /// The root class for all SOAP fault exceptions thrown by the SecurityTokenManager.
  /// </summary>
  [Serializable]
  [KnownType("GetKnownTypes")]
  public class STMFaultException : STMException, ISerializable {
    /// <summary>
    /// The data contract serializer resolves these types from the KnownType attribute; a fault
    /// detail of another type would fail to round-trip.
    /// </summary>
    internal static Type[] GetKnownTypes() {
      List<Type> knownTypes = new List<Type>();
      knownTypes.Add(typeof(FaultException));
      knownTypes.Add(typeof(Dictionary<string, object>));
      // The default Exception.Data dictionary is internal to the core library, so it can only be
      // found by name.
      knownTypes.Add(typeof(System.Collections.IDictionary).Assembly.GetType("System.Collections.ListDictionaryInternal"));
      knownTypes.Add(typeof(BusinessContext));
      knownTypes.Add(typeof(FaultException< BusinessContext>));
      return knownTypes.ToArray();
    }
    /// <summary>
    ///
    /// Returns the first level sub code associated with this exception as an STMCode object.
    /// </summary>
    /// <value>
    ///
    /// Returns the first level sub code associated with this exception as an STMCode object.
    /// </value>
    public STMCode Code {
      get {
        STMCode ec = null;
        if (hasMessageFault) {
          FaultCode fc = messageFault.Code;
          ec = new STMCode(fc.Name, fc.Namespace);
        }
        return ec;
      }
    }
    /// <summary>
    /// Returns the details of the fault as string.
    /// </summary>
    /// <value>
    /// Returns the details of the fault as string.
    /// </value>
    public string DetailsAsString {
      get {
        string retVal = string.Empty;
        if (hasMessageFault) {
          if (messageFault.HasDetail) {
            // DetailsAsXml is only null when there is no detail, so HasDetail must be checked
            // first, which it is.
            retVal = DetailsAsXml.InnerXml.Trim();
          }
        }
        return retVal;
      }
    }
    /// <summary>
    /// Returns the details of the fault as an XmlElement object.
    /// </summary>
    /// <value>
    /// Returns the details of the fault as an XmlElement object.
    /// </value>
    public XmlElement DetailsAsXml {
      get {
        XmlElement retVal = null;
        if (hasMessageFault) {
          if (messageFault.HasDetail) {
            retVal = messageFault.GetDetail<XmlElement>();
          }
        }
        return retVal;
      }
    }
    /// <summary>
    /// Gets the node attribute of the fault element.
    /// </summary>
    /// <value>
    /// Gets the node attribute of the fault element.
    /// </value>
    public string Node {
      get {
        string retVal = string.Empty;
        if (hasMessageFault) {
          retVal = messageFault.Node;
        }
        return retVal;
      }
    }
    /// <summary>
    ///
    /// Returns the fault string reason element as a string.
    /// </summary>
    /// <value>
    ///
    /// Returns the reason element of SOAP fault envelope as a string value.
    /// </value>
    public string ReasonText {
      get {
        string retVal = string.Empty;
        if (hasMessageFault) {
          retVal = messageFault.Reason.ToString();
        }
        return retVal;
      }
    }
    /// <summary>
    /// Returns a collection of STMCode objects associated with the sub code heirarchy of the SOAP fault.
    /// </summary>
    /// <value>
    /// Returns a collection of STMCode objects associated with the sub code heirarchy of the SOAP fault. 
    /// </value>
    public Collection<STMCode> SubCodeHierarchy { get; private set; }
    /// <summary>
    /// A detail that is not an STSFault makes GetDetail throw; that is swallowed here so callers
    /// get null instead.
    /// </summary>
    public BusinessContext STSFaultDetails {
      get{
        BusinessContext businessContext = null;
        if (hasMessageFault) {
          try {
            businessContext = messageFault.GetDetail<BusinessContext>();
          }
          catch(Exception) {
          }
        }
        return businessContext;
      }
    }

    private MessageFault messageFault { get; set; }
    private bool hasMessageFault { get; set; }
    private FaultException soapFault { get; set; }
    /// <summary>
    /// The top level fault code of the SOAP fault, or null when there is no fault.
    /// </summary>
    protected FaultCode faultCode {
      get {
        FaultCode retVal = null;
        if (hasMessageFault) {
          retVal = messageFault.Code;
        }
        return retVal;
      }
    }
    /// <exclude/>
    internal STMFaultException()
      : base()
    {
    }
    /// <exclude/>
    internal STMFaultException(string message)
      : base(message)
    {
    }
    /// <exclude/>
    internal STMFaultException(string message, FaultException inner)
      : base(message, inner)
    {
      // The inner fault must not be null, since CreateMessageFault is called on it directly.
      soapFault = inner;
      messageFault = soapFault.CreateMessageFault();
      hasMessageFault = (messageFault != null);
      // The hierarchy has to be built after messageFault is set, because faultCode reads it.
      extractSubCodeHierarchy();
    }
    // A constructor is needed for serialization when an 
    // exception propagates from a remoting server to the client. 
    /// <exclude/>
    protected STMFaultException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
      // Deserialization expects the inner exception to be a FaultException; with no inner
      // exception or another type, soapFault is null and the next line throws.
      soapFault = InnerException as FaultException;
      messageFault = soapFault.CreateMessageFault();
      hasMessageFault = (messageFault != null);
      extractSubCodeHierarchy();
    }
    /// <summary>
    /// The hierarchy starts below the top-level code. For the chain Sender/A/B it holds A then B,
    /// and it is empty, never null, when there is no fault.
    /// </summary>
    private void extractSubCodeHierarchy() {
      Collection<STMCode> ec = new Collection<STMCode>();
      if(faultCode != null) {
        for(FaultCode fc = faultCode.SubCode; fc != null; fc = fc.SubCode) {
          ec.Add(new STMCode(fc.Name, fc.Namespace));
        }
      }
      SubCodeHierarchy = ec;
    }
  }
}
