/*
 * Base for the key manager's exceptions, adding a numeric error code and a description that are
 * carried through serialization. Only the four-argument constructor sets them; the other
 * constructors leave ErrorCode at 0 and Description null.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Aldetix.AuskeyManager.Exceptions
{
    /// <summary>
    /// Base exception carrying an error code and a description alongside the message.
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public abstract class AldetixException : Exception
    {
        /// <summary>
        /// The member names are used as the serialization keys, so GetObjectData and the
        /// serialization constructor must keep using the same names.
        /// </summary>
        private enum FieldName
        {
            _errorcode,
            _description
        }

        private int _errorcode;
        private string _description;

        public int ErrorCode
        {
            get { return _errorcode; }
        }

        public string Description
        {
            get { return _description; }
        }

        protected AldetixException()
        {
        }

        protected AldetixException(string message)
            : base(message)
        {
        }

        protected AldetixException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The message is built as description, the code in brackets, then the message. Description
        /// "Bad store", code 12 and a null message give "Bad store [12]. ".
        /// </summary>
        protected AldetixException(int errorcode, string description, string message, Exception innerException)
            : base(description + " [" + errorcode + "]. " + (message ?? ""), innerException)
        {
            _errorcode = errorcode;
            // A null description is stored as an empty string.
            _description = description ?? "";
        }

        protected AldetixException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Both fields are read only when info is not null.
            if (info != null)
            {
                _errorcode = info.GetInt32(FieldName._errorcode.ToString());
                _description = info.GetString(FieldName._description.ToString());
            }
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            if (info != null)
            {
                info.AddValue(FieldName._errorcode.ToString(), _errorcode);
                info.AddValue(FieldName._description.ToString(), _description);
            }
        }
    }
}
