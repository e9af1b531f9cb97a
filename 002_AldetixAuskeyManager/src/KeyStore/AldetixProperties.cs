using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Aldetix.AuskeyManager.CryptoOps;
using Aldetix.AuskeyManager.KeyStore.Exceptions;
using Common.Logging;

namespace Aldetix.AuskeyManager.KeyStore
{
    /// <summary>
    /// Contains the properties for using the Auskey software.
    /// </summary>
    [ComVisible(false)]
    public class AldetixProperties
    {
        #region Constants

        /// <summary>
        /// This is the production root CA certificate's SubjectCN.
        /// </summary>
        private const string CertIdProduction = @"Australian Business Register Root CA";

        /// <summary>
        /// This is the test root CA certificate's SubjectCN.
        /// </summary>
        private const string CertIdTest = @"Test Australian Business Register Root CA";

        #endregion

        #region Static Fields

        private static readonly ILog Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Process-wide and set by SetSoftwareInfo. Every constructor call checks it, so it must be
        /// set before the first instance is created. A later SetSoftwareInfo call replaces it for
        /// all instances.
        /// </summary>
        private static SoftwareInfo _softwareInfo;
        /// <summary>
        /// Keyed by the root CA's SubjectCN. The map is static, so AddRenewalUri and
        /// LoadFromDefaultPreferencesFile change lookups for every instance. An id mapped to null
        /// makes RenewalUri return null for that id.
        /// </summary>
        private static readonly Dictionary<string, string> RenewalUris = new Dictionary<string, string>
            {
                {CertIdProduction, @"https://www.keyrenewal.example/services/renew.aspx?pid=71"},
                {CertIdTest, @"https://test.keyservices.example/services/renew.aspx?pid=71"}
            };

        #endregion

        #region Thread-Static Fields

        /// <summary>
        /// When set, the certificate's signature is included in the renewal request. This may be helpful for debugging and
        /// specialist purposes.
        /// 
        /// This should only be used when performing a manual Auskey Renewal from the web site.
        /// 
        /// The renewal request includes an element "Signature". Including this value allows the Auskey Web Renewal
        /// form to validate the request's signature. Note that SignInfo/Reference/DigestValue also allows the request
        /// to be validated.
        /// </summary>
        public static bool RenewalIncludeSoftwareInfo { get; set; }

        #endregion

        #region Fields

        /// <summary>
        /// Null or empty means no override, and RenewalUri falls back to the RenewalUris map.
        /// </summary>
        private string _renewalOverrideUri;

        #endregion

        #region Properties

        /// <summary>
        /// This is the location of the AUSkey software's KeyStore.
        /// </summary>
        private static string DefaultKeyStoreDir
        {
            get
            {
                // Relative keystore paths are resolved against this per-user folder (see
                // SetUserKeyStorePath).
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"AUSkey");
            }
        }

        /// <summary>
        /// This is the default KeyStore filename associated with the software.
        /// </summary>
        private static string DefaultKeyStoreFile
        {
            get
            {
                const string ksDefault = @"KeyStore.xml";
                return ksDefault;
            }
        }

        /// <summary>
        /// This is the default Preferences File.
        /// </summary>
        private static string DefaultPreferencesFile
        {
            get
            {
                const string prefs = @"Preferences.xml";
                return prefs;
            }
        }

        /// <summary>
        /// When non empty(), this is the location of the (user specified) AUSkey KeyStore.
        /// </summary>
        private string KeyStorePathFromCfg { get; set; }

        /// <summary>
        /// When set, this indicates the portable media search is enabled.
        /// </summary>
        private bool IsPortableMediaEnabled { get; set; }

        /// <summary>
        /// When IsPortableMediaEnabled is set, this contains the relative path to be appended to
        /// each drive letter to find the KeyStore on one of the computer's devices.
        /// </summary>
        private string PortableMediaPath { get; set; }

