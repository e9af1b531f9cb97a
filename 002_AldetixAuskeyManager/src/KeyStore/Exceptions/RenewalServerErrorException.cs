/*
 * Subclass of RenewalException for renewal server errors, caught by any RenewalException handler.
 * Its full constructor supplies this type's own details code and description through the parent's
 * protected four-argument constructor, not through the parent's public path.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class RenewalServerErrorException : RenewalException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(RenewalServerErrorException));

        /// <summary>
        /// Empty message and null inner exception.
        /// </summary>
        public RenewalServerErrorException()
            : this("", null)
        { }

        public RenewalServerErrorException(string message)
            : this(message, null)
        { }

        public RenewalServerErrorException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        protected RenewalServerErrorException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
