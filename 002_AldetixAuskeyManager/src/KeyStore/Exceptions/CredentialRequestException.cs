/*
 * Reports a failed credential request. The parameterless and message-only constructors chain to
 * the full one, and only the full one passes the static details code and description to
 * KeyStoreException.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Attribute;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class CredentialRequestException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(CredentialRequestException));

        public CredentialRequestException()
            : this("", null)
        { }
        public CredentialRequestException(string message)
            : this(message, null)
        { }
        /// <summary>
        /// A null inner exception is allowed, and it is what the shorter constructors pass.
        /// </summary>
        public CredentialRequestException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        protected CredentialRequestException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
