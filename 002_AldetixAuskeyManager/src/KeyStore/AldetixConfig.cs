/*
 * Loads one profile's key-store settings from an XML preferences file into string properties. The
 * constructor opens the file only if it exists and hands the stream to Read. Read parses the XML,
 * finds the AldetixProfile element whose id attribute equals profileId, and copies attribute
 * values into the properties through GetXmlValue. Every property stays null when the file is
 * missing or empty or the profile is not found, and values are kept as raw text.
 */
namespace Aldetix.AuskeyManager.KeyStore
{
    using System.IO;
    using System.Xml;
    using Aldetix.AuskeyManager.Shared;

    internal class AldetixConfig
    {
        private XmlDocument _doc;
        private XmlNamespaceManager _ns;

        public AldetixConfig(string preferencesPath, string profileId)
        {
            // The TracerM instance is disposed when the constructor ends, including when Load
            // throws on malformed XML, which propagates to the caller.
            using (TracerM.GetInstance())
            {
                if (File.Exists(preferencesPath))
                {
                    using (var fileStream = new FileStream(preferencesPath, FileMode.Open, FileAccess.Read))
                    {
                        Read(fileStream, profileId);
                        fileStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// All setters are private, so these values are fixed once construction ends; numeric and
        /// flag settings such as ExpireTimeMonths or ProxyEnabled need parsing by callers.
        /// </summary>
        public string KeyStorePath { get; private set; }
        public string ExpireTimeMonths { get; private set; }
        public string RenewalTimeoutSeconds { get; private set; }
        public string RenewalEndpointDistinguishedNameList { get; private set; }
        public string RenewalEndpointUriList { get; private set; }
        public string SslIgnoreCertificateErrors { get; private set; }
        public string ProxyDefault { get; private set; }
        public string ProxyEnabled { get; private set; }
        public string ProxyHost { get; private set; }
        public string ProxyPort { get; private set; }
        public string ProxyAuthenticationEnabled { get; private set; }
        public string ProxyAuthenticationUserName { get; private set; }
        public string ProxyAuthenticationPassword { get; private set; }
        public string ProxyAuthenticationDomainName { get; private set; }
        public string PortableMediaEnabled { get; private set; }
        public string PortableMediaPath { get; private set; }

        private string GetXmlValue(XmlNode pnode, string xpath)
        {
            // Gives CommonUtil the loaded document and the namespace manager so the ns: prefix in
            // xpath can resolve, with pnode as the profile element each path starts from.
            return CommonUtil.GetXmlValue(_doc, _ns, pnode, xpath, null);
        }

        private void Read(Stream stream, string profileId)
        {
            // An empty file returns before XmlDocument.Load, which would otherwise throw on a
            // stream with no root element.
            if (stream.Length == 0)
            {
                return;
            }
            _doc = new XmlDocument();
            // A null resolver stops the document from fetching external DTDs or entities the file
            // may reference.
            _doc.XmlResolver = null;

            _doc.Load(stream);

            _ns = new XmlNamespaceManager(_doc.NameTable);
            // Every element in the paths below uses the ns prefix, so elements outside this
            // namespace never match.
            _ns.AddNamespace("ns", "http://auth.aldetix.gov.au/credential/xsd/KeyStoreConfig");

            // For profileId "default" the query becomes
            // //ns:AldetixPreferences/ns:AldetixProfile[@id="default"]; the leading // searches
            // the whole document, and the first matching profile wins.
            XmlNode root = _doc.SelectSingleNode("//ns:AldetixPreferences/ns:AldetixProfile[@id=\"" + profileId + "\"]", _ns);
            if (root == null)
            {
                return;
            }
            ExpireTimeMonths = GetXmlValue(root, "@expireTimeMonths");
            KeyStorePath = GetXmlValue(root, "ns:KeystoreLocation/@source");

            // The requester and proxy settings are all attributes of one AldetixRequester element
            // under the profile.
            RenewalTimeoutSeconds = GetXmlValue(root, "ns:AldetixRequester/@timeoutSeconds");
            RenewalEndpointDistinguishedNameList = GetXmlValue(root, "ns:AldetixRequester/@distinguishedNameList");
            RenewalEndpointUriList = GetXmlValue(root, "ns:AldetixRequester/@uriList");
            SslIgnoreCertificateErrors = GetXmlValue(root, "ns:AldetixRequester/@SSLIgnoreCertificateErrors");
            ProxyDefault = GetXmlValue(root, "ns:AldetixRequester/@proxyDefault");
            ProxyEnabled = GetXmlValue(root, "ns:AldetixRequester/@proxyEnabled");
            ProxyHost = GetXmlValue(root, "ns:AldetixRequester/@proxyHost");
            ProxyPort = GetXmlValue(root, "ns:AldetixRequester/@proxyPort");
            ProxyAuthenticationEnabled = GetXmlValue(root, "ns:AldetixRequester/@proxyAuthenticationEnabled");
            ProxyAuthenticationUserName = GetXmlValue(root, "ns:AldetixRequester/@proxyAuthenticationUserName");
            ProxyAuthenticationPassword = GetXmlValue(root, "ns:AldetixRequester/@proxyAuthenticationPassword");
            ProxyAuthenticationDomainName = GetXmlValue(root, "ns:AldetixRequester/@proxyAuthenticationDomainName");
            // Portable media settings come from a separate PortableMediaDevice element under the
            // same profile.
            PortableMediaEnabled = GetXmlValue(root, "ns:PortableMediaDevice/@usePortableMediaDevices");
            PortableMediaPath = GetXmlValue(root, "ns:PortableMediaDevice/@mobileAppData");
        }
    }
}
