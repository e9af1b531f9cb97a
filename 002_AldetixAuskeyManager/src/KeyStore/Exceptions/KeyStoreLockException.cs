/*
 * Exception type for key store lock errors. A static details object built from this type supplies
 * the code and description, and the two shorter constructors chain to the message-plus-inner one.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class KeyStoreLockException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(KeyStoreLockException));

        public KeyStoreLockException()
            : this("", null)
        { }
        public KeyStoreLockException(string message)
            : this(message, null)
        { }
        public KeyStoreLockException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        /// <summary>
        /// Serialization path; it does not read the details field.
        /// </summary>
        protected KeyStoreLockException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
