/*
 * Specialises IncorrectPasswordException for the source password, so catch blocks for the parent
 * also catch it. It calls the parent's protected four-argument constructor with its own static
 * details, so it reports its own code and description rather than the parent's.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore.Exceptions
{
    [Serializable]
    [ComVisible(false)]
    public class IncorrectSourcePasswordException : IncorrectPasswordException
    {
        private static AldetixExceptionDetails details = new AldetixExceptionDetails(typeof(IncorrectSourcePasswordException));

        public IncorrectSourcePasswordException()
            : this("", null)
        { }
        public IncorrectSourcePasswordException(string message)
            : this(message, null)
        { }
        public IncorrectSourcePasswordException(string message, Exception innerException)
            : base(details.Code, details.Description, message, innerException)
        { }
        protected IncorrectSourcePasswordException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
