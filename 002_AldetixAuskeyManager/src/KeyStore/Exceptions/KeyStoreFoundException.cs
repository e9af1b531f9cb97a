/*
 * Exception type for a key store that was found, with its code and description taken from a static
 * details object built from this type. The shorter constructors pass an empty message or a null
 * inner exception to the full one.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class KeyStoreFoundException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(KeyStoreFoundException));

        public KeyStoreFoundException()
            : this("", null)
        { }
        public KeyStoreFoundException(string message)
            : this(message, null)
        { }
        public KeyStoreFoundException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        protected KeyStoreFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
