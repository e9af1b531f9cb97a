using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using KeystoreStandIn;
using StsStandIn;
using Xunit;

namespace Aldetix.SecurityTokenManager.Tests
{
    /// <summary>
    /// Starts the STS stand-in on a free port, trusting a CA made here and the keystore stand-in's
    /// CA, and points the app config's endpoint at it.
    /// </summary>
    public sealed class StsFixture : IAsyncLifetime
    {
        public string Folder { get; private set; }
        public X509Certificate2 Ca { get; private set; }
        public CertificateAuthority KeystoreCa { get; private set; }
        public StsServer Sts { get; private set; }

        public async Task InitializeAsync()
        {
            Folder = Path.Combine(Path.GetTempPath(), "aldetix-sts-tests-" + Guid.NewGuid().ToString("N"));
            Ca = Certificates.CreateCa("Test STS CA");
            KeystoreCa = CertificateAuthority.Open(Path.Combine(Folder, "keystore-ca"));
            string caPem = Path.Combine(Folder, "trusted.pem");
            File.WriteAllText(caPem, Ca.ExportCertificatePem() + "\n" + File.ReadAllText(KeystoreCa.CaPemPath));
            Sts = await StsServer.StartAsync(0, caPem);
            AppSettings.Set("aldetix.SecurityTokenManager.STS.endpoint", "https://localhost:" + Sts.Port + "/");
        }

        public async Task DisposeAsync()
        {
            await Sts.DisposeAsync();
            Directory.Delete(Folder, true);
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
