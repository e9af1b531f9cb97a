/*
 * Exception type for an invalid credential type, carrying the code and description of a static
 * details object built from this type. The parameterless and message-only constructors fill in an
 * empty message and a null inner exception before reaching the full one.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class InvalidCredentialTypeException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(InvalidCredentialTypeException));

        public InvalidCredentialTypeException()
            : this("", null)
        { }
        public InvalidCredentialTypeException(string message)
            : this(message, null)
        { }
        public InvalidCredentialTypeException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        protected InvalidCredentialTypeException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
