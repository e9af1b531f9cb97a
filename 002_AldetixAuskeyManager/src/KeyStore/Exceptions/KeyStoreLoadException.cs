/*
 * Exception type for key store load errors, tagged with the code and description of a static
 * details object made from its type.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class KeyStoreLoadException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(KeyStoreLoadException));

        public KeyStoreLoadException()
            : this("", null)
        { }
        public KeyStoreLoadException(string message)
            : this(message, null)
        { }
        /// <summary>
        /// The inner exception, when given, keeps the underlying cause; the shorter constructors
        /// set it to null.
        /// </summary>
        public KeyStoreLoadException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        protected KeyStoreLoadException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
