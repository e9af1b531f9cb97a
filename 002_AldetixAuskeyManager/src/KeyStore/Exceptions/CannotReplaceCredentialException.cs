/*
 * Exception type for a credential that cannot be replaced. Every public constructor ends at the
 * message-and-inner constructor, which hands KeyStoreException the code and description from a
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
    public class CannotReplaceCredentialException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(CannotReplaceCredentialException));

        public CannotReplaceCredentialException()
            : this("", null)
        { }
        public CannotReplaceCredentialException(string message)
            : this(message, null)
        { }
        public CannotReplaceCredentialException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        /// <summary>
        /// Rebuilds an instance from serialized data through the base; the details field is not
        /// read here.
        /// </summary>
        protected CannotReplaceCredentialException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
