using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    /// <summary>
    /// Represents access, update or deleting in a KeyStore is not possible if an unknown key/magic number is
    /// present in the KeyStore file. This can occur mostly during a downgrade of the KeyStore component where features
    /// are no long understood by the product this is downgraded to.
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class UnknownKeyStoreException : KeyStoreException
    {
        /// <summary>
        /// Built once for the type; every non-serialization constructor takes its code and
        /// description from here.
        /// </summary>
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(UnknownKeyStoreException));

        public UnknownKeyStoreException()
            : this("", null)
        {
        }

        public UnknownKeyStoreException(string message)
            : this(message, null)
        {
        }

        public UnknownKeyStoreException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        {
        }

        /// <summary>
        /// Code and description come back from the serialized data, not from details.
        /// </summary>
        protected UnknownKeyStoreException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
