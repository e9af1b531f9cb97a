/*
 * Tests that AldetixProperties refuses to be built before software info is set, and that a
 * preferences file found under XDG_CONFIG_HOME sets the timeout, keystore path and renewal URIs.
 * The first test loads a second copy of the library into a collectible load context, because the
 * default copy's static software info is already set. The second test changes process-wide state,
 * so it restores the variable and the renewal URIs in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Aldetix.AuskeyManager.KeyStore;
using Xunit;

namespace Aldetix.AuskeyManager.Tests
{
    [Collection("keystore")]
    public class SetupTests
    {
        private readonly KeystoreFixture _fixture;

        public SetupTests(KeystoreFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void PropertiesBeforeSetSoftwareInfoAreRefused()
        {
            // A fresh copy of the library, in its own load context, has no software info yet.
            var context = new AssemblyLoadContext("fresh", true);
            try
            {
                // Loading from the same path into the new context gives a separate type with its
                // own statics. It is not the test's AldetixProperties type, so reflection is used
                // to reach it.
                Type properties = context.LoadFromAssemblyPath(typeof(AldetixProperties).Assembly.Location)
                    .GetType(typeof(AldetixProperties).FullName);

                // Activator wraps the constructor's exception in TargetInvocationException. The
                // inner exception's type belongs to the other context, so it is read through
                // dynamic and matched by name rather than by type.
                dynamic e = Assert.Throws<TargetInvocationException>(() => Activator.CreateInstance(properties)).InnerException;

                Assert.Equal(nameof(Aldetix.AuskeyManager.KeyStore.Exceptions.SoftwareInfoNotSet), e.GetType().Name);
                Assert.Equal(1028, (int)e.ErrorCode);
                Assert.Equal("The software information has not been set", (string)e.Description);
            }
            finally
            {
                context.Unload();
            }
        }

        [Fact]
        public void PreferencesFileSetsTimeoutRenewalUriAndKeystorePath()
        {
            AldetixCredential credential = KeystoreFixture.Open(_fixture.Issue(12)).GetUserCredentials().Single();
            // The default URI is kept so that finally can put the map back.
            string defaultUri = credential.RenewalUri();
            string configHome = Path.Combine(_fixture.Folder, "config");
            Directory.CreateDirectory(Path.Combine(configHome, "AUSkey"));
            File.WriteAllText(Path.Combine(configHome, "AUSkey", "Preferences.xml"),
                "<AldetixPreferences xmlns=\"http://auth.aldetix.gov.au/credential/xsd/KeyStoreConfig\">" +
                "<AldetixProfile id=\"default\"><KeystoreLocation source=\"Mine.xml\"/>" +
                "<AldetixRequester timeoutSeconds=\"30\" distinguishedNameList=\"Other CA;Test Australian Business Register Root CA\"" +
                " uriList=\"http://127.0.0.1:1/other;http://127.0.0.1:2/renew\"/></AldetixProfile></AldetixPreferences>");
            // Setting the variable back to a null value removes it again.
            string savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            try
            {
                var properties = new AldetixProperties();

                properties.LoadFromDefaultPreferencesFile();

                Assert.Equal(30, properties.RenewalTimeoutSeconds);
                // The relative source "Mine.xml" resolves against the AUSkey folder under the
                // config home.
                Assert.Equal(Path.Combine(configHome, "AUSkey", "Mine.xml"), properties.UserKeyStorePath());
                // The credential was opened before the file was loaded, yet its URI changes, so
                // the renewal URI map is shared across the process.
                Assert.Equal("http://127.0.0.1:2/renew", credential.RenewalUri());
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedConfigHome);
                AldetixProperties.AddRenewalUri("Test Australian Business Register Root CA", defaultUri);
                AldetixProperties.AddRenewalUri("Other CA", null);
            }
        }
    }
}
