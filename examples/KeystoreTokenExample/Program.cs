/*
 * A command-line example that opens a keystore, checks the password and lists every credential. It
 * picks a credential by alias, or the first user credential. If that credential is due, it renews
 * it, saves the file and reopens it. It then takes the certificate with its private key and asks
 * the security token manager for a token twice, to show whether the second answer comes from the
 * cache. It exits with 2 on too few arguments, 1 on any exception (printing its message) and 0
 * otherwise.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Aldetix.AuskeyManager.KeyStore;
using Aldetix.SecurityTokenManager;

namespace KeystoreTokenExample
{
    /// <summary>
    /// Opens a keystore, renews the chosen credential if it is due, and asks the STS for a token
    /// with the credential's certificate and key.
    ///   KeystoreTokenExample keystore-file password applies-to [alias]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: KeystoreTokenExample <keystore-file> <password> <applies-to> [<alias>]");
                return 2;
            }
            string path = args[0];
            var password = new SecureString();
            foreach (char c in args[1])
            {
                password.AppendChar(c);
            }
            try
            {
                // This call must come before new AldetixProperties, whose constructor refuses to
                // run while software info is unset.
                AldetixProperties.SetSoftwareInfo("Aldetix", "KeystoreTokenExample", "1.0", "2026-12-14");
                // A missing renewal_uri key in the app config gives null here.
                var properties = new AldetixProperties { RenewalOverrideUri = ConfigurationManager.AppSettings["renewal_uri"] };

                AldetixKeyStore keystore = Open(path, properties);
                keystore.CheckIsCorrectPassword(password);
                foreach (AldetixCredential c in keystore.GetCredentials())
                {
                    Console.WriteLine("{0} ({1}) {2}: valid {3} to {4}", c.Alias(), c is AldetixUserCredential ? "user" : "device",
                        c.LegalName, c.NotBefore, c.NotAfter);
                }
                // First throws when the keystore holds no user credential. The catch below turns
                // that into exit code 1.
                AldetixCredential credential = args.Length > 3 ? keystore.GetCredential(args[3]) : keystore.GetUserCredentials().First();

                // Renew is reached only for a due credential, thanks to the short-circuit.
                if (credential.IsReadyForRenewal() && credential.Renew(password))
                {
                    // File.Create truncates the existing keystore file, which is then overwritten
                    // with the renewed keystore.
                    using (FileStream file = File.Create(path))
                    {
                        keystore.Save(file);
                    }
                    // Reopening reads back what was saved, so the dates printed next are those
                    // from the file.
                    credential = Open(path, properties).GetCredential(credential.Alias());
                    Console.WriteLine("Renewed {0}: valid {1} to {2}", credential.Alias(), credential.NotBefore, credential.NotAfter);
                    // The key is given only once the renewal check has run on this credential.
                    credential.IsReadyForRenewal();
                }

                // EphemeralKeySet keeps the private key in memory rather than persisting it to a
                // key store.
                X509Certificate2 certificate = credential.PrivateKey(password, X509KeyStorageFlags.EphemeralKeySet);
                var manager = new SecurityTokenManager();
                SecurityToken token = manager.GetSecurityIdentityToken(args[2], null, certificate);
                Console.WriteLine(token);
                SecurityToken again = manager.GetSecurityIdentityToken(args[2], null, certificate);
                // ReferenceEquals tells a cached token from a newly issued one.
                Console.WriteLine(ReferenceEquals(token, again)
                    ? "Asked again: the same token, served from the cache."
                    : "Asked again: another token was issued.");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// The file is open only while the constructor runs, and the returned keystore is used
        /// after it has been closed.
        /// </summary>
        private static AldetixKeyStore Open(string path, AldetixProperties properties)
        {
            using (FileStream file = File.OpenRead(path))
            {
                return new AldetixKeyStore(file, properties);
            }
        }
    }
}
