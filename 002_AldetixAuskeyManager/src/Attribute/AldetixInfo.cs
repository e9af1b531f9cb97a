/*
 * Reports facts about the executing assembly through one shared instance, created in the static
 * constructor, and joins them into a semicolon-delimited key=value string. The name and version
 * are read by reflection on each call, while the file version and expiry come from fixed fields.
 */
using System;
using System.Reflection;

namespace Aldetix.AuskeyManager.Attribute
{
    public class AldetixInfo
    {
        private const string sdkFileVersion = "2.0.0.2";
        public const string Seperator = ";";
        private static readonly DateTime expiryDate = DateTime.MaxValue;

        public static AldetixInfo App { get; private set; }

        static AldetixInfo()
        {
            App = new AldetixInfo();
        }

        public string SkdVersionAbi()
        {
            // This is the assembly's own version, so it can differ from the fixed string that
            // SdkVersionFile returns.
            string sdkAbiVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            return sdkAbiVersion;
        }

        public string SdkVersionFile()
        {
            string sdkFileVersionNow = sdkFileVersion;

            return sdkFileVersionNow;
        }

        public string SkdName()
        {
            string sdkName = Assembly.GetExecutingAssembly().GetName().FullName;

            return sdkName;
        }

        public DateTime SdkExpiryDate()
        {
            DateTime sdkExpiryDate = expiryDate;

            return sdkExpiryDate;
        }

        public override string ToString()
        {
            // The expiry date is formatted with the current culture, so this text varies by
            // locale; every pair, including the last, ends with a semicolon.
            string current = "SdkName=" + SkdName() + ";SdkVersionAbi=" + SkdVersionAbi() + ";SdkVersionFile=" +
                             SdkVersionFile() +
                             ";SdkExpiryDate=" + this.SdkExpiryDate() + ";";
            return current;
        }
    }
}
