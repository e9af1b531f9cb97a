/*
 * Exception type signalling that software info is not set. A readonly static details object built
 * from this type supplies the code and description that the full constructor passes to
 * KeyStoreException.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class SoftwareInfoNotSet : KeyStoreException
    {
        private static readonly AldetixExceptionDetails Details = new AldetixExceptionDetails(typeof(SoftwareInfoNotSet));

        /// <summary>
        /// Chains with an empty message and a null inner exception.
        /// </summary>
        public SoftwareInfoNotSet()
            : this("", null)
        { }
        public SoftwareInfoNotSet(string message)
            : this(message, null)
        { }
        public SoftwareInfoNotSet(string message, Exception innerException)
            : base (Details.Code, Details.Description, message, innerException)
        { }
        protected SoftwareInfoNotSet(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
