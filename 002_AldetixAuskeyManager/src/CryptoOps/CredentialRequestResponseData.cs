/*
 * Parses a server response string with regular expressions instead of an XML parser. The
 * constructor first tries LoadAsRe for a success response, which needs an id attribute, a legal
 * name, a fingerprint and a p7cB64 body. If any of these is missing, it falls back to
 * ParseForError. Callers then read the outcome through IsValid: a successful parse leaves ErrorId
 * null, and every fallback leaves a non-empty ErrorId.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Utilities.Encoders;

namespace Aldetix.AuskeyManager.CryptoOps
{
    /// <summary>
    /// Takes the response string from the server and tries to parse it into one of the two formats returned.
    /// If successful, the Result field of the result type will be populated.
    /// </summary>
    internal class CredentialRequestResponseData
    {
        /// <summary>
        /// Captures the id attribute of the response element, stopping the capture at the next
        /// double quote.
        /// </summary>
        private static readonly Regex XmlId = new Regex("<response .*id=\"([^\"]*)\".*>");
        private static readonly Regex XmlPbe = new Regex("<response .*pbe=\"(.*)\">");
        private static readonly Regex XmlP7C = new Regex("<p7cB64>(.*)</p7cB64>");
        private static readonly Regex XmlLegalName = new Regex("<legalName>(.*)</legalName>");
        private static readonly Regex XmlFingerprint = new Regex("<fingerprint>(.*)</fingerprint>");

        /// <summary>
        /// The error elements are only looked at when the success fields cannot all be found.
        /// </summary>
        private static readonly Regex XmlErrorId = new Regex("<errorId>(.*)</errorId>");
        private static readonly Regex XmlErrorMessage = new Regex("<errorMessage>(.*)</errorMessage>");

        private static string Seperator { get { return "; "; } }
        public string Data { get; set; }
        public string Id { get; set; }
        public string Pbe { get; set; }
        public string ErrorId { get; set; }
        public string ErrorMessage { get; set; }

        public string LegalName { get; set; }
        public P7C P7CSignedData { get; set; }
        public string Alias { get; set; }

        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public string SerialNumber { get; set; }
        public byte[] Sha1Fingerprint { get; set; }

        public bool IsValid
        {
            // After construction this is true only when LoadAsRe completed, because every fallback
            // sets an error id.
            get { return string.IsNullOrEmpty(ErrorId); }
        }

        private void SetError(string code, string message)
        {
            ErrorId = code;
            ErrorMessage = message;
        }

        /// <summary>
        /// All we have is the error in the response. Set it or something generic
        /// Return error if package will not send. CLN0001
        /// </summary>
        public CredentialRequestResponseData(string data)
        {
            Data = data;

            // A successful parse returns here, so a response that holds both the success fields
            // and error elements counts as a success.
            if (LoadAsRe()) return;

            ParseForError();
        }

        private string GetReValue(Regex re)
        {
            var matches = re.Match(Data);
            // Returns the first capture group of the first match, or null when nothing matches. An
            // element that is present but empty gives an empty string, not null, and passes the
            // null checks in LoadAsRe.
            return matches.Success ? matches.Groups[1].Value : null;
        }

        /// <summary>
        /// Check the data using regular expressions to get the important values
        /// </summary>
        private bool LoadAsRe()
        {
            // Pbe, Id and any later fields are stored before the step that fails, so they stay set
            // on an error result.
            Pbe = GetReValue(XmlPbe);
            Id = Alias = GetReValue(XmlId);
            if (Id == null) return false;
            string val = GetReValue(XmlLegalName);
            if (val == null) return false;
            LegalName = val;
            val = GetReValue(XmlFingerprint);
            if (val == null) return false;
            try
            {
                // If hex decoding throws an IOException, the same text is decoded as base64
                // instead.
                Sha1Fingerprint = Hex.Decode(val); // Standard
            }
            catch (System.IO.IOException)
            {
                Sha1Fingerprint = Util.Base64Decode(Encoding.ASCII.GetBytes(val)); // Old, Incorrect
            }
            val = GetReValue(XmlP7C);
            if (val == null) return false;
            P7CSignedData = new P7C(Util.Base64Decode(Encoding.ASCII.GetBytes(val)));
            // The validity dates and serial number come from the first certificate in the PKCS#7
            // collection.
            X509Certificate2 certificate = P7CSignedData.CertificateCollection[0];
            NotBefore = certificate.NotBefore;
            NotAfter = certificate.NotAfter;
            // The hex serial gets a leading 0 so BigInteger reads it as non-negative. "FF" alone
            // would parse as -1, while "0FF" gives 255, which is stored as the decimal string
            // "255".
            SerialNumber =
                BigInteger.Parse("0" + certificate.SerialNumber, NumberStyles.HexNumber, CultureInfo.InvariantCulture).ToString(
                    CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// parse xml enveloped error messages
        /// </summary>
        private void ParseForError()
        {
            ErrorId = GetReValue(XmlErrorId);
            ErrorMessage = GetReValue(XmlErrorMessage);
            // A missing or empty error id is replaced by the generic CLN0001 code and message,
            // which also overwrites any error message that was matched.
            if (string.IsNullOrEmpty(ErrorId))
            {
                SetError("CLN0001", "Unknown error in renewal response: possible bad format or missing data.");
            }
        }

        public override string ToString()
        {
            // The fingerprint is printed as hex, and null values appear as empty text.
            return "ErrorId=" + ErrorId + Seperator + "ErrorMessage=" + ErrorMessage + Seperator +
                       "Id=" + Id + Seperator + "PbeMode=" + Pbe + Seperator +
                       "LegalName=" + LegalName + Seperator + "Alias=" + Alias + Seperator +
                       "NotBefore=" + NotBefore + Seperator + "NotAfter=" + NotAfter + Seperator +
                       "Sha1Fingerprint=" + (Sha1Fingerprint == null ? null : Hex.ToHexString(Sha1Fingerprint)) + Seperator +
                       "SerialNumber=" + SerialNumber + Seperator;
        }
    }
}
