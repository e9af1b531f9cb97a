/*
 * Looks up a numeric code and description for an exception type. They come from a static string
 * property of ExceptionMsg named after the type's simple name, in the form code|description. A
 * missing property or an empty string leaves the code at 0 and the description empty.
 */
using System;
using System.Reflection;

namespace Aldetix.AuskeyManager.Shared
{
    internal class AldetixExceptionDetails
    {
        private int _code;

        public int Code
        {
            get { return _code; }
        }

        public string Description
        {
            get { return _description; }
        }
        private string _description = "";

        public AldetixExceptionDetails(Type exceptionType)
        {
            PropertyInfo prop = typeof(ExceptionMsg).GetProperty(exceptionType.Name);
            if (prop != null)
            {
                GetDetails((string) prop.GetValue(null, null));
            }
        }

        private void GetDetails(string info)
        {
            if (!string.IsNullOrEmpty(info))
            {
                // For "42|Key not found" the code is 42 and the description is "Key not found";
                // any text after a second '|' is dropped.
                string[] parms = info.Split('|');
                if (!Int32.TryParse(parms[0], out _code))
                {
                    _code = 0;
                }
                if (parms.Length > 1)
                {
                    _description = parms[1];
                }
                else
                {
                    _description = "";
                }
            }
        }
    }
}
