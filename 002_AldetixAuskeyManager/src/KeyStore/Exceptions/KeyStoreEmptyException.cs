/*
 * Exception type for an empty key store, carrying the code and description from a static details
 * object built from its own type.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class KeyStoreEmptyException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(KeyStoreEmptyException));

        /// <summary>
        /// Gives an empty message, not null, and a null inner exception.
        /// </summary>
        public KeyStoreEmptyException()
            : this("", null)
        { }
        public KeyStoreEmptyException(string message)
            : this(message, null)
        { }
        /// <summary>
        /// The only constructor that reads the details field.
        /// </summary>
        public KeyStoreEmptyException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        protected KeyStoreEmptyException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
