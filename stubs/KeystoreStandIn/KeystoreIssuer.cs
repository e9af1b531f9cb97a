// Part of the stand-in for the keystore issuing and renewal service (see RenewalServer.cs): issues
// a keystore file with one user and one device credential from the stand-in's CA.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Aldetix.AuskeyManager.KeyStore;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Pkcs;

namespace KeystoreStandIn
{
    public static class KeystoreIssuer
    {
        const string KeystoreNamespace = "http://auth.keystore.example/credential/xsd/SBRCredentialStore";

        /// <summary>
        /// Writes the keystore: new RSA keys and certificates valid from now for the months given,
        /// each key a PKCS#8 EncryptedPrivateKeyInfo under the password with the credential's own
        /// salt. The library's own Load (integrity ignored) and Save write the integrity values.
        /// </summary>
        public static void Issue(CertificateAuthority ca, string keystorePath, string password, int months, string abn,
            string legalName, string givenNames, string familyName, string personId, string deviceName)
        {
            var store = new credentialStore
            {
                salt = RandomNumberGenerator.GetBytes(20),
                credentials = new credentialStoreCredentials
                {
                    credential = new[]
                    {
                        Credential(ca, "U", password, months, CertificateAuthority.Subject((givenNames + " " + familyName).Trim(), personId, abn),
                            abn, legalName, givenNames, familyName, personId),
                        Credential(ca, "D", password, months, CertificateAuthority.Subject(deviceName, null, abn),
                            abn, legalName, deviceName, "", "")
                    }
                }
            };
            using var written = new MemoryStream();
            new XmlSerializer(typeof(credentialStore), KeystoreNamespace).Serialize(written, store);
            written.Position = 0;

            if (AldetixProperties.SoftwareInfo() == null)
            {
                AldetixProperties.SetSoftwareInfo("Keystore stand-in", "KeystoreStandIn", "1.0", "2026-12-14");
            }
            var keystore = new AldetixKeyStore(written, new AldetixProperties { IsIgnoringIntegrityValue = true });
            using FileStream file = File.Create(keystorePath);
            keystore.Save(file);
        }

        static credentialStoreCredentialsCredential Credential(CertificateAuthority ca, string type, string password, int months,
            X500DistinguishedName subject, string abn, string legalName, string name1, string name2, string personId)
        {
            using RSA key = RSA.Create(2048);
            using X509Certificate2 certificate = ca.Issue(new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), months);
            byte[] salt = RandomNumberGenerator.GetBytes(20);
            EncryptedPrivateKeyInfo protectedKey = EncryptedPrivateKeyInfoFactory.CreateEncryptedPrivateKeyInfo(
                PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc.Id, password.ToCharArray(), salt, 1024,
                PrivateKeyInfo.GetInstance(key.ExportPkcs8PrivateKey()));
            string serial = System.Numerics.BigInteger.Parse("0" + certificate.SerialNumber, System.Globalization.NumberStyles.HexNumber).ToString();
            return new credentialStoreCredentialsCredential
            {
                id = type + serial,
                credentialType = type,
                credentialSalt = salt,
                integrityValue = new byte[0],
                name1 = name1,
                name2 = name2,
                personId = personId,
                abn = abn,
                legalName = legalName,
                serialNumber = serial,
                creationDate = DateTime.Now,
                notBefore = certificate.NotBefore,
                notAfter = certificate.NotAfter,
                sha1fingerprint = certificate.GetCertHash(),
                publicCertificate = ca.CertsOnly(certificate),
                protectedPrivateKey = protectedKey.GetDerEncoded()
            };
        }
    }
}
