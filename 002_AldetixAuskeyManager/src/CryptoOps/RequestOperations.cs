/*
 * Builds PKCS#10 certificate requests for either a person or a device under an ABN, and signs them
 * for submission. GenerateUserRequest or GenerateDeviceRequest builds the subject name and hands
 * it to GenerateRequest. GenerateRequest creates a fresh RSA key pair, signs the request with it,
 * and returns the request together with the new private key encrypted under the caller's password.
 * A request can then be wrapped by GenerateCmsb64Request in a Base64 CMS signed-data envelope.
 * That envelope is signed with the key and certificates of an existing credential, not the new
 * one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace Aldetix.AuskeyManager.CryptoOps
{
    static class RequestOperations
    {
        /// <summary>
        /// Each call makes a new 2048-bit RSA pair from a fresh SecureRandom; keys are never reused
        /// between requests.
        /// </summary>
        private static AsymmetricCipherKeyPair GenerateKeys()
        {
            var rsaKeyPairGenerator = new RsaKeyPairGenerator();

            var random = new SecureRandom();

            var keyGenerationParameters = new KeyGenerationParameters(random, 2048);

            rsaKeyPairGenerator.Init(keyGenerationParameters);

            return rsaKeyPairGenerator.GenerateKeyPair();
        }

        /// <summary>
        /// The ArrayList fixes the DN order as CN, dnQualifier, O, C; the Hashtable only maps each
        /// attribute to its value. CN joins the names with a space and trims, so an empty
        /// givenNames with familyName "Smith" gives "Smith", not " Smith".
        /// </summary>
        private static X509Name GenerateX509Principal(string abn, string givenNames, string familyName, string personID)
        {
            IDictionary attrs = new Hashtable();
            attrs.Add(X509Name.CN, (givenNames + " " + familyName).Trim());
            attrs.Add(X509Name.DnQualifier, personID);
            attrs.Add(X509Name.O, abn);
            attrs.Add(X509Name.C, "AU");

            return new X509Name(new ArrayList { X509Name.CN, X509Name.DnQualifier, X509Name.O, X509Name.C }, attrs);
        }
        /// <summary>
        /// The device subject has no dnQualifier and uses the device name unchanged as CN.
        /// </summary>
        private static X509Name GenerateX509Principal(string abn, string deviceName)
        {
            IDictionary attrs = new Hashtable();
            attrs.Add(X509Name.CN, deviceName);
            attrs.Add(X509Name.O, abn);
            attrs.Add(X509Name.C, "AU");

            return new X509Name(new ArrayList { X509Name.CN,  X509Name.O, X509Name.C }, attrs);
        }

        /// <summary>
        /// Wraps the ABN as an IA5String inside an octet string and marks the extension
        /// non-critical, so a reader that does not know it may ignore it.
        /// </summary>
        private static X509Extension GenerateX509Extension(string abn)
        {
            var abnSequence = new DerIA5String(abn);
            var octets = new DerOctetString(abnSequence);

            return new X509Extension(false, octets);
        }

        /// <summary>
        /// Reverses GenerateX509Extension: it parses the octet contents back into an ASN.1 object.
        /// For the IA5String written there, ToString gives the ABN text.
        /// </summary>
        private static string ExtractX509Extension(X509Extension x509Extension)
        {
            var extOctets = x509Extension.Value;

            var extASN = Asn1Object.FromByteArray(extOctets.GetOctets());

            return extASN.ToString();
        }

        /// <summary>
        /// Puts the ABN extension under OID 1.2.36.1.333.1 and wraps the extensions in a PKCS#9
        /// extensionRequest attribute. The outer set becomes the attributes field of the PKCS#10
        /// request.
        /// </summary>
        private static DerSet GenerateDerSet(string abn)
        {
            X509Extensions extensions = new X509Extensions(new ArrayList() {new DerObjectIdentifier("1.2.36.1.333.1")} , new ArrayList() {GenerateX509Extension(abn)});
            
            DerSet extensionSet = new DerSet(extensions);

            AttributePkcs attrPkcs9 = new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, extensionSet);
            return new DerSet(attrPkcs9);
        }

        /// <summary>
        /// The request is self-signed with the new private key, which proves possession of it. Only
        /// after that is the key encrypted with the password and a freshly generated salt. The salt
        /// is stored next to the encoded P8 in the result.
        /// </summary>
        private static CredentialRequestParameters GenerateRequest(X509Name x509Principal, string abn, PwdKdf password)
        {
            var keyPair = GenerateKeys();

            var attributes = GenerateDerSet(abn);

            var sigFac = new Asn1SignatureFactory("SHA1withRSA", keyPair.Private);

            // Create P10 certification request
            Pkcs10CertificationRequest certificationRequest = new Pkcs10CertificationRequest(sigFac, x509Principal, keyPair.Public, attributes, keyPair.Private);

            var salt = Util.GenerateSalt();

            var currentProtectedPrivateKey = SecurePasswordOperations.EncryptPrivateKey(keyPair.Private, password, salt);

            return new CredentialRequestParameters(certificationRequest, new P8(Util.ConvertToP8(currentProtectedPrivateKey), salt));
        }
        public static CredentialRequestParameters GenerateUserRequest(string givenNames, string familyName,
            string abn, string personID, PwdKdf password)
        {
            var x509Principal = GenerateX509Principal(abn, givenNames, familyName, personID);

            return GenerateRequest(x509Principal, abn, password);
        }
        public static CredentialRequestParameters GenerateDeviceRequest(string deviceName, string abn, 
            PwdKdf password)
        {
            var x509Principal = GenerateX509Principal(abn, deviceName);

            return GenerateRequest(x509Principal, abn, password);
        }

        private static AsymmetricKeyParameter GetKey(EncryptedPrivateKeyInfo currentProtectedPrivateKey, PwdKdf password)
        {
            return SecurePasswordOperations.DecryptPrivateKey(currentProtectedPrivateKey, password);
        }

        /// <summary>
        /// Treats the first certificate in the collection as the signer's own certificate, so the
        /// collection must start with the end-entity certificate. An empty collection makes the
        /// indexer throw.
        /// </summary>
        public static X509Certificate GetPrincipalCert(X509Certificate2Collection currentCertificates)
        {
            var certParser = new X509CertificateParser();

            return certParser.ReadCertificate(currentCertificates[0].GetRawCertData());
        }

        /// <summary>
        /// Converts every .NET certificate into a BouncyCastle one, so the whole chain can be
        /// attached to the CMS message.
        /// </summary>
        private static IX509Store GetX509Store(X509Certificate2Collection currentCertificates)
        {
            IList x509List = new ArrayList();

            foreach (X509Certificate2 cert in currentCertificates)
            {
                var certParser = new X509CertificateParser();
                var x509Cert = certParser.ReadCertificate(cert.GetRawCertData());
                x509List.Add(x509Cert);
            }

            return X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(x509List));
        }

        /// <summary>
        /// Signs with the existing credential: its key is decrypted with the password, and its
        /// first certificate identifies the signer. The decrypted key must match that certificate's
        /// public key for the signature to verify.
        /// </summary>
        public static byte[] GenerateCmsb64Request(CredentialRequestParameters credentialRequest, X509Certificate2Collection currentCertificates,
            P8 currentProtectedPrivateKey, PwdKdf password)
        {
            var certPrincipal = GetPrincipalCert(currentCertificates);

            var x509Certs = GetX509Store(currentCertificates);

            var key = GetKey(currentProtectedPrivateKey.EncryptedPrivateKeyInfo, password);

            // Create CMS
            CmsProcessable msg = new CmsProcessableByteArray(credentialRequest.Pkcs10CertRequest.GetDerEncoded());

            CmsSignedDataGenerator signedDataGenerator = new CmsSignedDataGenerator();

            // The digest here is SHA-256, while the inner request was signed with SHA1withRSA.
            signedDataGenerator.AddSigner(key, certPrincipal, CmsSignedDataGenerator.DigestSha256);

            signedDataGenerator.AddCertificates(x509Certs);

            // Passing true encapsulates the request inside the signed data instead of producing a
            // detached signature.
            CmsSignedData signedData = signedDataGenerator.Generate(msg, true);

            var cms = signedData.GetEncoded();
            // Returns the Base64 text as ASCII bytes rather than as a string.
            return Base64.Encode(cms);
        }

        private static X509Certificate FindCert(IX509Store x509Certs, X509CertStoreSelector selector)
        {
            ICollection matches = x509Certs.GetMatches(selector);

            var enumerator = matches.GetEnumerator();
            enumerator.MoveNext();
            return (X509Certificate)enumerator.Current;
        }
        /// <summary>
        /// Checks each signer against the first store certificate whose issuer and serial match its
        /// SignerID. It stops with false at the first failed check. It returns true if every signer
        /// verifies, including when there are no signers.
        /// </summary>
        private static bool VerifyCMSSignatures(CmsSignedData sd, IX509Store x509Certs)
        {
            SignerInformationStore signers = sd.GetSignerInfos();
            ICollection signerCollection = signers.GetSigners();
            foreach (SignerInformation signer in signerCollection)
            {
                ICollection certCollection = x509Certs.GetMatches(signer.SignerID);
                IEnumerator certEnumerator = certCollection.GetEnumerator();
                certEnumerator.MoveNext();
                X509Certificate cert = (X509Certificate)certEnumerator.Current;

                // verify returns a boolean
                if (!signer.Verify(cert))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the given bytes unchanged.
        /// </summary>
        public static byte[] GenerateP7cb64(byte[] cmsb64)
        {
            return cmsb64;
        }
    }
}
