/*
 * Exception type for a key store that cannot be written, carrying the code and description of a
 * static details object built from this type.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class KeyStoreNotWritableException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(KeyStoreNotWritableException));

        /// <summary>
        /// Calls the full constructor directly with an empty message and a null inner exception.
        /// </summary>
        public KeyStoreNotWritableException()
            : this("", null)
        { }
        public KeyStoreNotWritableException(string message)
            : this(message, null)
        { }
        public KeyStoreNotWritableException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        /// <summary>
        /// Rebuilds the exception from serialized data through the base.
        /// </summary>
        protected KeyStoreNotWritableException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