        /// <summary>
        /// When NOT set, only Removable (e.g. Portable Storage Device's) drives are searched.
        /// </summary>
        private bool IsPortableMediaSearchingFixed
        {
            get
            {
                // This is a constant false, so SearchPortableMediaDevice only ever considers
                // Removable drives.
                const bool isFixedDriveFix = false;
                return isFixedDriveFix;
            }
        }

        /// <summary>
        /// The absoute path and filename to the KeyStore.
        /// </summary>
        private string _userKeyStorePath;

        /// <summary>
        /// Set the renewal URI if required (from configuration).
        /// </summary>
        public string RenewalOverrideUri
        {
            get
            {
                return _renewalOverrideUri;
            }
            set
            {
                // Any value containing the production renewal host is rejected, so an override can
                // only point elsewhere. Null is accepted and clears the override.
                if (value != null && value.Contains(@"keyrenewal.example")) throw new ArgumentException(@"You are not allowed to set the SetRenewalOverrideUri to a production value");
                _renewalOverrideUri = value;
            }
        }

        /// <summary>
        /// Gets or sets the mode in which PBA/PBES2 should use.
        /// </summary>
        public string PbeMode { get; set; }
        /// <summary>
        /// Renewal expiration time in months; never below the minimum.
        /// </summary>  
        private int _expireTimeMonths = RenewalExpireTimeMonthsMinimum();
        /// <summary>
        /// The setter clamps upward: assigning 6 stores 14, while assigning 24 stores 24. The field
        /// also starts at the minimum, so it is never below 14.
        /// </summary>
        public int RenewalExpireTimeMonths
        {
            get
            {
                return _expireTimeMonths;
            }
            set
            {
                _expireTimeMonths = Math.Max(value, RenewalExpireTimeMonthsMinimum());
            }
        }

        /// <summary>
        /// Connection timeout setting for contacting the Renewal Service.
        /// </summary>
        public int RenewalTimeoutSeconds { get; set; }

        /// <summary>
        /// Set to ignore all SSL server certificate errors.
        /// Do not use this in production.
        /// </summary>
        public bool IsIgnoringSslCertificateErrors { get; set; }

        /// <summary>
        /// Configure the proxy host settings.
        /// </summary>
        public bool IsProxyEnabled { get; set; }

        /// <summary>
        /// Default proxy setting, use any of 
        /// 1 - none = no proxy
        /// 2 - ie = internet explore registry.
        /// 3 - empty (anything apart from none or ie) = auto detect
        /// </summary>
        public string ProxyDefault { get; set; }

        /// <summary>
        /// Host name of the proxy server.
        /// </summary>
        public string ProxyHost { get; set; }

        /// <summary>
        /// Port number of the proxy service.
        /// </summary>
        public string ProxyPort { get; set; }

        /// <summary>
        /// When true, proxy servers with NTML authentication will be configured with the
        /// following credentials.
        /// </summary>
        public bool IsProxyAuthenticationEnabled { get; set; }

        /// <summary>
        /// NTLM authentication User Name.
        /// </summary>
        public string ProxyAuthenticationUserName { get; set; }

        /// <summary>
        /// NTLM authentication password.
        /// </summary>
        public string ProxyAuthenticationPassword { get; set; }

        /// <summary>
        /// NTLM authentication domain.
        /// </summary>
        public string ProxyAuthenticationDomainName { get; set; }

        /// <summary>
        /// Whether to load all credentials in the keystore or attempt to exit when credentials that aren't recognised
        /// are found.
        /// </summary>
        public bool IsLoadingAllCredentials { get; set; }

