using System.Configuration;

namespace Aldetix.SecurityTokenManager
{
	/// <summary>
	/// Class to manage the retrieval of properties from application configuration file
	/// </summary>
	public static class PropertiesFile
    {
		/// <summary>
		/// Method to return corresponding value from a key set in configuration file
		/// </summary>
		/// <param name="key">string : key for which value is required from configuration file</param>
		/// <param name="defaultValue"> string: value to be returned in case key is not found</param>
		/// <returns>string: value found from configuration file corresponding to the value provided OR default value if key is not found </returns>
		public static string GetProperty(string key, string defaultValue)
        {
            // A missing key and a key set to an empty value both fall back to the default.
            string value = ConfigurationManager.AppSettings[key];

            if (string.IsNullOrEmpty(value))
            {
                // Values are written to the trace output as they are, so any setting read here
                // appears in verbose logs.
                Logger.Write("Returning default value (" + defaultValue + ") for property key: " + key, Logger.TraceVerbose);
                value = defaultValue;
            }
            else
            {
                Logger.Write("Returning value (" + value + ") for property key: " + key, Logger.TraceVerbose);
            }
            return value;
        }
    }
}
