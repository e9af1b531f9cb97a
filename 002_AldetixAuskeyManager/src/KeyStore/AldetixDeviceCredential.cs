/*
 * A credential for a device, adding a device name to the base credential. The name is used when
 * new renewal request parameters are built, is carried into copies and renewed credentials, and is
 * appended to the text form.
 */
using System.Runtime.InteropServices;
using Aldetix.AuskeyManager.CryptoOps;

namespace Aldetix.AuskeyManager.KeyStore
{
    [ComVisible(false)]
    public class AldetixDeviceCredential : AldetixCredential
    {
        public string DeviceName { get; private set; }

        internal AldetixDeviceCredential(string credentialType, string id, string abn, string deviceName,
            CredentialRequestParameters credentialParameters, AldetixProperties properties)
            : base(credentialType, id, abn, credentialParameters, properties)
        {
            DeviceName = deviceName;
        }

        /// <summary>
        /// The request is built from DeviceName and Abn under the derived password key.
        /// </summary>
        internal override CredentialRequestParameters GenerateRequestParameters(PwdKdf password)
        {
            return RequestOperations.GenerateDeviceRequest(DeviceName, Abn, password);
        }

        internal override AldetixCredential Copy(AldetixProperties properties)
        {
            // The copy keeps the same certificate chain and its own copy of the private key, takes
            // the properties of the keystore it goes into, and passes null for the integrity value,
            // so the copy starts without one.
            var credentialParameters = new CredentialRequestParameters(P7C, new P8(P8.ByteArray, P8.Salt), NotBefore, NotAfter, LegalName, SerialNumber, Sha1Fingerprint, null, CreationDate);
            return new AldetixDeviceCredential(CredentialType, Id, Abn, DeviceName, credentialParameters, properties);
        }
        
        /// <summary>
        /// Everything comes from the renewal parameters except LegalName, which keeps the current
        /// value when the response has none. For example, an empty response name keeps the existing
        /// one. Type, Id, Abn, DeviceName and Properties are carried over, and the integrity value
        /// starts as null.
        /// </summary>
        internal override AldetixCredential CopyWith(CredentialRequestParameters credentialParameters)
        {
            var newCredentialParameters = new CredentialRequestParameters(
                credentialParameters.PublicCertificate,
                credentialParameters.ProtectedPrivateKey,
                credentialParameters.NotBefore,
                credentialParameters.NotAfter,
                string.IsNullOrEmpty(credentialParameters.LegalName) ? LegalName : credentialParameters.LegalName,
                credentialParameters.SerialNumber,
                credentialParameters.Sha1Fingerprint,
                null,
                credentialParameters.CreationDate);
            return new AldetixDeviceCredential(CredentialType, Id, Abn, DeviceName, newCredentialParameters, Properties);
        }

        /// <summary>
        /// Appends DeviceName after the base pairs, keeping the trailing separator.
        /// </summary>
        public override string ToString()
        {
            return base.ToString() + "DeviceName=" + DeviceName + Seperator;
        }
    }
}
