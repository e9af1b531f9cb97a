using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using Aldetix.AuskeyManager.KeyStore;
using KeystoreStandIn;
using Xunit;

namespace Aldetix.AuskeyManager.Tests
{
    /// <summary>
    /// Sets the software info, makes the keystore stand-in's CA in a temp folder and starts its
    /// renewal service on a free port.
    /// </summary>
    public sealed class KeystoreFixture : IAsyncLifetime
    {
        public const string Password = "Passw0rd-One";
        public string Folder { get; private set; }
        public CertificateAuthority Ca { get; private set; }
        public RenewalServer Renewal { get; private set; }
        public string RenewalUri { get { return "http://127.0.0.1:" + Renewal.Port + "/renew"; } }

        public async Task InitializeAsync()
        {
            AldetixProperties.SetSoftwareInfo("Aldetix tests", "Aldetix.AuskeyManager.Tests", "1.0", "2026-12-14");
            Folder = Path.Combine(Path.GetTempPath(), "aldetix-tests-" + Guid.NewGuid().ToString("N"));
            Ca = CertificateAuthority.Open(Path.Combine(Folder, "ca"));
            Renewal = await RenewalServer.StartAsync(Ca, 0);
        }

        public async Task DisposeAsync()
        {
            await Renewal.DisposeAsync();
            Directory.Delete(Folder, true);
        }

        /// <summary>Issues a keystore (a user and a device credential) valid for the months given.</summary>
        public string Issue(int months, string password = Password, CertificateAuthority ca = null)
        {
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".xml");
            KeystoreIssuer.Issue(ca ?? Ca, path, password, months, "53004085616", "Smith & Sons Pty Ltd", "Jane", "Citizen", "P123", "Device One");
            return path;
        }

        public static AldetixKeyStore Open(string path, AldetixProperties properties = null)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return new AldetixKeyStore(stream, properties ?? new AldetixProperties());
            }
        }

        public static void Save(AldetixKeyStore keystore, string path)
        {
            using (FileStream stream = File.Create(path))
            {
                keystore.Save(stream);
            }
        }

        public static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (char c in text)
            {
                secure.AppendChar(c);
            }
            return secure;
        }
    }

    /// <summary>
    /// The tests share the library's static settings and the stand-in, so they run one at a time.
    /// </summary>
    [CollectionDefinition("keystore")]
    public class KeystoreCollection : ICollectionFixture<KeystoreFixture>
    {
    }
}
