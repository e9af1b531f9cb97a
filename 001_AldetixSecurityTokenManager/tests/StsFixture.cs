using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using StsStandIn;
using Xunit;

namespace Aldetix.SecurityTokenManager.Tests
{
    /// <summary>
    /// Starts the STS stand-in on a free port, trusting a CA made here, and points the app config's
    /// endpoint at it.
    /// </summary>
    public sealed class StsFixture : IAsyncLifetime
    {
        public X509Certificate2 Ca { get; private set; }
        public StsServer Sts { get; private set; }

        public async Task InitializeAsync()
        {
            Ca = Certificates.CreateCa("Test STS CA");
            string caPem = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pem");
            File.WriteAllText(caPem, Ca.ExportCertificatePem());
            Sts = await StsServer.StartAsync(0, caPem);
            AppSettings.Set("aldetix.SecurityTokenManager.STS.endpoint", "https://localhost:" + Sts.Port + "/");
        }

        public async Task DisposeAsync()
        {
            await Sts.DisposeAsync();
        }
    }

    /// <summary>
    /// The tests share the app config, the token cache and the stand-in, so they run one at a time.
    /// </summary>
    [CollectionDefinition("sts")]
    public class StsCollection : ICollectionFixture<StsFixture>
    {
    }

    internal static class AppSettings
    {
        /// <summary>Sets (or, with null, removes) a setting in the test host's app config.</summary>
        public static void Set(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(key);
            if (value != null)
            {
                config.AppSettings.Settings.Add(key, value);
            }
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
