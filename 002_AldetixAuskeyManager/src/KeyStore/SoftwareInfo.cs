using System;
using System.Runtime.InteropServices;
using Aldetix.AuskeyManager.Attribute;

namespace Aldetix.AuskeyManager.KeyStore
{
    /// <summary>
    /// Details of the calling software, paired with SDK details that are always read live from
    /// AldetixInfo.App.
    /// </summary>
    [ComVisible(false)]
    public class SoftwareInfo
    {
        private readonly string _organisation;
        private readonly string _product;
        private readonly string _version;
        private readonly string _timestamp;

        /// <summary>
        /// Internal, so only this library creates instances. The four values are fixed once the
        /// object is built.
        /// </summary>
        internal SoftwareInfo(string organisation, string product, string version, string timestamp)
        {
            _organisation = organisation;
            _product = product;
            _version = version;
            _timestamp = timestamp;
        }

        public string Organisation()
        {
            return _organisation;
        }

        public string Product()
        {
            return _product;
        }

        public string Version()
        {
            return _version;
        }

        public string Timestamp()
        {
            return _timestamp;
        }

        /// <summary>
        /// This member and the three after it store nothing here. Each asks AldetixInfo.App on
        /// every call, so all SoftwareInfo instances report the same SDK details.
        /// </summary>
        public string SkdVersionAbi()
        {
            return AldetixInfo.App.SkdVersionAbi();
        }

        public string SdkVersionFile()
        {
            return AldetixInfo.App.SdkVersionFile();
        }

        public string SkdName()
        {
            return AldetixInfo.App.SkdName();
        }

        public DateTime SdkExpiryDate()
        {
            return AldetixInfo.App.SdkExpiryDate();
        }
        
        /// <summary>
        /// Semicolon-separated key=value text, with the AldetixInfo.App text in square brackets at
        /// the end.
        /// </summary>
        public override string ToString()
        {
            return "Organisation=" + Organisation()
                            + ";Product=" + Product()
                            + ";Version=" + Version()
                            + ";Timestamp=" + Timestamp()
                            + "; [" + AldetixInfo.App + "]";
        }
    }
}
