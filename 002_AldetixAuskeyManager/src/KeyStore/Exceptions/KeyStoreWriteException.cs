/*
 * Exception type for key store write errors. Its code and description come from a static details
 * object created once from this type and passed to KeyStoreException by the message-and-inner
 * constructor.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class KeyStoreWriteException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(KeyStoreWriteException));

        public KeyStoreWriteException()
            : this("", null)
        { }
        /// <summary>
        /// Same as passing a null inner exception to the full constructor.
        /// </summary>
        public KeyStoreWriteException(string message)
            : this(message, null)
        { }
        public KeyStoreWriteException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        protected KeyStoreWriteException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
