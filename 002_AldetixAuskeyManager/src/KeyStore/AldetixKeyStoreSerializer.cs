/*
 * Converts between the keystore XML and the credential dictionary and AldetixProperties that the
 * keystore passes in. Reading parses with XmlDocument and XPath, chooses the namespace and PBE
 * mode from the root element, and sets the keystore salt. It then builds each credential, checks
 * its HMAC integrity value and adds user or device credentials to the dictionary. Writing maps
 * each credential into credentialStore types and serializes them with XmlSerializer, choosing the
 * namespace by IsPbe2. Both directions use the same integrity calculation, so a stored value
 * verifies only while every hashed field and the credential salt stay the same.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Aldetix.AuskeyManager.CryptoOps;
using Aldetix.AuskeyManager.KeyStore.Exceptions;
using Aldetix.AuskeyManager.Shared;

namespace Aldetix.AuskeyManager.KeyStore {
    internal class AldetixKeyStoreSerializer {
        private const string NamespaceHrefAuth = "http://auth.keystore.example/credential/xsd/SBRCredentialStore";
        private const string NamespaceHrefAusk = "http://ausk.keystore.example/credential/xsd/SBRCredentialStore";
        /// <summary>
        /// The same instance the keystore owns, so Read adds to it directly.
        /// </summary>
        private readonly Dictionary<string, AldetixCredential> _aldetixCredentialCollection;

        /// <summary>
        /// Set in ReadWithDoc; the GetXmlValue overloads rely on them, so they work only after a
        /// read has started.
        /// </summary>
        private XmlDocument _doc;
        private XmlNamespaceManager _ns;
        private AldetixProperties Properties { get; set; }

        public AldetixKeyStoreSerializer(Dictionary<string, AldetixCredential> aldetixCredentialCollection, AldetixProperties properties) {
            if (aldetixCredentialCollection == null)
                throw new ArgumentNullException("aldetixCredentialCollection");
            if (properties == null)
                throw new ArgumentNullException("properties");

            _aldetixCredentialCollection = aldetixCredentialCollection;
            Properties = properties;
        }

        /// <summary>
        /// Both overloads pass the current document and namespace manager to CommonUtil, resolving
        /// XPath relative to pnode.
        /// </summary>
        private string GetXmlValue(XmlNode pnode, string xpath, string defvalue) {
            return CommonUtil.GetXmlValue(_doc, _ns, pnode, xpath, defvalue);
        }

        private string GetXmlValue(XmlNode pnode, string xpath) {
            return CommonUtil.GetXmlValue(_doc, _ns, pnode, xpath);
        }

        private void ReadWithDoc(Stream stream) {
            _doc = new XmlDocument();
            // A null resolver stops XmlDocument from fetching external DTDs or entities while
            // loading.
            _doc.XmlResolver = null;
            _doc.Load(stream);

            _ns = new XmlNamespaceManager(_doc.NameTable);
            string pbe;
            // A root namespace containing "auth" selects the auth namespace; anything else,
            // including a missing root, selects the ausk one. Either way the "ak" prefix is bound,
            // so the later XPaths work for both.
            if (_doc.DocumentElement == null || !_doc.DocumentElement.NamespaceURI.Contains("auth")) {
                _ns.AddNamespace("ak", NamespaceHrefAusk);
                pbe = GetXmlValue(null, "//ak:credentialStore/ak:pbe", "");
                // Only the ausk branch falls back to a fixed mode when the file has no pbe
                // element.
                if (string.IsNullOrEmpty(pbe))
                    pbe = "sha256/3des";
            } else {
                _ns.AddNamespace("ak", NamespaceHrefAuth);
                pbe = GetXmlValue(null, "//ak:credentialStore/ak:pbe", "");
            }
            // A PbeMode already on Properties overrides the file, and the result is written back
            // so the keystore's KDFs and later writes use it.
            if (!string.IsNullOrEmpty(Properties.PbeMode))
                pbe = Properties.PbeMode;
            Properties.PbeMode = pbe;

            XmlNodeList crCollection = _doc.SelectNodes("//ak:credentialStore/ak:credentials/ak:credential", _ns);
            string keystoreSalt = GetXmlValue(null, "//ak:credentialStore/ak:salt");

            // The file's salt replaces any salt on Properties, so Load generates a new one only
            // when this leaves it null.
            Properties.SetKeyStoreSalt(Convert.FromBase64String(keystoreSalt));

            // A store with no credentials returns here, after the mode and salt are set.
            if (crCollection == null || crCollection.Count == 0) return;
            foreach (XmlNode cr in crCollection) {
                var cscc = new credentialStoreCredentialsCredential();
                // Any parse or base64 failure is wrapped in BadCredentialException, carrying the
                // id or "Unknown alias" if the id was not read yet.
                try {
                    XmlAttributeCollection attr = cr.Attributes;
                    if (attr == null) throw new KeyStoreLoadException("Keystore credential has missing attributes");
                    cscc.id = attr["id"].Value;
                    cscc.credentialType = attr["credentialType"].Value;
                    cscc.integrityValue = Convert.FromBase64String(attr["integrityValue"].Value);
                    XmlAttribute credentialSaltAttribute = attr["credentialSalt"];
                    string credentialSalt = credentialSaltAttribute != null ? credentialSaltAttribute.Value : null;
                    // A missing or empty credentialSalt falls back to the keystore salt.
                    cscc.credentialSalt = !string.IsNullOrEmpty(credentialSalt) 
                        ? Convert.FromBase64String(credentialSalt)
                        : Properties.KeyStoreSalt();

                    cscc.name1 = GetXmlValue(cr, "ak:name1");
                    // Non-user entries get empty name2 and personId, as GenerateStoreCredential
                    // sets for devices, so the integrity input matches on write.
                    if (cscc.credentialType == "U") {
                        cscc.name2 = GetXmlValue(cr, "ak:name2");
                        cscc.personId = GetXmlValue(cr, "ak:personId");
                    } else cscc.name2 = cscc.personId = "";

                    cscc.abn = GetXmlValue(cr, "ak:abn");
                    cscc.legalName = GetXmlValue(cr, "ak:legalName");
                    cscc.serialNumber = GetXmlValue(cr, "ak:serialNumber");
                    cscc.creationDate = DateTime.Parse(GetXmlValue(cr, "ak:creationDate"));
                    cscc.notBefore = DateTime.Parse(GetXmlValue(cr, "ak:notBefore"));
                    cscc.notAfter = DateTime.Parse(GetXmlValue(cr, "ak:notAfter"));
                    cscc.sha1fingerprint = Convert.FromBase64String(GetXmlValue(cr, "ak:sha1fingerprint"));
                    cscc.publicCertificate = Convert.FromBase64String(GetXmlValue(cr, "ak:publicCertificate"));
                    cscc.protectedPrivateKey = Convert.FromBase64String(GetXmlValue(cr, "ak:protectedPrivateKey"));
                } catch (Exception e) {
                    throw new BadCredentialException(cscc.id ?? "Unknown alias", e);
                }
                AldetixCredential aldetixCredential = GenerateAldetixCredential(cscc);
                // Unknown credential types come back null and are skipped; non-current ones are
                // skipped unless IsLoadingAllCredentials is set.
                if (aldetixCredential != null && (Properties.IsLoadingAllCredentials || aldetixCredential.IsCurrent())) {
                    _aldetixCredentialCollection.Add(aldetixCredential.Id, aldetixCredential);
                }
            }
        }

        public void Read(Stream stream) {
            ReadWithDoc(stream);
        }

        public void Write(Stream stream, Dictionary<string, AldetixCredential>.ValueCollection crs) {
            WriteWithSerializer(stream, crs);
        }

        /// <summary>
        /// The pbe element is written only for IsPbe2, and the namespace follows the same test,
        /// mirroring the branch chosen in ReadWithDoc.
        /// </summary>
        private void WriteWithSerializer(Stream stream, Dictionary<string, AldetixCredential>.ValueCollection crs) {
            var credentialStore = new credentialStore();
            credentialStore.salt = Properties.KeyStoreSalt();
            credentialStore.pbe = Properties.IsPbe2() ? Properties.PbeMode : null;
            credentialStore.credentials = new credentialStoreCredentials();
            var credentials = new credentialStoreCredentialsCredential[crs.Count];
            credentialStore.credentials.credential = credentials;
            var index = 0;
            foreach (AldetixCredential cr in crs) {
                // When a credential has a RenewedCredential, that one is written in its place.
                credentials[index] = GenerateStoreCredential(cr.RenewedCredential ?? cr);
                index++;
            }
            string href = Properties.IsPbe2() ? NamespaceHrefAusk : NamespaceHrefAuth;
            var xs = new XmlSerializer(typeof (credentialStore), href);
            xs.Serialize(stream, credentialStore);
        }

        private CredentialRequestParameters CreateCredentialRequestParameters(
             credentialStoreCredentialsCredential cscc) {
            return new CredentialRequestParameters(
                new P7C(cscc.publicCertificate),
                new P8(cscc.protectedPrivateKey, cscc.credentialSalt),
                cscc.notBefore,
                cscc.notAfter,
                cscc.legalName,
                cscc.serialNumber,
                cscc.sha1fingerprint,
                cscc.integrityValue,
                cscc.creationDate);
        }

        /// <summary>
        /// Integrity is checked before the type switch. A mismatch throws unless
        /// IsIgnoringIntegrityValue is set, in which case the result is recorded on the credential
        /// through IsIntegrityValid.
        /// </summary>
        private AldetixCredential GenerateAldetixCredential(credentialStoreCredentialsCredential cscc) {
            bool isIntegrityValid = IsIntegrityValueValid(cscc);
            if (!Properties.IsIgnoringIntegrityValue && !isIntegrityValid) {
                throw new InvalidIntegrityValueException(cscc.id);
            }
            switch (cscc.credentialType) {
                case "U": {
                    AldetixUserCredential aldetixUserCredential = new AldetixUserCredential(cscc.credentialType, cscc.id,
                        cscc.abn, cscc.name1, cscc.name2, cscc.personId, CreateCredentialRequestParameters(cscc),Properties);
                    aldetixUserCredential.IsIntegrityValid(isIntegrityValid);
                    return aldetixUserCredential;
                }
                case "D": {
                    AldetixDeviceCredential aldetixDeviceCredential = new AldetixDeviceCredential(cscc.credentialType, cscc.id, cscc.abn,
                        cscc.name1, CreateCredentialRequestParameters(cscc), Properties);
                    aldetixDeviceCredential.IsIntegrityValid(isIntegrityValid);
                    return aldetixDeviceCredential;
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Copies the fields and adds the type-specific names. It recomputes the integrity value
        /// only when integrity is being ignored or the credential has none; otherwise the
        /// credential's existing value is written unchanged.
        /// </summary>
        private credentialStoreCredentialsCredential GenerateStoreCredential(AldetixCredential cr) {
            var cscc = new credentialStoreCredentialsCredential();
            cscc.abn = cr.Abn;
            cscc.id = cr.Id;
            cscc.credentialSalt = cr.P8.Salt;
            cscc.protectedPrivateKey = cr.P8.ByteArray;
            cscc.publicCertificate = cr.P7C.ByteArray;
            cscc.credentialType = cr.CredentialType;
            cscc.legalName = cr.LegalName;
            cscc.creationDate = cr.CreationDate;
            cscc.notAfter = cr.NotAfter;
            cscc.notBefore = cr.NotBefore;
            cscc.serialNumber = cr.SerialNumber;
            cscc.sha1fingerprint = cr.Sha1Fingerprint;
            // Anything that is not a user credential goes to the device overload.
            if (cr is AldetixUserCredential) {
                GenerateStoreCredential(cscc, cr as AldetixUserCredential);
            } else {
                GenerateStoreCredential(cscc, cr as AldetixDeviceCredential);
            }
            if (Properties.IsIgnoringIntegrityValue || cr.IntegrityValue == null) {
                cscc.integrityValue = CalculateIntegrityValue(cscc);
                cr.IntegrityValue = cscc.integrityValue;
            }
            cscc.integrityValue = cr.IntegrityValue;
            return cscc;
        }

        private void GenerateStoreCredential(credentialStoreCredentialsCredential cscc, AldetixUserCredential cr) {
            cscc.name1 = cr.GivenNames;
            cscc.name2 = cr.FamilyName;
            cscc.personId = cr.PersonId;
        }

        private void GenerateStoreCredential(credentialStoreCredentialsCredential cscc, AldetixDeviceCredential cr) {
            cscc.name1 = cr.DeviceName;
            cscc.name2 = cscc.personId = string.Empty;
        }

        /// <summary>
        /// Hashes the fields in a fixed order with the credential salt as HMAC key. The dates and
        /// the integrity value itself are excluded, so a changed notAfter keeps the same value, but
        /// reordering or adding fields would fail every stored value.
        /// </summary>
        private byte[] CalculateIntegrityValue(credentialStoreCredentialsCredential cscc) {
            byte[] data;
            using (var ms = new MemoryStream()) {
                Util.WriteStreamAsBytes(ms, cscc.credentialType);
                Util.WriteStreamAsBytes(ms, cscc.id);
                Util.WriteStreamAsBytes(ms, cscc.name1);
                Util.WriteStreamAsBytes(ms, cscc.name2);
                Util.WriteStreamAsBytes(ms, cscc.abn);
                Util.WriteStreamAsBytes(ms, cscc.legalName);
                Util.WriteStreamAsBytes(ms, cscc.personId);
                Util.WriteStreamAsBytes(ms, cscc.serialNumber);
                Util.WriteStreamAsBytes(ms, cscc.sha1fingerprint);
                Util.WriteStreamAsBytes(ms, cscc.publicCertificate);
                Util.WriteStreamAsBytes(ms, cscc.protectedPrivateKey);
                data = ms.ToArray();
            }
            return Util.GenerateHMac(data, cscc.credentialSalt);
        }

        /// <summary>
        /// True only when the stored value equals a fresh calculation over the same fields and
        /// salt.
        /// </summary>
        private bool IsIntegrityValueValid(credentialStoreCredentialsCredential cscc) {
            byte[] computedIntegrityValue = CalculateIntegrityValue(cscc);
            return Util.EqualsByteArray(cscc.integrityValue, computedIntegrityValue);
        }
    }
}
