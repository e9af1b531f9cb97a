using System.Runtime.Serialization;
using System.Security.Permissions;
using System;
using System.Collections;

using System.Security;
namespace Aldetix.SecurityTokenManager.Exceptions {
  /// <summary>
  /// The Exception class for the exceptions thrown by the SecurityTokenManager.
  /// </summary>
  [Serializable]
  public class STMException : Exception, ISerializable {
    /// <summary>
    ///
    /// Internal exception to use as the underlying exception.
    /// This is used so that the STMException can be subclassed and act as a proxy for the
    /// exception it encapsulates.
    /// </summary>
    protected Exception underlyingException { get; set; }
    /// <summary>
    /// 
    /// Gets a collection of key/value pairs that provide additional user-defined information about the exception.
    /// </summary>
    ///
    /// <returns>
    /// An <see cref="T:System.Collections.IDictionary"/> containing the user-defined key/value pairs.
    ///    The default is an empty collection.
    /// </returns>
    /// <filterpriority>1</filterpriority>
    public override IDictionary Data {
      get { return underlyingException == this ? base.Data : underlyingException.Data; }
    }
    /// <summary>
    /// Returns the <see cref="T:System.Exception"/> that is the root cause of one or more subsequent exceptions.
    /// </summary>
    ///
    /// <returns>
    /// The first exception thrown in a chain of exceptions.
    /// If the <c>InnerException</c> property of the current exception is a null reference
    /// (<c>Nothing</c> in Visual Basic),
    /// this property returns the current exception.
    /// </returns>
    /// <filterpriority>1</filterpriority>
    public override Exception GetBaseException() {
      return underlyingException == this ? base.GetBaseException() : underlyingException.GetBaseException();
    }
    /// <summary>
    /// Sets the <see cref="T:System.Runtime.Serialization.SerializationInfo"/>
    /// object with the file name, line number, column number,
    /// and other information about the exception.
    /// </summary>
    ///
    /// <param name="info">The
    /// <see cref="T:System.Runtime.Serialization.SerializationInfo"/>
    /// object that holds the serialized object data about the exception being thrown.</param>
    /// <param name="context">The
    /// <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains
    /// contextual information about the source or destination.</param>
    /// <exception cref="T:System.ArgumentNullException">
    /// The Info argument is a null referen
    /// (Nothing in Visual Basic).</exception>
    /// <filterpriority>1</filterpriority>
    [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
    public override void GetObjectData(SerializationInfo info, StreamingContext context) {
      base.GetObjectData(info, context);
    }
    /// <summary>
    ///
    /// Gets or sets the link to the help file associated with this exception.
    /// </summary>
    /// <returns>The Uniform Resource Name (URN) or Uniform Resource Locator (URL).</returns>
    /// <exception cref="T:System.ArgumentNullException">
    /// The value is set to null. </exception>
    public override string HelpLink {
      get { return underlyingException == this ? base.HelpLink : underlyingException.HelpLink; }
      set { if (underlyingException == this) base.HelpLink = value; else underlyingException.HelpLink = value; }
    }
    /// <summary>
    /// 
    /// Gets the <see cref="P:System.Exception.StackTrace"/> property the error was created.
    /// </summary>
    ///
    /// <returns>
    /// A string that describes the immediate frames of the call stack.
    /// </returns>
    public override string StackTrace {
      get { return underlyingException == this ? base.StackTrace : underlyingException.StackTrace; }
    }
    /// <summary>
    /// 
    /// Gets or sets the name of the application or the object that causes the error.
    /// </summary>
    ///
    /// <returns>
    /// The name of the application or object that causes the error.
    /// </returns>
    /// <exception cref="T:System.ArgumentNullException">
    /// The value is set to null. </exception>
    public override string Source {
      get { return underlyingException == this ? base.Source : underlyingException.Source; }
      set { if (underlyingException == this) base.Source = value; else underlyingException.Source = value; }
    }
    /// <summary>
    /// 
    /// Gets a representation of the immediate frames on the call stack.
    /// </summary>
    ///
    /// <returns>
    /// A string of the immediate frames on the call stack.
    /// </returns>
    public override string ToString() {
      return underlyingException == this ? base.ToString() : underlyingException.ToString();
    }
    /// <summary>
    /// Each constructor must set the underlying exception, because Data, StackTrace, Source,
    /// HelpLink and ToString all read it and would throw when it is null. Without an inner
    /// exception the exception proxies itself: those members then read its own base members, so
    /// they report where it was thrown.
    /// </summary>
    internal STMException()
      : base() {
      underlyingException = this;
    }
    internal STMException(string message)
      : base(message) {
      underlyingException = this;
    }
    /// <summary>
    /// The wrapped exception becomes the proxy, so StackTrace, Data and ToString report the inner
    /// exception rather than this one; a null inner makes those members throw.
    /// </summary>
    internal STMException(string message, Exception inner)
      : base(message, inner) {
      underlyingException = inner;
    }
    // A constructor is needed for serialization when an 
    // exception propagates from a remoting server to the client. 
    protected STMException(SerializationInfo info, StreamingContext context)
      : base(info, context) {
      // After deserialization the inner exception is proxied when present; otherwise the exception
      // proxies itself.
      if (InnerException != null) {
        underlyingException = InnerException;
      }
      else {
        // The overridden members then read their own base members, as for an exception built
        // without an inner one.
        underlyingException = this;
      }
    }
  }
}
