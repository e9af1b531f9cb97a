using System;
using System.Security.Permissions;
using System.Runtime.Serialization;

namespace Aldetix.SecurityTokenManager.Exceptions {
  /// <summary>
  /// The exception thrown when there is a communication problem with the STS.
  /// </summary>
  [Serializable]
  public class STMCommunicationException : STMException, ISerializable {
    /// <summary>
    /// The communication type adds no state, so every member delegates to the proxy set up by the
    /// base constructors.
    /// </summary>
    internal STMCommunicationException()
      : base() {
    }
    internal STMCommunicationException(string message)
      : base(message) {
    }
    internal STMCommunicationException(string message, Exception inner)
      : base(message, inner) {
    }
    // A constructor is needed for serialization when an 
    // exception propagates from a remoting server to the client. 
    protected STMCommunicationException(SerializationInfo info, StreamingContext context)
      : base(info, context) { }
  }
}
