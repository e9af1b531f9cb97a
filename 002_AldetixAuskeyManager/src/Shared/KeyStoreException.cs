using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Exceptions;

namespace Aldetix.AuskeyManager.Shared
{
    /// <summary>The KeyStoreException is a parent to all key store (digital credential) related exceptions.</summary>
    [Serializable]
    [ComVisible(false)]
    public abstract class KeyStoreException : AldetixException
    {
        /// <summary>Initializes a new instance of the <see cref="KeyStoreException"/> class.</summary>
        protected KeyStoreException()
        {
        }

        /// <summary>Initializes a new instance of the <see cref="KeyStoreException"/> class. </summary>
        /// <param name="message">Message.</param>
        protected KeyStoreException(string message)
            : base(message)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="KeyStoreException"/> class.</summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        protected KeyStoreException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="KeyStoreException"/> class.</summary>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Streaming context.</param>
        protected KeyStoreException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// The class is abstract and its constructors are protected, so it is only raised through a
        /// subclass. This overload hands a numeric error code and a description to
        /// AldetixException, together with the message and inner exception, for subclasses that
        /// supply their own code.
        /// </summary>
        protected KeyStoreException(int errorcode, string description, string message, Exception innerException) : base(errorcode, description, message, innerException)
        {
        }
    }
}
