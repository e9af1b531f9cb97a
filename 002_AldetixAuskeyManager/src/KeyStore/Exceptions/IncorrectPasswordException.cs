/*
 * Reports a wrong password and is the base for the source and target password exceptions. Its
 * public constructors go through the protected four-argument constructor with this type's details,
 * while subclasses call that constructor directly with their own code and description.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class IncorrectPasswordException : KeyStoreException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(IncorrectPasswordException));

        public IncorrectPasswordException() 
            : this("", null)
        { }
        
        public IncorrectPasswordException(string message)
            : this(message, null)
        { }

        public IncorrectPasswordException(string message, Exception innerException)
            : this(details.Code, details.Description, message, innerException)
        { }
        protected IncorrectPasswordException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
        
        /// <summary>
        /// Lets a subclass replace the error code and description; it passes them unchanged to
        /// KeyStoreException.
        /// </summary>
        protected IncorrectPasswordException(int errorcode, string description, string message, Exception innerException)
            : base(errorcode, description, message, innerException)
        { }
    }
}
