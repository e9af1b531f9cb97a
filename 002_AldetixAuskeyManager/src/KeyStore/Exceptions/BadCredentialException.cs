/*
 * Signals a bad credential, tagging every instance with the code and description held in one
 * static details object built from this type. Only the parameterless and the message-plus-inner
 * constructors are public.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class BadCredentialException : KeyStoreException
    {
        private static readonly AldetixExceptionDetails Details = new AldetixExceptionDetails(typeof(BadCredentialException));

        /// <summary>
        /// Passes an empty message and no inner exception.
        /// </summary>
        public BadCredentialException()
            : this("", null)
        { }

        public BadCredentialException(string message, Exception innerException)
            : base(Details.Code, Details.Description, message, innerException)
        { }
        protected BadCredentialException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
