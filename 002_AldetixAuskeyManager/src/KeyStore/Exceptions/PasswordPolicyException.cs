/*
 * Exception type for password policy errors, carrying the code and description from a static
 * details object built from this type. The parameterless and message-only constructors fill in an
 * empty message or a null inner exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class PasswordPolicyException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(PasswordPolicyException));

        public PasswordPolicyException()
            : this("", null)
        { }
        public PasswordPolicyException(string message)
            : this(message, null)
        { }
        public PasswordPolicyException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        /// <summary>
        /// Serialization constructor; its state comes from the base.
        /// </summary>
        protected PasswordPolicyException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
