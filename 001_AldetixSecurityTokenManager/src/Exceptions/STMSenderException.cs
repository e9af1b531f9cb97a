using System;
using System.Security.Permissions;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Aldetix.SecurityTokenManager.Exceptions {
  /// <summary>
  ///
  /// Represents known faults with the code Sender. 
  /// When these faults occur, the error is reported by the sender and the problem is in
  /// the message that was sent. 
  /// </summary>
  [Serializable]
  public class STMSenderException : STMFaultException, ISerializable {
    /// <summary>
    /// The sender type only distinguishes the fault code; all fault parsing is done by
    /// STMFaultException.
    /// </summary>
    internal STMSenderException()
      : base() {
    }
    internal STMSenderException(string message)
      : base(message) {
    }
    internal STMSenderException(string message, FaultException inner)
      : base(message, inner) {
    }
    // A constructor is needed for serialization when an 
    // exception propagates from a remoting server to the client. 
    protected STMSenderException(SerializationInfo info, StreamingContext context)
      : base(info, context) {
    }
  }
}
