/*
 * Exception type for an invalid integrity value. Its code and description come from a static
 * details object initialised once from this type, and all three public constructors reach
 * KeyStoreException through the message-and-inner constructor.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class InvalidIntegrityValueException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(InvalidIntegrityValueException));

        public InvalidIntegrityValueException()
            : this("", null)
        { }
        public InvalidIntegrityValueException(string message)
            : this(message, null)
        { }
        public InvalidIntegrityValueException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        /// <summary>
        /// Serialization constructor; it passes state straight to the base.
        /// </summary>
        protected InvalidIntegrityValueException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
