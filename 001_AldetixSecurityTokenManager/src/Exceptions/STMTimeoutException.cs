using System;
using System.Security.Permissions;
using System.Runtime.Serialization;

namespace Aldetix.SecurityTokenManager.Exceptions {
  /// <summary>
  /// The exception thrown when communicating with the STS results in a time out.
  /// </summary>
  [Serializable]
  public class STMTimeoutException : STMException, ISerializable {
    /// <summary>
    /// The timeout type adds no state; the TimeoutException it wraps becomes the proxied exception.
    /// </summary>
    internal STMTimeoutException()
      : base() {
    }
    internal STMTimeoutException(string message)
      : base(message) {
    }
    internal STMTimeoutException(string message, TimeoutException inner)
      : base(message, inner) {
    }
    // A constructor is needed for serialization when an 
    // exception propagates from a remoting server to the client. 
    protected STMTimeoutException(SerializationInfo info, StreamingContext context) 
      : base(info, context) { 
    }
  }
}
