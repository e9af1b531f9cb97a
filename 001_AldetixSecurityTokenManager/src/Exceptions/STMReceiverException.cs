using System;
using System.Security.Permissions;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Aldetix.SecurityTokenManager.Exceptions {
  /// <summary>
  /// Represents known faults with the code Receiver. 
  /// When these faults occur, the error is reported by the receiver and the problem is
  /// in the message that was processed. 
  /// </summary>
  [Serializable]
  public class STMReceiverException : STMFaultException, ISerializable {
    /// <summary>
    /// The receiver type only distinguishes the fault code; all fault parsing is done by
    /// STMFaultException.
    /// </summary>
    internal STMReceiverException()
      : base() {
    }
    internal STMReceiverException(string message)
      : base(message) {
    }
    internal STMReceiverException(string message, FaultException inner)
      : base(message, inner) {
    }
    // A constructor is needed for serialization when an 
    // exception propagates from a remoting server to the client.
    protected STMReceiverException(SerializationInfo info, StreamingContext context)
      : base(info, context) {
    }
  }
}
