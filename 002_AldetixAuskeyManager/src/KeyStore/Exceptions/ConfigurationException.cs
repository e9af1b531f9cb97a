/*
 * Reports a configuration problem as a KeyStoreException whose code and description come from a
 * static details object built once from this type.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class ConfigurationException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(ConfigurationException));

        /// <summary>
        /// Chains to the two-argument constructor with an empty message and a null inner exception,
        /// so the instance still carries the same code and description.
        /// </summary>
        public ConfigurationException()
            : this("", null)
        { }
        public ConfigurationException(string message)
            : this(message, null)
        { }
        public ConfigurationException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        protected ConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
