/*
 * Exception type for an alias that does not exist. A static details object built from this type
 * supplies the code and description that the full constructor passes to KeyStoreException.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class NoSuchAliasException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof (NoSuchAliasException));

        /// <summary>
        /// Empty message and null inner exception, with the same code.
        /// </summary>
        public NoSuchAliasException()
            : this("", null)
        { }
        public NoSuchAliasException(string message)
            : this(message, null)
        { }
        public NoSuchAliasException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        protected NoSuchAliasException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
