/*
 * Exception type for an expired SDK, with its code and description taken from a readonly static
 * details object built from this type. The shorter constructors pass an empty message or a null
 * inner exception to the full one.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class SdkExpiredException : KeyStoreException
    {
        private static readonly AldetixExceptionDetails Details = new AldetixExceptionDetails(typeof(SdkExpiredException));

        public SdkExpiredException()
            : this("", null)
        { }
        public SdkExpiredException(string message)
            : this(message, null)
        { }
        public SdkExpiredException(string message, Exception innerException)
            : base(Details.Code, Details.Description, message, innerException)
        { }
        /// <summary>
        /// Serialization path; the details field is not read.
        /// </summary>
        protected SdkExpiredException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
