/*
 * Keeps credentials in memory, keyed by alias, and loads them from an XML stream or writes them
 * back through AldetixKeyStoreSerializer. Each constructor runs Load through AldetixCommonMethod,
 * which takes _syncRoot. The password checks, GetCredential and Add go through the same wrapper.
 * Delete, ChangePassword, Save, IsModified and ToString lock _syncRoot themselves. Passwords are
 * turned into PwdKdf values through Properties, and the checks and Add clear them with
 * PwdSet(null) once done. A store-level modified flag plus each credential's own flag drive
 * IsModified, and a password change that fails part way makes Save refuse to write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Aldetix.AuskeyManager.CryptoOps;
using Aldetix.AuskeyManager.KeyStore.Exceptions;
using Aldetix.AuskeyManager.Shared;
using Common.Logging;
using TracerM = Aldetix.AuskeyManager.Shared.TracerM;

namespace Aldetix.AuskeyManager.KeyStore {
    /// <summary>
    /// Only one set of credentials and one Properties object exist per instance, and the serializer
    /// created in Load shares both.
    /// </summary>
    [ComVisible(false)]
    public class AldetixKeyStore {
        private static readonly ILog Log = LogManager.GetCurrentClassLogger();
        private static bool _logOnAldetixException = true; // Logs on AldetixExceptions
        private static bool _logOnException = true; // Logs on any exceptions

        /// <summary>
        /// Passed to the common method wrapper, so the reads made through it (GetCredential,
        /// IsCorrectPassword) take _syncRoot as the methods that change state do. The lock is
        /// re-entrant, so Add and ChangePassword may take it again inside.
        /// </summary>
        private const bool Locking = true;

        /// <summary>
        /// Built first in every constructor, because Load itself runs through it.
        /// </summary>
        private readonly AldetixCommonMethod _commonMethod;
        /// <summary>
        /// Created in Load with the same dictionary and Properties, so Read fills _credentials
        /// directly and Save writes from it.
        /// </summary>
        private AldetixKeyStoreSerializer _formatter;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Keyed by credential Id: AddImpl stores under the copy's Id, and the serializer's
        /// Dictionary.Add throws ArgumentException if a file repeats an id.
        /// </summary>
        private readonly Dictionary<string, AldetixCredential> _credentials = new Dictionary<string, AldetixCredential>();
        /// <summary>
        /// Set by Add, every Delete overload and ChangePassword; IsModified combines it with the
        /// per-credential flags.
        /// </summary>
        private bool _isKsModified;
        /// <summary>
        /// Set true by Load and false only when ChangePassword fails while re-protecting
        /// credentials; Save checks it.
        /// </summary>
        private bool _isValid;

        public AldetixProperties Properties { get; private set; }

        /// <summary>
        /// Local time stamped at the end of Load.
        /// </summary>
        public DateTime LoadTimestamp { get; set; }

        #region Constructors and destructors
        /// <summary>
        /// Reads the stream with default properties, since null is passed through to Load.
        /// </summary>
        public AldetixKeyStore(Stream stream) {
            _commonMethod = new AldetixCommonMethod(Log, _logOnAldetixException, _logOnException, Locking, _syncRoot);
            using (TracerM.GetInstance())
                _commonMethod.VMethod<Stream, AldetixProperties>(Load, stream, null);
        }
        /// <summary>
        /// Load stores a ShallowCopy of the given properties, not the caller's object.
        /// </summary>
        public AldetixKeyStore(Stream stream, AldetixProperties properties) {
            _commonMethod = new AldetixCommonMethod(Log, _logOnAldetixException, _logOnException, Locking, _syncRoot);
            using (TracerM.GetInstance())
                _commonMethod.VMethod(Load, stream, properties);
        }
        /// <summary>
        /// Empty store; Load skips reading and generates a fresh keystore salt.
        /// </summary>
        public AldetixKeyStore() {
            _commonMethod = new AldetixCommonMethod(Log, _logOnAldetixException, _logOnException, Locking, _syncRoot);
            using (TracerM.GetInstance())
                _commonMethod.VMethod<Stream, AldetixProperties>(Load, null, null);
        }
        public AldetixKeyStore(AldetixProperties properties) {
            _commonMethod = new AldetixCommonMethod(Log, _logOnAldetixException, _logOnException, Locking, _syncRoot);
            using (TracerM.GetInstance())
                _commonMethod.VMethod<Stream, AldetixProperties>(Load, null, properties);
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// The salt is generated only when neither the file nor the supplied properties provided
        /// one. For example, the parameterless constructor gets a new salt, while a stream load
        /// keeps the salt the serializer read from the XML.
        /// </summary>
        private void Load(Stream stream, AldetixProperties properties) {
            IsValid(true);
            Properties = properties == null ? new AldetixProperties() : properties.ShallowCopy();
            _formatter = new AldetixKeyStoreSerializer(_credentials, Properties);
            if (stream != null)
                _formatter.Read(stream);
            if (Properties.KeyStoreSalt() == null)
                Properties.SetKeyStoreSalt(Util.GenerateSalt());
            LoadTimestamp = DateTime.Now;
        }

        /// <summary>
        /// Returns the alias of a credential that rejects the KDF, or null. An empty store returns
        /// null, so any password counts as correct. With allCredentials false, only the first value
        /// in dictionary order is tested.
        /// </summary>
        private string IsCorrectPassword(PwdKdf password, bool allCredentials) {
            if (_credentials.Values.Count == 0) {
                return null;
            }
            string failedAlias = null;
            IEnumerable<AldetixCredential> credentials = _credentials.Values;
            if (!allCredentials) {
                AldetixCredential cr = credentials.First();
                if (!cr.IsCorrectPassword(password))
                    failedAlias = cr.Id;
            } else {
                int successful = 0;
                int unsuccessful = 0;
                foreach (AldetixCredential cr in credentials) {
                    if (cr.IsCorrectPassword(password))
                        successful++;
                    else {
                        failedAlias = cr.Id;
                        unsuccessful++;
                    }
                }
                // For example, with 2 matches and 1 failure this throws; with 0 matches and 3
                // failures it returns the last failing alias.
                if (successful > 0 && unsuccessful > 0)
                    throw new KeyStoreInvalidException("Keystore may contain credentials with mixed passwords");
            }
            return failedAlias;
        }


        /// <summary>
        /// The KDF is cleared in the finally block even when the mixed-password exception
        /// propagates.
        /// </summary>
        private bool IsCorrectPasswordImpl(SecureString password, bool forAllCredentials) {
            PwdKdf pwdKdf = Properties.CalculateKdf(password);
            try {
                return string.IsNullOrEmpty(IsCorrectPassword(pwdKdf, forAllCredentials));
            } finally {
                pwdKdf.PwdSet(null);
            }
        }

        /// <summary>
        /// Same check as IsCorrectPasswordImpl, but a failure throws IncorrectPasswordException
        /// naming the alias instead of returning false.
        /// </summary>
        private void CheckIsCorrectPasswordImpl(SecureString password, bool forAllCredentials) {
            PwdKdf pwdKdf = Properties.CalculateKdf(password);
            try {
                string failedAlias = IsCorrectPassword(pwdKdf, forAllCredentials);
                if (!string.IsNullOrEmpty(failedAlias))
                    throw new IncorrectPasswordException("Caused by "+failedAlias+". ");
            } finally {
                pwdKdf.PwdSet(null);
            }
        }

        /// <summary>
        /// A missing alias throws NoSuchAliasException rather than returning null.
        /// </summary>
        private AldetixCredential GetCredentialImpl(string alias) {
            AldetixCredential credential;
            if (!_credentials.TryGetValue(alias, out credential)) {
                throw new NoSuchAliasException(alias);
            }
            return credential;
        }

        /// <summary>
        /// Derives the store's KDF from password and the credential's from its own properties,
        /// using crPassword or, when that is null, the store password. It stores a copy bound to
        /// this store's Properties, not the caller's object.
        /// </summary>
        private AldetixCredential AddImpl(SecureString password, AldetixCredential cr, SecureString crPassword, bool replaceIfFound) {
            if (password == null)
                throw new ArgumentNullException("password");
            if (cr == null)
                throw new ArgumentNullException("cr");
            if (!cr.IsCurrent()) {
                throw new InvalidCredentialException(cr.Id, null);
            }

            PwdKdf thisKdf = Properties.CalculateKdf(password);
            PwdKdf crKdf = cr.Properties.CalculateKdf(crPassword ?? password);

            try {
                AldetixCredential newCrCopy;
                lock (_syncRoot) {
                    // Checks run in this order: id clash, source password, then target password,
                    // each throwing its own exception type.
                    if (!replaceIfFound && _credentials.ContainsKey(cr.Id)) {
                        throw new CannotReplaceCredentialException(cr.Id);
                    }
                    if (!cr.IsCorrectPassword(crKdf)) {
                        throw new IncorrectSourcePasswordException();
                    }
                    // Only the first stored credential is tested, so an empty store accepts any
                    // password, and that password then protects the added copy.
                    if (!string.IsNullOrEmpty(IsCorrectPassword(thisKdf, false))) {
                        throw new IncorrectTargetPasswordException();
                    }

                    newCrCopy = cr.Copy(Properties);
                    // Re-protects the copy from the credential's KDF to the store's KDF, so all
                    // entries share the store password.
                    newCrCopy.ChangePassword(crKdf, thisKdf);
                    _credentials[newCrCopy.Id] = newCrCopy;

                    _isKsModified = true;
                }
                return newCrCopy;
            } finally {
                // Both KDFs are cleared on every exit path, including the exceptions thrown inside
                // the lock.
                if (thisKdf != null)
                    thisKdf.PwdSet(null);
                if (crKdf != null)
                    crKdf.PwdSet(null);
            }
        }

        #region Getter, Settrs, ToString()

        public string PasswordPolicy() {
            return SecurePasswordOperations.PasswordPolicyRegex;
        }

        private void IsValid(bool value) {
            _isValid = value;
        }

        public bool IsValid() {
            return _isValid;
        }

        /// <summary>
        /// True when the store itself changed or any single credential reports its own change.
        /// </summary>
        public bool IsModified() {
            lock (_syncRoot)
                return _isKsModified || _credentials.Values.Any(item => item.IsModified());
        }

        public int Count() {
            return _credentials.Count;
        }

        #endregion
        #endregion
        #region Public Methods
        /// <summary>
        /// ChangePassword applies this same policy check to the new password.
        /// </summary>
        public bool DoesPasswordMatchPolicy(SecureString password) {
            return SecurePasswordOperations.PasswordMatchesPolicy(password);
        }
        /// <summary>
        /// With allCredentials true, a store whose credentials have different passwords throws
        /// KeyStoreInvalidException instead of returning false.
        /// </summary>
        public bool IsCorrectPassword(SecureString password, bool allCredentials) {
            if (password == null) {
                throw new ArgumentNullException("password");
            }
            bool isCorrect;
            using (TracerM.GetInstance())
                isCorrect = _commonMethod.Method(IsCorrectPasswordImpl, password, allCredentials);

            return isCorrect;
        }
        /// <summary>
        /// Tests only the first credential; an empty store returns true.
        /// </summary>
        public bool IsCorrectPassword(SecureString password) {
            if (password == null) {
                throw new ArgumentNullException("password");
            }
            bool isCorrect;
            using (TracerM.GetInstance())
                isCorrect = _commonMethod.Method(IsCorrectPasswordImpl, password, false);

            return isCorrect;
        }

        /// <summary>
        /// Throws IncorrectPasswordException naming the failing alias instead of returning false.
        /// </summary>
        public void CheckIsCorrectPassword(SecureString password, bool allCredentials) {
            if (password == null) {
                throw new ArgumentNullException("password");
            }
            using (TracerM.GetInstance())
                _commonMethod.VMethod(CheckIsCorrectPasswordImpl, password, allCredentials);
        }

        public void CheckIsCorrectPassword(SecureString password) {
            if (password == null) {
                throw new ArgumentNullException("password");
            }
            using (TracerM.GetInstance())
                _commonMethod.VMethod(CheckIsCorrectPasswordImpl, password, false);
        }

        /// <summary>
        /// Aliases are joined with a trailing comma, for example "a,b,"; an empty store gives "".
        /// </summary>
        public override string ToString() {
            StringBuilder stringBuilder = new StringBuilder();
            lock (_syncRoot)
                foreach (string alias in _credentials.Keys) {
                    stringBuilder.Append(alias + ",");
                }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Runs through the wrapper, so the lookup holds _syncRoot.
        /// </summary>
        public AldetixCredential GetCredential(string alias) {
            if (alias == null) {
                throw new ArgumentNullException("alias");
            }
            AldetixCredential credential;
            using (TracerM.GetInstance())
                credential = _commonMethod.Method(GetCredentialImpl, alias);

            return credential;
        }

        /// <summary>
        /// Returns the dictionary's value view rather than a snapshot, so it reflects later adds
        /// and deletes.
        /// </summary>
        public IEnumerable<AldetixCredential> GetCredentials() {
            return _credentials.Values;
        }

        /// <summary>
        /// The filter is lazy, so IsCurrent is evaluated when the sequence is enumerated, not when
        /// this method is called.
        /// </summary>
        public IEnumerable<AldetixCredential> GetCurrentCredentials() {
            return GetCredentials().Where(cr => cr.IsCurrent());
        }

        public IEnumerable<AldetixCredential> GetDeviceCredentials() {
            return _credentials.Values.Where(cr => cr is AldetixDeviceCredential);
        }

        public IEnumerable<AldetixCredential> GetCurrentDeviceCredentials() {
            return _credentials.Values.Where(cr => (cr is AldetixDeviceCredential) && cr.IsCurrent());
        }

        public IEnumerable<AldetixCredential> GetUserCredentials() {
            return _credentials.Values.Where(cr => cr is AldetixUserCredential);
        }

        public IEnumerable<AldetixCredential> GetCurrentUserCredentials() {
            return _credentials.Values.Where(cr => (cr is AldetixUserCredential) && cr.IsCurrent());
        }

        /// <summary>
        /// Returns true and marks the store modified only when the alias existed.
        /// </summary>
        public bool Delete(string alias) {
            if (alias == null) {
                throw new ArgumentNullException("alias");
            }
            var result = false;
            lock (_syncRoot) {
                if (_credentials.Remove(alias))
                    result = _isKsModified = true;
            }
            return result;
        }

        /// <summary>
        /// Missing aliases are ignored; the result is true if at least one was removed, so an empty
        /// list returns false.
        /// </summary>
        public bool Delete(IEnumerable<string> aliases) {
            if (aliases == null) {
                throw new ArgumentNullException("aliases");
            }
            var result = false;
            lock (_syncRoot) {
                foreach (string alias in aliases) {
                    if (_credentials.Remove(alias))
                        result = _isKsModified = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Gives the emptied store a new salt and marks it modified even if it was already empty.
        /// </summary>
        public void Delete() {
            lock (_syncRoot) {
                _credentials.Clear();

                Properties.SetKeyStoreSalt(Util.GenerateSalt());
                _isKsModified = true;
            }
        }

        /// <summary>
        /// Rejects a weak new password before locking, then verifies the old password against the
        /// first credential. It derives the new KDF with a fresh salt and the store's PbeMode and
        /// re-protects every credential.
        /// </summary>
        public void ChangePassword(SecureString password, SecureString newPassword) {
            if (password == null) {
                throw new ArgumentNullException("password");
            }
            if (newPassword == null) {
                throw new ArgumentNullException("newPassword");
            }
            if (!SecurePasswordOperations.PasswordMatchesPolicy(newPassword)) {
                throw new PasswordPolicyException();
            }
            lock (_syncRoot) {
                CheckIsCorrectPassword(password, false);

                byte[] newSalt = Util.GenerateSalt();
                PwdKdf thisKdf = new PwdKdf(newPassword, newSalt, Properties.PbeMode);
                PwdKdf oldKdf = Properties.CalculateKdf(password);

                _isKsModified = true; // We mark the keystore as modified before trying to change the password of the credentials.
                try {
                    foreach (AldetixCredential cr in _credentials.Values) {
                        cr.ChangePassword(oldKdf, thisKdf);
                    }
                    Properties.CalculateKdf(null);
                    // The salt is replaced only after every credential converted, so a failure
                    // leaves the old salt in Properties.
                    Properties.SetKeyStoreSalt(newSalt);
                } catch (Exception) {
                    IsValid(false);
                    throw;
                } finally {
                    oldKdf.PwdSet(null);
                }
            }
        }

        /// <summary>
        /// Nulls are rejected here before the wrapper is entered; AddImpl checks them again.
        /// </summary>
        public AldetixCredential Add(SecureString password, AldetixCredential cr, SecureString crPassword, bool replaceIfFound) {
            if (password == null)
                throw new ArgumentNullException("password");
            if (cr == null)
                throw new ArgumentNullException("cr");
            AldetixCredential added;
            using (TracerM.GetInstance())
                added = _commonMethod.Method(AddImpl, password, cr, crPassword, replaceIfFound);

            return added;
        }

        /// <summary>
        /// Writes with the shared Properties, so the salt and PbeMode set by Load or ChangePassword
        /// go into the output.
        /// </summary>
        public void Save(Stream stream) {
            if (stream == null) {
                throw new ArgumentNullException("stream");
            }
            lock (_syncRoot) {
                if (!IsValid()) {
                    throw new KeyStoreInvalidException("Keystore cannot be saved.");
                }
                _formatter.Write(stream, _credentials.Values);
            }
        }
        #endregion
    }
}
