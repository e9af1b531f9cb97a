/*
 * Reports renewal errors and is the base for the renewal-not-called and server-error exceptions.
 * Public constructors pass this type's details code and description, while the protected
 * four-argument constructor lets subclasses supply their own. A handler catching RenewalException
 * therefore also receives those subclasses, each with its own code.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class RenewalException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(RenewalException));

        public RenewalException()
            : this("", null)
        { }

        public RenewalException(string message)
            : this(message, null)
        { }

        public RenewalException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        protected RenewalException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        /// <summary>
        /// Called by subclasses with their own details.
        /// </summary>
        protected RenewalException(int errorcode, string description, string message, Exception innerException)
            : base(errorcode, description, message, innerException)
        { }
    }
}
