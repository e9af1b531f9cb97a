/*
 * Holds one credential from a keystore: a three-certificate chain, a password-protected private
 * key, validity dates, and the steps that renew it. Renew derives a password key and runs three
 * steps in order. RenewCreate checks the password and the renewal window and wraps a CMS request
 * in XML. RenewSend hands that XML to a renewer. RenewFinalise turns a valid response into
 * RenewedCredential. PrivateKey refuses to export until IsReadyForRenewal has run once on the
 * instance, and password checks and password changes also reach the pending request and the
 * renewed credential; subclasses decide how request parameters and copies are made.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Aldetix.AuskeyManager.CryptoOps;
using Aldetix.AuskeyManager.KeyStore.Exceptions;
using Common.Logging;
using CryptoIncorrectPasswordException = Aldetix.AuskeyManager.CryptoOps.Exceptions.IncorrectPasswordException;

namespace Aldetix.AuskeyManager.KeyStore
{
    [ComVisible(false)]
    public abstract class AldetixCredential
    {
        #region fields

        /// <summary>
        /// Locked while the renewal request is built, while RenewedCredential is set and while
        /// passwords are changed, so these steps do not interleave on one instance.
        /// </summary>
        private readonly object _syncRoot = new object();
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Fixed positions in the P7C certificate collection: user first, intermediate second, root
        /// third. The constructor reads all three, so a chain with fewer than three certificates
        /// fails at construction.
        /// </summary>
        private const int UserNr = 0;
        private const int IntermediateNr = 1;
        private const int RootNr = 2;
        /// <summary>
        /// Parameters of the renewal request built in RenewCreate, kept until RenewFinalise
        /// attaches the response or clears them; ChangePassword re-encrypts their private key while
        /// they are pending.
        /// </summary>
        private CredentialRequestParameters _request;

        #endregion

        #region protected\internal-methods
        /// <summary>
        /// Builds fresh request parameters under the derived password key; ChangePassword later
        /// acts on their ProtectedPrivateKey, so they carry their own protected key.
        /// </summary>
        internal abstract CredentialRequestParameters GenerateRequestParameters(PwdKdf password);

        /// <summary>
        /// Copy rebuilds this credential under other properties; CopyWith builds the renewed
        /// credential from request parameters that already hold the server response.
        /// </summary>
        internal abstract AldetixCredential Copy(AldetixProperties properties);
        internal abstract AldetixCredential CopyWith(CredentialRequestParameters credentialParameters);
        #endregion protected\internal-methods

        #region instance constructors
        /// <summary>
        /// Copies every field from the request parameters, then splits the P7C chain by fixed
        /// position; PublicCertificate and ProtectedPrivateKey hold the byte forms of P7C and P8,
        /// so both must be non-null here.
        /// </summary>
        internal AldetixCredential(string credentialType, string id, string abn,
            CredentialRequestParameters credentialParameters,
            AldetixProperties properties)
        {
            Properties = properties;
            CredentialType = credentialType;
            Id = id;
            Abn = abn;
            NotBefore = credentialParameters.NotBefore;
            NotAfter = credentialParameters.NotAfter;
            LegalName = credentialParameters.LegalName;
            SerialNumber = credentialParameters.SerialNumber;
            CreationDate = credentialParameters.CreationDate;
            P8 = credentialParameters.ProtectedPrivateKey;
            IntegrityValue = credentialParameters.IntegrityValue;
            Sha1Fingerprint = credentialParameters.Sha1Fingerprint;
            P7C = credentialParameters.PublicCertificate;
            UserCertificate(new AldetixPublicCertificate(P7C.CertificateCollection[UserNr]));
            IntermediateCertificate(new AldetixPublicCertificate(P7C.CertificateCollection[IntermediateNr]));
            RootCertificate(new AldetixPublicCertificate(P7C.CertificateCollection[RootNr]));
            PublicCertificate = P7C.ByteArray;
            ProtectedPrivateKey = P8.ByteArray;
        }
        #endregion

        #region instance methods
        public string Alias() { return Id; }

        /// <summary>
        /// The renewal address is looked up in Properties by the root certificate's name, so it
        /// depends on which root issued the chain.
        /// </summary>
        public string RenewalUri() { return Properties.RenewalUri(RootCertificate().Name()); }

        private void UserCertificate(AldetixPublicCertificate value) { _userCert = value; }
        public AldetixPublicCertificate UserCertificate() { return _userCert; }

        private void IntermediateCertificate(AldetixPublicCertificate value) { _intermediateCert = value; }
        public AldetixPublicCertificate IntermediateCertificate() { return _intermediateCert; }

        private void RootCertificate(AldetixPublicCertificate value) { _rootCert = value; }
        public AldetixPublicCertificate RootCertificate() { return _rootCert; }

        /// <summary>
        /// Null only when no P7C is set; otherwise the whole collection, user certificate first.
        /// </summary>
        public X509Certificate2Collection CertificateChain() { return P7C != null ? P7C.CertificateCollection : null; }

        /// <summary>
        /// Opens the exported PKCS#12 bytes with the same password; keyStorageFlags controls how
        /// the key is stored. It inherits every check of the byte overload.
        /// </summary>
        public X509Certificate2 PrivateKey(SecureString password, X509KeyStorageFlags keyStorageFlags)
        {
            if (password == null) { throw new ArgumentNullException(); }
            var privateKey = PrivateKey(password);
            return new X509Certificate2(privateKey, password, keyStorageFlags);
        }

        /// <summary>
        /// Throws RenewalNotCalledException unless IsReadyForRenewal was called earlier on this
        /// instance, whatever that call returned. A wrong password throws
        /// IncorrectPasswordException from P12ByteArray.
        /// </summary>
        public byte[] PrivateKey(SecureString password)
        {
            if (password == null) { throw new ArgumentNullException(); }
            if (!IsRenewalCheckDone)
            {
                throw new RenewalNotCalledException();
            }
            var pwdKdf = Properties.CalculateKdf(password);
            byte[] p12;
            try
            {
                p12 = P12ByteArray(pwdKdf);
            }
            finally
            {
                // Clears the derived password whether the export succeeded or threw.
                pwdKdf.PwdSet(null);
            }
            return p12;
        }

        /// <summary>
        /// Returns the protected private key bytes as PEM text; no password is needed or checked.
        /// </summary>
        public string PrivateKeyAsPem()
        {
            return Util.DumpAsPemEpk(P8.ByteArray);
        }

        /// <summary>
        /// Builds semicolon-separated name=value pairs, each ending in the separator so subclasses
        /// can append more. Salt, fingerprint and integrity value are Base64, and IsCurrent makes
        /// the text depend on the clock.
        /// </summary>
        public override string ToString()
        {
            var b = new StringBuilder();
            b.Append("Salt=");
            b.Append(Util.BytesToB64Chars(P8.Salt));
            b.Append(Seperator);
            b.Append("NotBefore=");
            b.Append(NotBefore);
            b.Append(Seperator);
            b.Append("NotAfter=");
            b.Append(NotAfter);
            b.Append(Seperator);
            b.Append("LegalName=");
            b.Append(LegalName);
            b.Append(Seperator);
            b.Append("SerialNumber=");
            b.Append(SerialNumber);
            b.Append(Seperator);
            b.Append("Sha1fingerprintRaw=");
            b.Append(Util.BytesToB64Chars(Sha1Fingerprint));
            b.Append(Seperator);
            b.Append("IntegrityValue=");
            b.Append(Util.BytesToB64Chars(IntegrityValue));
            b.Append(Seperator);
            b.Append("CreationDate=");
            b.Append(CreationDate);
            b.Append(Seperator);
            b.Append("IsCurrent=");
            b.Append(IsCurrent());
            b.Append(Seperator);
            b.Append("IsIntegrityValid=");
            b.Append(IsIntegrityValid());
            b.Append(Seperator);
            return b.ToString();
        }

        private void IsModified(bool value) { _isModified = value; }
        public bool IsPbe2()
        {
            return P8.IsPbe2();
        }
        public bool IsModified() { return _isModified; }

        /// <summary>
        /// Both bounds are inclusive and use local time. At exactly NotAfter this returns true
        /// while IsExpired also returns true.
        /// </summary>
        public bool IsCurrent()
        {
            var now = DateTime.Now;
            return now >= NotBefore && now <= NotAfter;
        }

        public bool IsExpired()
        {
            return DateTime.Now >= NotAfter;
        }

        /// <summary>
        /// Set from outside this class. ChangePassword clears IntegrityValue but leaves this flag
        /// as it was.
        /// </summary>
        internal void IsIntegrityValid(bool value) { _isIntegrityValid = value; }
        public bool IsIntegrityValid() { return _isIntegrityValid; }

        /// <summary>
        /// Derives the key once and clears it in finally, even when the check throws.
        /// </summary>
        public bool IsCorrectPassword(SecureString password)
        {
            if (password == null) { throw new ArgumentNullException(); }
            var pwdKdf = Properties.CalculateKdf(password);
            bool isCorrect;
            try
            {
                isCorrect = IsCorrectPassword(pwdKdf);
            }
            finally
            {
                pwdKdf.PwdSet(null);
            }
            return isCorrect;
        }

        /// <summary>
        /// True only if the password opens P8 and, when a renewed credential exists, opens that key
        /// too. A CryptoOps IncorrectPasswordException from either check maps to false; any other
        /// exception propagates.
        /// </summary>
        internal bool IsCorrectPassword(PwdKdf password)
        {
            try
            {
                if (!Util.IsCorrectPassword(password, P8))
                {
                    return false;
                }
                return RenewedCredential == null || RenewedCredential.IsCorrectPassword(password);
            }
            catch (CryptoIncorrectPasswordException)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns a false result into the keystore IncorrectPasswordException naming this
        /// credential's Id.
        /// </summary>
        public void CheckIsCorrectPassword(SecureString password)
        {
            if (!IsCorrectPassword(password))
            {
                throw new IncorrectPasswordException("Caused by " + Id + ". ");
            }
        }

        /// <summary>
        /// IntegrityValue is cleared and the credential marked modified before any re-encryption,
        /// so even a failed change leaves it modified with no integrity value. Keys change in
        /// order: pending request, renewed credential, then this P8; an early failure leaves P8
        /// under the old password.
        /// </summary>
        internal void ChangePassword(PwdKdf oldPassword, PwdKdf newPassword)
        {
            IntegrityValue = null;
            IsModified(true);
            lock (_syncRoot)
            {
                if (_request != null)
                {
                    try
                    {
                        _request.ProtectedPrivateKey.ChangePassword(oldPassword, newPassword);
                    }
                    catch (CryptoIncorrectPasswordException e)
                    {
                        // A wrong old password is rethrown as the keystore exception, naming which
                        // key failed.
                        throw new IncorrectPasswordException("The renewal request associated with this credential, contains an invalid private key - " + Id + ". ", e);
                    }
                }

                if (RenewedCredential != null)
                {
                    try
                    {
                        RenewedCredential.ChangePassword(oldPassword, newPassword);
                    }
                    catch (CryptoIncorrectPasswordException e)
                    {
                        throw new IncorrectPasswordException("The renewal response associated with this credential, contains an invalid private key - " + Id + ". ", e);
                    }
                }
                P8.ChangePassword(oldPassword, newPassword);
            }
        }

        /// <summary>
        /// Sets IsRenewalCheckDone even when it returns false, which unlocks PrivateKey. Example
        /// with RenewalExpireTimeMonths 2: on 1 March, NotAfter 20 April gives 1 May &gt;= 20
        /// April, so ready; NotAfter 1 June is not ready. A credential outside its validity period
        /// is never ready.
        /// </summary>
        public bool IsReadyForRenewal()
        {
            IsRenewalCheckDone = true;
            if (!IsCurrent())
            {
                return false;
            }
            var now = DateTime.Now;
            var renewalPeriodStartsAt = now.AddMonths(Properties.RenewalExpireTimeMonths);
            return renewalPeriodStartsAt >= NotAfter;
        }

        /// <summary>
        /// Runs under the lock in this order: already-attempted check, password check (throws on
        /// mismatch), window check, request building. IsRenewalAttempted is set only after a CMS
        /// request is built, so a call made before the window opens can be repeated later.
        /// </summary>
        private string RenewCreate(PwdKdf pk)
        {
            byte[] cmsB64;
            lock (_syncRoot)
            {
                // Only one renewal request is built per instance. After the first attempt this
                // returns null, and the send step then sends nothing.
                if (IsRenewalAttempted)
                {
                    return null;
                }
                CheckIsCorrectPassword(pk);
                if (!IsReadyForRenewal())
                {
                    return null;
                }
                // Kept in _request so RenewFinalise can attach the response and ChangePassword can
                // re-encrypt its key meanwhile.
                _request = GenerateRequestParameters(pk);
                // Receives the new parameters, the current chain and the current protected key
                // with its password key.
                cmsB64 = RequestOperations.GenerateCmsb64Request(_request, P7C.CertificateCollection, P8, pk);
                IsRenewalAttempted = true;
            }
            return GenerateSendData(cmsB64);
        }

        private string RenewSend(string requestData, AldetixRenewer renewer)
        {
            // No request was built (not due, or already attempted), so nothing is sent.
            if (requestData == null)
            {
                return null;
            }
            // The renewer gets the properties before Process is called against RenewalUri.
            renewer.SetProperties(Properties);
            return renewer.Process(requestData, RenewalUri());
        }

        /// <summary>
        /// A new credential is made only when there is both a response and a pending request. On
        /// normal return _request is always cleared, and the result reflects any RenewedCredential,
        /// including one from an earlier call.
        /// </summary>
        private bool RenewFinalise(string responseData)
        {
            var responseDataObj = responseData == null ? null : new CredentialRequestResponseData(responseData);

            if (responseDataObj != null && _request != null)
            {
                // Written to Properties before the validity check, so it applies even when the
                // response is invalid and an exception follows.
                Properties.PbeMode = responseDataObj.Pbe;
                Log.Debug("--------------- RENEWAL RESPONSE ---------------");
                Log.Debug(responseDataObj.Data);
                if (!responseDataObj.IsValid)
                {
                    Log.Debug(responseDataObj);
                }
                Log.Debug("--------------- RENEWAL RESPONSE ---------------");
                if (!responseDataObj.IsValid)
                {
                    // Thrown before _request is cleared.
                    throw new RenewalServerErrorException(responseDataObj.ErrorId + ": " + responseDataObj.ErrorMessage);
                }
                _request.SetResponseData(responseDataObj);
                lock (_syncRoot)
                {
                    RenewedCredential = CopyWith(_request);
                }
            }
            _request = null;
            var isRenewed = RenewedCredential != null;
            if (isRenewed)
            {
                IsModified(true);
            }
            return isRenewed;
        }

        /// <summary>
        /// Returns true when this call or an earlier one produced RenewedCredential. A second Renew
        /// after a successful one builds and sends nothing, yet still returns true. The derived key
        /// is cleared in finally.
        /// </summary>
        public bool Renew(SecureString password, AldetixRenewer renewer)
        {
            if (password == null) { throw new ArgumentNullException(); }
            var pwdKdf = Properties.CalculateKdf(password);
            bool isRenewed;
            try
            {
                var requestData = RenewCreate(pwdKdf);
                var responseData = RenewSend(requestData, renewer);
                isRenewed = RenewFinalise(responseData);
            }
            finally
            {
                pwdKdf.PwdSet(null);
            }
            return isRenewed;
        }

        public bool Renew(SecureString password)
        {
            // Uses a new HTTP renewer on each call.
            return Renew(password, new AldetixRenewerHttp());
        }
        #endregion

        #region instance properties
        internal P7C P7C { get; private set; }
        internal P8 P8 { get; private set; }
        public AldetixProperties Properties { get; private set; }
        internal string CredentialType { get; private set; }
        /// <summary>
        /// Set only in RenewFinalise and read by the password check and ChangePassword.
        /// </summary>
        internal AldetixCredential RenewedCredential { get; private set; }
        /// <summary>
        /// Never reset once IsReadyForRenewal has run.
        /// </summary>
        private bool IsRenewalCheckDone { get; set; }
        private bool IsRenewalAttempted { get; set; }
        #endregion

        #region read-only properties
        public string Id { get; private set; }
        public string Abn { get; private set; }
        public string SerialNumber { get; private set; }
        public string LegalName { get; private set; }
        public DateTime CreationDate { get; private set; }
        public DateTime NotBefore { get; private set; }
        public DateTime NotAfter { get; private set; }
        public byte[] Sha1Fingerprint { get; private set; }
        public byte[] PublicCertificate { get; private set; }
        public byte[] ProtectedPrivateKey { get; private set; }
        public byte[] Salt
        {
            get
            {
                return P8.Salt;
            }
        }

        /// <summary>
        /// ChangePassword sets this to null; code outside the class may set it again.
        /// </summary>
        public byte[] IntegrityValue { get; internal set; }

        /// <summary>
        /// Also used by subclasses' ToString to keep the same format.
        /// </summary>
        protected string Seperator
        {
            get
            {
                return ";";
            }
        }
        #endregion

        #region private
        /// <summary>
        /// Overload for callers that already hold the derived key, so it is not derived twice.
        /// </summary>
        private void CheckIsCorrectPassword(PwdKdf password)
        {
            if (!IsCorrectPassword(password))
            {
                throw new IncorrectPasswordException("Caused by " + Id + ". ");
            }
        }

        private byte[] P12ByteArray(PwdKdf password)
        {
            CheckIsCorrectPassword(password);
            // PKCS#12 export passes the keystore salt, under which a PBES2 key is encrypted. The
            // password is checked first so a wrong one fails with IncorrectPasswordException.
            return Util.MakePKCS12(P7C.ByteArray, P8, Properties.KeyStoreSalt(), password.Pwd);
        }

        /// <summary>
        /// Produces one requests root holding optional softwareinfo and one request element with id
        /// and credentialType attributes and a cmsB64 element. The CMS bytes are decoded as ASCII
        /// because they are Base64 text. The full request is logged at debug level.
        /// </summary>
        private string GenerateSendData(byte[] cmsB64)
        {
            // The XML is built by string concatenation; Xmlattr and Xmlelt escape the values they
            // insert.
            var sendData = "<ns:requests " + Xmlattr("xmlns:ns", "http://auth.sbr.gov.au/AutoRenew") + ">";
            sendData += XmlAppDetails();
            sendData += "<request " + XmlRequestAttributes(Id, CredentialType) + ">" + Xmlelt("cmsB64", Encoding.ASCII.GetString(cmsB64));
            // Test renewal is detected by a substring match of the renewal address. The test block
            // adds the chain, the fingerprint and a legal name marked with the test postfix.
            var isRenewalTest = RenewalUri().Contains(AldetixProperties.RenewalTestUriPostfix());
            if (isRenewalTest)
            {
                sendData += "<notlegal>" +
                            Xmlelt("notlegal-id", Id) +
                            Xmlelt("notlegal-p7cB64", new string(Util.BytesToB64Chars(PublicCertificate))) +
                            Xmlelt("notlegal-legalName", LegalName + " (renewal by " + AldetixProperties.RenewalTestUriPostfix() + ")") +
                            Xmlelt("notlegal-fingerprint", new string(Util.BytesToB64Chars(Sha1Fingerprint))) +
                            "</notlegal>";
            }
            sendData += "</request>";
            sendData += "</ns:requests>";
            Log.Debug("--------------- RENEWAL REQUEST ---------------");
            Log.Debug(sendData);
            Log.Debug("--------------- RENEWAL REQUEST ---------------");
            return sendData;
        }

        /// <summary>
        /// Returns an empty string when software info is disabled, so the request then has no
        /// softwareinfo element.
        /// </summary>
        private static string XmlAppDetails()
        {
            if (!AldetixProperties.RenewalIncludeSoftwareInfo)
            {
                return string.Empty;
            }

            var xml = "<softwareinfo>";
            xml += "<application>";
            xml += Xmlelt("organisation", AldetixProperties.SoftwareInfo().Organisation());
            xml += Xmlelt("product", AldetixProperties.SoftwareInfo().Product());
            xml += Xmlelt("version", AldetixProperties.SoftwareInfo().Version());
            xml += Xmlelt("timestamp", AldetixProperties.SoftwareInfo().Timestamp());
            xml += "</application>";
            xml += "<sdk>";
            xml += Xmlelt("abiVersion", AldetixProperties.SoftwareInfo().SkdVersionAbi());
            xml += Xmlelt("fileVersion", AldetixProperties.SoftwareInfo().SdkVersionFile());
            xml += Xmlelt("name", AldetixProperties.SoftwareInfo().SkdName());
            xml += "</sdk>";
            xml += "</softwareinfo>";
            return xml;
        }

        private static string XmlRequestAttributes(string id, string credentialType)
        {
            return Xmlattr("id", id) + Xmlattr("credentialType", credentialType);
        }

        /// <summary>
        /// SecurityElement.Escape turns &lt;, &gt;, &amp;, " and ' into entities, for example
        /// a&amp;b becomes a&amp;amp;b. A null value gives an empty attribute value.
        /// </summary>
        private static string Xmlattr(string name, string value)
        {
            return " " + name + "=\"" + SecurityElement.Escape(value) + "\"";
        }

        /// <summary>
        /// Same escaping as Xmlattr; a null value gives an empty element.
        /// </summary>
        private static string Xmlelt(string name, string value)
        {
            return "<" + name + ">" + SecurityElement.Escape(value) + "</" + name + ">";
        }

        #endregion

        private AldetixPublicCertificate _userCert;
        private AldetixPublicCertificate _intermediateCert;
        private AldetixPublicCertificate _rootCert;
        private bool _isModified;
        private bool _isIntegrityValid;
    }
}
