/*
 * Reports an invalid credential with the code and description from a readonly static details
 * object built from this type. No message-only constructor exists, so callers pass null for the
 * inner exception when there is none.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class InvalidCredentialException : KeyStoreException
    {
        private static readonly AldetixExceptionDetails Details = new AldetixExceptionDetails(typeof(InvalidCredentialException));

        public InvalidCredentialException()
            : this("", null)
        { }
        public InvalidCredentialException(string message, Exception innerException) 
            : base(Details.Code, Details.Description, message, innerException)
        { }
        protected InvalidCredentialException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
