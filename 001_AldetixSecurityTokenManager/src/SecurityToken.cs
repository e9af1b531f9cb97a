using System;
using System.Globalization;
using System.Xml;

namespace Aldetix.SecurityTokenManager
{
	/// <summary>
	/// Class to encapsulate SecurityToken, ProofToken and other details returned from calling service
	/// </summary>
	public class SecurityToken
	{
		/// <summary>
		/// Token expiry date
		/// </summary>
		public string Expires
		{
			get;
			set;
		}

		/// <summary>
		/// Holds the issued assertion element; AssertionAsString is derived from it and is null
		/// while this is null.
		/// </summary>
		public XmlElement AssertionAsXML
		{
			get;
			set;
		}

		public string AssertionAsString
		{
			get
			{
				string assertionElement = null;
				if (AssertionAsXML != null)
				{
					assertionElement = AssertionAsXML.OuterXml;
				}
				return assertionElement;
			}
		}

		/// <summary>
		/// Proof Token 
		/// </summary>
		public string ProofTokenAsString
		{
			get;
			set;
		}

		/// <summary>
		/// Proof Token converted to bytes
		/// </summary>
		public byte[] ProofTokenAsBytes
		{
			// Decoded on every read; throws if ProofTokenAsString is null or not valid Base64.
			get { return Convert.FromBase64String(ProofTokenAsString); }
		}

		/// <summary>
		/// Assertion Id from Security Token
		/// </summary>
		public string AssertionID
		{
			get;
			set;
		}

		/// <summary>
		/// Overridden ToString method to return Security Token details in string format
		/// </summary>
		public override string ToString()
		{
			return "AssertionID: " + AssertionID + "\nAssertion: \n---START---\n" + AssertionAsString + "\n---END---" +
				   "\nProofToken: \n---START---\n" + ProofTokenAsString + "\n---END---\nExpires : " + Expires;
		}

        public override int GetHashCode()
        {
            // Combines the four string fields in a fixed order, so two tokens with the same
            // strings hash equally; Equals is not overridden, so this does not affect Hashtable
            // lookup by token.
            int prime = 31;
            int result = 1;

            result = prime * result + ((AssertionAsString == null) ? 0 : AssertionAsString.GetHashCode());
            result = prime * result + ((Expires == null) ? 0 : Expires.GetHashCode());
            result = prime * result + ((ProofTokenAsString == null) ? 0 : ProofTokenAsString.GetHashCode());
            result = prime * result + ((AssertionID == null) ? 0 : AssertionID.GetHashCode());
            return result;
        }

        /// <summary>
        /// Supported date formats used by WCF for SecurityToken expiry dates
        /// </summary>
        private static readonly string[] supportedDateFormats =
            new string[] {"yyyy-MM-ddTHH:mm:ss.fffZ", "yyyy-MM-ddTHH:mm:ssZ"};

		/// <summary>
		/// Returns true when the token expires within the given number of minutes; for example,
		/// with 15 and an expiry at 10:20, any time from 10:05 on counts as expired.
		/// </summary>
		public bool IsExpired( int minutesBeforeExpires )
		{
			Logger.Enter(Logger.TraceVerbose);
			DateTime dtExpires; 

			// try to parse the partial date format of the security token expiry date
			if (!DateTime.TryParseExact(Expires, supportedDateFormats, null, DateTimeStyles.None,out dtExpires))
			{
				Logger.Write("Could not parse Secure Token expires field.", Logger.TraceWarning);
				Logger.Write("Using now for expiry time.", Logger.TraceWarning);
				// An unparseable or null expiry is treated as expiring now, so the token counts as
				// expired whenever the margin is zero or more.
				dtExpires = DateTime.Now;
			}

		    // Parsing without AdjustToUniversal turns a trailing "Z" into local time, so comparing
		    // against local Now keeps both sides in the same kind.
		    var now = DateTime.Now;
		    now = now.AddMinutes( minutesBeforeExpires );

		    Logger.Write("Now = " + now.ToString(), Logger.TraceVerbose);
			Logger.Write("Expires = " + dtExpires.ToString(), Logger.TraceVerbose);
			 
			// Equal times count as expired; only a strictly earlier "now plus margin" keeps the
			// token.
			if (now.CompareTo(dtExpires) < 0)
			{
				Logger.Write("Token is still valid", Logger.TraceInfo);
				Logger.Exit(Logger.TraceVerbose);
				return false;
			}
			Logger.Write("Token had expired", Logger.TraceInfo);
			// Exit is not logged on this path.
			return true;
		}
	}
}
