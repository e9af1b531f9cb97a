using System;
using Org.BouncyCastle.Pkcs;

namespace Aldetix.AuskeyManager.CryptoOps
{
    /// <summary>
    /// Data model for requests coming into the Signing or Renewing routines.
    /// </summary>
    internal class CredentialRequestParameters
    {
        /// <summary>
        /// Set only by the signing constructor and cleared by SetResponseData, so it is null on
        /// renewals and after a response has been applied.
        /// </summary>
        public Pkcs10CertificationRequest Pkcs10CertRequest { get; private set; }

        /// <summary>
        /// May not be present on renews
        /// </summary>
        public P8 ProtectedPrivateKey { get; private set; }

        /// <summary>
        /// Only present on renews, not certificate request.
        /// </summary>
        public P7C PublicCertificate { get; private set; }

        /// <summary>
        /// Present only after setting response data
        /// </summary>
        public string LegalName { get; private set; }

        /// <summary>
        /// Present only after setting response data
        /// </summary>
        public DateTime NotBefore { get; private set; }

        /// <summary>
        /// Present only after setting response data
        /// </summary>
        public DateTime NotAfter { get; private set; }

        /// <summary>
        /// Present only after setting response data
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Present only after setting response data
        /// </summary>
        public byte[] Sha1Fingerprint { get; private set; }

        /// <summary>
        /// To be added to raw p8 as a part of a serialisation format
        /// </summary>
        public byte[] IntegrityValue { get; private set; }

        /// <summary>
        /// Metadata for creation date
        /// </summary>
        public DateTime CreationDate { get; private set; }

        private static string Seperator { get { return "; "; } }

        /// <summary>
        /// For signing operation
        /// </summary>
        public CredentialRequestParameters(Pkcs10CertificationRequest certRequest, P8 protectedPrivateKey)
        {
            // Renewal-only values keep their defaults here (null references, DateTime.MinValue
            // dates) until SetResponseData fills them.
            ProtectedPrivateKey = protectedPrivateKey;
            Pkcs10CertRequest = certRequest;
        }

        /// <summary>
        /// For renewal operation
        /// </summary>
        public CredentialRequestParameters(P7C p7CSignedData, P8 protectedPrivateKey, DateTime notBefore,
                                           DateTime notAfter, string legalName, string serialNumber,
                                           byte[] sha1Fingerprint, byte[] integrityValue, DateTime creationDate)
        {
            // Every field except the certification request is supplied, which matches the shape
            // SetResponseData leaves behind.
            ProtectedPrivateKey = protectedPrivateKey;
            PublicCertificate = p7CSignedData;
            NotBefore = notBefore;
            NotAfter = notAfter;
            LegalName = legalName;
            SerialNumber = serialNumber;
            Sha1Fingerprint = sha1Fingerprint;
            IntegrityValue = integrityValue;
            CreationDate = creationDate;
        }

        /// <summary>
        /// If you want to view this object as a string, call this  method.
        /// </summary>
        public override string ToString()
        {
            // Omits key bytes, fingerprint and integrity value; the salt read is guarded because
            // ProtectedPrivateKey may be null.
            return "Salt=" + (ProtectedPrivateKey == null ? null : ProtectedPrivateKey.Salt) + Seperator + "LegalName=" + LegalName + Seperator +
                       "NotBefore=" + NotBefore + Seperator + "NotAfter=" + NotAfter + Seperator +
                       "SerialNumber=" + SerialNumber + Seperator +
                       "CreationDate=" + CreationDate + Seperator;
        }

        /// <summary>
        /// Add the results of the response to this object.
        /// </summary>
        public void SetResponseData(CredentialRequestResponseData data)
        {
            // Overwrites every response-derived field; ProtectedPrivateKey is left as it was.
            LegalName = data.LegalName;
            PublicCertificate = data.P7CSignedData;
            // Local time at the moment the response is applied, not a value taken from the
            // response.
            CreationDate = DateTime.Now;
            NotBefore = data.NotBefore;
            NotAfter = data.NotAfter;
            SerialNumber = data.SerialNumber;
            Sha1Fingerprint = data.Sha1Fingerprint;
            // Cleared so an earlier integrity value does not stay paired with the new certificate.
            IntegrityValue = null;
            // Dropping the request leaves the object in the same shape as one built by the renewal
            // constructor.
            Pkcs10CertRequest = null;
        }
    }
}