        /// <summary>
        /// If set to true, ignore the integrity value of the keystore.
        /// This should only be used for specialist exception handling and debugging.
        /// </summary>
        public bool IsIgnoringIntegrityValue { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        public AldetixProperties()
        {
            //: Have software info details?
            if (_softwareInfo == null) throw new SoftwareInfoNotSet(@"AldetixProperties.SetSoftwareInfo() must be the first call to the SDK.");

            //: Check against SDK Expiry date.
            if (DateTime.Now.CompareTo(_softwareInfo.SdkExpiryDate()) >= 0) throw new SdkExpiredException(_softwareInfo.SdkExpiryDate().ToShortDateString());

            //: Set defaults.
            RenewalTimeoutSeconds = DefaultRenewalTimeoutSeconds();
            // The checks above mean no instance exists before SetSoftwareInfo is called, or once
            // the current time reaches the SDK expiry date. LoadFromDefaultPreferencesFile may
            // later overwrite these defaults.
            IsLoadingAllCredentials = true;
            // Proxy host and proxy authentication start off. ProxyDefault stays null, and
            // SetRequestProxy then leaves the request's default proxy in place.
            IsProxyAuthenticationEnabled = IsProxyEnabled = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Set user keystore path. See also UserKeyStorePath().
        /// 
        /// The user keystore path is set to the first defined value from the following sources:
        /// - portable media 
        /// - configured path 
        /// - the default subfolder and file in the user's Application data folder.
        /// </summary>
        private void SetUserKeyStorePath()
        {
            // The order sets priority: a keystore found on removable media first, then the
            // configured path, then the default file name. Each later step runs only while the
            // path is still null or empty.
            if (IsPortableMediaEnabled) SetUserKeyStorePath(SearchPortableMediaDevice());
            if (string.IsNullOrEmpty(UserKeyStorePath())) SetUserKeyStorePath(KeyStorePathFromCfg);
            if (string.IsNullOrEmpty(UserKeyStorePath())) SetUserKeyStorePath(DefaultKeyStoreFile);
            // Any relative result is resolved under the default folder, including the bare default
            // name or a relative configured path. For example, "KeyStore.xml" becomes
            // <ApplicationData>\AUSkey\KeyStore.xml.
            if (!Path.IsPathRooted(UserKeyStorePath())) SetUserKeyStorePath(Path.Combine(DefaultKeyStoreDir, UserKeyStorePath()));
        }

        /// <summary>
        /// Returns the first drive that has a (writable) KeyStore file.
        /// If nothing is found returns null.
        /// </summary>
        /// <returns> Absolute path to portable media keystore.</returns>
        private string SearchPortableMediaDevice()
        {
            // A rooted PortableMediaPath is not searched. The path must be relative so that it can
            // be prefixed with each drive letter.
            if (PortableMediaPath == null || Path.IsPathRooted(PortableMediaPath)) return null;
            // The leading backslash makes the concatenation below give "e:\dir\KeyStore.xml"
            // rather than the drive-relative "e:dir\KeyStore.xml".
            var normalisedPortableMediaPath = Path.Combine(@"\", PortableMediaPath);
            Log.Debug(CultureInfo.CurrentCulture, m => m("Looking for {0}", normalisedPortableMediaPath));

            // Drives are tried in letter order, so the lowest letter wins when several removable
            // drives hold the file. A match needs only File.Exists to return true.
            var drives = @"a:;b:;c:;d:;e:;f:;g:;h:;i:;j:;k:;l:;m:;n:;o:;p:;q:;r:;s:;t:;u:;v:;w:;x:;y:;z:".Split(@";".ToCharArray());

            foreach (var drive in drives)
            {
                // A letter with no drive reports NoRootDirectory, so it is skipped by the type
                // test below.
                var di = new DriveInfo(drive);
                if (!((di.DriveType == DriveType.Removable)
                      || (IsPortableMediaSearchingFixed && (di.DriveType == DriveType.Fixed))))
                    continue;

                var keyStorePath = drive + normalisedPortableMediaPath;
                Log.Debug(CultureInfo.CurrentCulture, m => m("Trying {0}", keyStorePath));
                if (File.Exists(keyStorePath)) return keyStorePath;
            }
            return null;
        }

        /// <summary>
        /// Creates a shallow copy of these properties.
        /// </summary>
        /// <returns>Returns a shallow copy of the current properties</returns>
        internal AldetixProperties ShallowCopy()
        {
            // The salt array and the strings are shared with the copy. Mutating the salt array in
            // place affects both objects, but replacing it via SetKeyStoreSalt does not. Static
            // state such as RenewalUris is shared regardless.
            return MemberwiseClone() as AldetixProperties;
        }

        /// <summary>
        /// Calculate a KDF for the password, with the KeyStore's salt and PBE mode.
        /// </summary>
        /// <param name="password">Password to use</param>
        internal PwdKdf CalculateKdf(SecureString password)
        {
            // A null password yields null rather than a KDF. The salt used is whatever
            // SetKeyStoreSalt last stored.
            return password == null ? null : new PwdKdf(password, KeyStoreSalt(), PbeMode);
        }

        /// <summary>
        /// Sets a renewal end-point's URI using the result of the product that generated the certificate.
        /// </summary>
        /// <param name="id">Product/organisation id.</param>
        /// <returns>returns a specialist URI, otherwise the standard URI when id isn't in the registry.</returns>
        internal string RenewalUri(string id)
        {
            string signingUri;
            // A non-empty override wins for every id. Otherwise an unknown id returns null, and a
            // null id makes TryGetValue throw ArgumentNullException.
            return !string.IsNullOrEmpty(RenewalOverrideUri)
                       ? RenewalOverrideUri
                       : (RenewalUris.TryGetValue(id, out signingUri) ? signingUri : null);
        }

        /// <summary>
        /// Fetch product details.
        /// </summary>
        /// <returns></returns>
        public static SoftwareInfo SoftwareInfo()
        {
            return _softwareInfo;
        }

        /// <summary>
        /// Sets product details.
        /// </summary>
        /// <param name="organisation">Organisation or Company name.</param>
        /// <param name="product">Product name.</param>
        /// <param name="version">Product version.</param>
        /// <param name="timestamp">Product build date.</param>
        /// <returns></returns>
        public static SoftwareInfo SetSoftwareInfo(string organisation, string product, string version, string timestamp)
        {
            // This replaces the process-wide info, and must run before the first new
            // AldetixProperties(), whose constructor checks it.
            return _softwareInfo = new SoftwareInfo(organisation, product, version, timestamp);
        }

        /// <summary>
        /// Expiry date of the Software. Param _SoftwareExpiryDate has this format: 
        /// YYYY/MM. It also needs to be in the future.
        /// </summary>
        /// <returns> param</returns>
        public static DateTime SdkExpiryDate()
        {
            // Requires SetSoftwareInfo to have been called first; _softwareInfo is null until
            // then.
            return _softwareInfo.SdkExpiryDate();
        }

        /// <summary>
        /// A string that is concatenated to the end of the certificate's renewal test URI. It's used
        /// when the AldetixAuth.IsDigitalCertificateTestServicesUsed is set to true.
        /// </summary>
        /// <returns>A post-fix to apply to production renewal URIs.</returns>
        public static string RenewalTestUriPostfix()
        {
            const string renewalTestUriPostfix = @"AUSkeyRenewalTestService";
            return renewalTestUriPostfix;
        }

        /// <summary>
        /// Fetch the default preferences path.
        /// </summary>
        /// <returns></returns>
        public static string DefaultPreferencesPath()
        {
            return Path.Combine(DefaultKeyStoreDir, DefaultPreferencesFile);
        }

        /// <summary>
        /// Returns the default renewal connection timeout in seconds.
        /// </summary>
        /// <returns>The initial time to wait before connecting to the renewal service.</returns>
        public static int DefaultRenewalTimeoutSeconds()
        {
            const int renewalTimeoutSeconds = 120;
            return renewalTimeoutSeconds;
        }

        /// <summary>
        /// Given a certificate id (SubjectCN), and a renewal URI use the URI to handle the certificate.
        /// </summary>
        /// <param name="id">Keystore's certificate id (SubjectCN) element</param>
        /// <param name="renewalUri">The URI to use, or null to remove an existing URI</param>
        public static void AddRenewalUri(string id, string renewalUri)
        {
            // Indexer assignment adds or replaces the entry. Passing null keeps the key mapped to
            // null, so RenewalUri then returns null for that id.
            RenewalUris[id] = renewalUri;
        }

        /// <summary>
        /// Returns the minimum allowable Renewal period.
        /// </summary>
        /// <returns>Minimum number of months</returns>
        public static int RenewalExpireTimeMonthsMinimum()
        {
            // This floor is applied both by the RenewalExpireTimeMonths setter and by the field's
            // initial value.
            const int renewalMinimumExpireTimeMonths = 14;
            return renewalMinimumExpireTimeMonths;
        }

        /// <summary>
        /// The location of the default keystore on the current user's computer.
        /// </summary>
        /// <returns>The default keystore path.</returns>
        public static string DefaultKeyStorePath()
        {
            return Path.Combine(DefaultKeyStoreDir, DefaultKeyStoreFile);
        }

        /// <summary>
        /// Populates various AldetixProperties fields that a present in the software configuration file.
        /// Any element name that is not found is left alone.
        /// </summary>
        public void LoadFromDefaultPreferencesFile()
        {
            // Preferences are always read from the default location under application data, never
            // from the configured keystore path.
            var aldetixConfig = new AldetixConfig(DefaultPreferencesPath(), @"default");

            //: Parse Preferences file and set corresponding properties.
            if (!string.IsNullOrEmpty(aldetixConfig.ExpireTimeMonths))
                RenewalExpireTimeMonths = int.Parse(aldetixConfig.ExpireTimeMonths);
            // Each setting is applied only when it is present and non-empty, so absent entries
            // keep the constructor defaults. int.Parse and bool.Parse throw FormatException on
            // malformed text, and any settings applied before that point stay applied.
            // ExpireTimeMonths above goes through the clamping setter.
            if (!string.IsNullOrEmpty(aldetixConfig.RenewalTimeoutSeconds))
                RenewalTimeoutSeconds = int.Parse(aldetixConfig.RenewalTimeoutSeconds);
            if (!string.IsNullOrEmpty(aldetixConfig.SslIgnoreCertificateErrors))
                IsIgnoringSslCertificateErrors = bool.Parse(aldetixConfig.SslIgnoreCertificateErrors);
            if (!string.IsNullOrEmpty(aldetixConfig.ProxyEnabled)) IsProxyEnabled = bool.Parse(aldetixConfig.ProxyEnabled);
            if (!string.IsNullOrEmpty(aldetixConfig.ProxyDefault)) ProxyDefault = aldetixConfig.ProxyDefault;
            if (!string.IsNullOrEmpty(aldetixConfig.ProxyHost)) ProxyHost = aldetixConfig.ProxyHost;
            if (!string.IsNullOrEmpty(aldetixConfig.ProxyPort)) ProxyPort = aldetixConfig.ProxyPort;
            if (!string.IsNullOrEmpty(aldetixConfig.ProxyAuthenticationEnabled))
                IsProxyAuthenticationEnabled = bool.Parse(aldetixConfig.ProxyAuthenticationEnabled);
            if (!string.IsNullOrEmpty(aldetixConfig.ProxyAuthenticationUserName))
                ProxyAuthenticationUserName = aldetixConfig.ProxyAuthenticationUserName;
            if (!string.IsNullOrEmpty(aldetixConfig.ProxyAuthenticationPassword))
                ProxyAuthenticationPassword = aldetixConfig.ProxyAuthenticationPassword;
            if (!string.IsNullOrEmpty(aldetixConfig.ProxyAuthenticationDomainName))
                ProxyAuthenticationDomainName = aldetixConfig.ProxyAuthenticationDomainName;

            if (!string.IsNullOrEmpty(aldetixConfig.PortableMediaEnabled))
                IsPortableMediaEnabled = bool.Parse(aldetixConfig.PortableMediaEnabled);
            if (!string.IsNullOrEmpty(aldetixConfig.PortableMediaPath)) PortableMediaPath = aldetixConfig.PortableMediaPath;

            if (!string.IsNullOrEmpty(aldetixConfig.RenewalEndpointDistinguishedNameList))
            {
                // Ids pair with URIs by position. For example, ids "A;B" with URIs "u1" map A to
                // u1 and B to null, and extra URIs beyond the id count are ignored. Entries go
                // into the static map.
                var ids = aldetixConfig.RenewalEndpointDistinguishedNameList.Split(new[] { ';' });
                var renewalUris = !string.IsNullOrEmpty(aldetixConfig.RenewalEndpointUriList)
                                      ? aldetixConfig.RenewalEndpointUriList.Split(new[] { ';' })
                                      : null;

                for (var i = 0; i < ids.Length; i++)
                {
                    AddRenewalUri(ids[i], ((renewalUris != null) && (i < renewalUris.Length)) ? renewalUris[i] : null);
                }
            }

            // This must be set before SetUserKeyStorePath below, which reads it along with the
            // portable media settings.
            if (!string.IsNullOrEmpty(aldetixConfig.KeyStorePath)) KeyStorePathFromCfg = aldetixConfig.KeyStorePath;

            //: Assumes everything is loaded before calling this (it relies on these flags).
            SetUserKeyStorePath();
        }

        /// <summary>
        /// Sets the salt associated with the keystore.
        /// </summary>
        /// <param name="salt"></param>
        internal void SetKeyStoreSalt(byte[] salt)
        {
            // The array is stored by reference, not copied.
            _keyStoreSalt = salt;
        }

        /// <summary>
        /// Returns the salt associated with the keystore
        /// </summary>
        /// 
        /// <returns>Getter for the _KeyStoreSalt attribute (e.g. original unmodified value.)</returns>
        public byte[] KeyStoreSalt()
        {
            return _keyStoreSalt;
        }

        /// <summary>
        /// Determines if PbeMode is in a Pbe2 state or not.
        /// </summary>
        /// <returns>True if the PbeMode is Pbes2, otherwise false.</returns>
        internal bool IsPbe2()
        {
            return PbeMapper.IsPbe2(PbeMode);
        }
        /// <summary>
        /// Initialises the class' KeyStore path.
        /// </summary>
        /// <param name="value">FQN location of the user's keystore</param>
        private void SetUserKeyStorePath(string value)
        {
            _userKeyStorePath = value;
        }

        /// <summary>
        /// Returns the current user's KeyStore  path. Eg. the "public/api" path - the keystore is loaded/saved
        /// using this path and filename.
        /// 
        /// By default the path is KeyStore.xml in the AUSkey folder of the user's Application Data folder.
        /// </summary>
        /// <returns>The location of the KeyStore containing the full path and filename</returns>
        public string UserKeyStorePath()
        {
             return _userKeyStorePath;
        }

        /// <summary>
        /// Encodes the bytes as base64 characters.
        /// </summary>
        /// <param name="bytes">Bytes to encode.</param>
        /// <returns>The base64 characters.</returns>
        public static char[] Base64(byte[] bytes)
        {
            return Util.BytesToB64Chars(bytes);
        }

        /// <summary>
        /// Encodes the bytes as a base64 string.
        /// </summary>
        /// <param name="bytes">Bytes to encode.</param>
        /// <returns>The base64 string.</returns>
        public static string Base64Str(byte[] bytes)
        {
            return new string(Base64(bytes));
        }

        /// <summary>
        /// Formats the bytes as hexadecimal pairs separated by dashes.
        /// </summary>
        /// <param name="bytes">Bytes to format.</param>
        /// <returns>The hexadecimal string.</returns>
        public static string Hex(byte[] bytes)
        {
            // Pairs are upper-case and dash separated: {0x0A, 0xFF} gives "0A-FF", and an empty
            // array gives an empty string.
            return BitConverter.ToString(bytes);
        }

        #endregion

        private byte[] _keyStoreSalt;
    }
}
