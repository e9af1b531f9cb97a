/*
 * Exception type for a key store that is not found. Every public constructor ends at the
 * message-and-inner one, so each instance carries the code and description of the static details
 * object built from this type.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class KeyStoreNotFoundException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(KeyStoreNotFoundException));

        /// <summary>
        /// The message is empty rather than null.
        /// </summary>
        public KeyStoreNotFoundException()
            : this("", null)
        { }
        public KeyStoreNotFoundException(string message)
            : this(message, null)
        { }
        public KeyStoreNotFoundException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        protected KeyStoreNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
