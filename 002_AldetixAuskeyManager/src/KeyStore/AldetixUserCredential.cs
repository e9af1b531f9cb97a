using System.Runtime.InteropServices;
using Aldetix.AuskeyManager.CryptoOps;
using Org.BouncyCastle.Crypto;

namespace Aldetix.AuskeyManager.KeyStore
{
    /// <summary>
    /// Holds the named person and their person identifier alongside the business credential the
    /// base class manages, so renewal requests can be built for that person.
    /// </summary>
    [ComVisible(false)]
    public class AldetixUserCredential : AldetixCredential
    {
        public string GivenNames { get; private set; }
        public string FamilyName { get; private set; }
        public string PersonId { get; private set; }
    
        /// <summary>
        /// Internal, so credentials are created only inside this library. The base class receives
        /// the certificate and key material, while this class keeps the person's names and
        /// identifier.
        /// </summary>
        internal AldetixUserCredential(string credentialType, string id, string abn, string givenNames, string familyName, string personId,
            CredentialRequestParameters credentialParameters, AldetixProperties properties)
            : base(credentialType, id, abn, credentialParameters, properties)
        {
            GivenNames = givenNames;
            FamilyName = familyName;
            PersonId = personId;
        }

        /// <summary>
        /// Builds a user renewal request from this credential's own person and business details, so
        /// a renewed certificate carries the same identity as the current one.
        /// </summary>
        internal override CredentialRequestParameters GenerateRequestParameters(PwdKdf password)
        {
            return RequestOperations.GenerateUserRequest(GivenNames, FamilyName, Abn, PersonId, password);
        }

        /// <summary>
        /// Makes a new credential with the same certificate, its own copy of the key, dates, legal
        /// name and fingerprint, under the properties of the keystore it goes into. The copy starts
        /// without an integrity value, and the original CreationDate is kept.
        /// </summary>
        internal override AldetixCredential Copy(AldetixProperties properties)
        {
            CredentialRequestParameters param = new CredentialRequestParameters(P7C, new P8(P8.ByteArray, P8.Salt), NotBefore, NotAfter, LegalName, SerialNumber, Sha1Fingerprint, null, CreationDate);
            return new AldetixUserCredential(CredentialType, Id, Abn, GivenNames, FamilyName, PersonId, param, properties);
        }

        /// <summary>
        /// Puts new certificate and key material under this credential's type, id, business number,
        /// person details and properties.
        /// </summary>
        internal override AldetixCredential CopyWith(CredentialRequestParameters credentialParameters)
        {
            // An empty or null LegalName in the new parameters keeps the current legal name rather
            // than blanking it. As in Copy, the integrity value is left null.
            CredentialRequestParameters param = new CredentialRequestParameters(credentialParameters.PublicCertificate, credentialParameters.ProtectedPrivateKey, credentialParameters.NotBefore,
                credentialParameters.NotAfter, string.IsNullOrEmpty(credentialParameters.LegalName) ? LegalName : credentialParameters.LegalName, credentialParameters.SerialNumber,
                credentialParameters.Sha1Fingerprint, null, credentialParameters.CreationDate);

            return new AldetixUserCredential(CredentialType, Id, Abn, GivenNames, FamilyName, PersonId, param, Properties);
        }
    
        /// <summary>
        /// Adds the person fields to the base text. Each field ends with Seperator, so the output
        /// ends with a trailing separator.
        /// </summary>
        public override string ToString()
        {
            return base.ToString()
                   + "GivenNames=" + GivenNames + Seperator
                   + "FamilyName=" + FamilyName + Seperator
                   + "PersonId=" + PersonId + Seperator;
        }
    }
}
