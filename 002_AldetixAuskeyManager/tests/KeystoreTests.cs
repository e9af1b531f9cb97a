using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Aldetix.AuskeyManager.KeyStore;
using Aldetix.AuskeyManager.KeyStore.Exceptions;
using Xunit;

namespace Aldetix.AuskeyManager.Tests
{
    [Collection("keystore")]
    public class KeystoreTests
    {
        private static readonly SecureString Password = KeystoreFixture.Secure(KeystoreFixture.Password);
        private static readonly SecureString Wrong = KeystoreFixture.Secure("Wrong-Passw0rd");
        private readonly KeystoreFixture _fixture;

        public KeystoreTests(KeystoreFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void IssuedKeystoreOpensWithItsCredentialsAndTheirChains()
        {
            AldetixKeyStore keystore = KeystoreFixture.Open(_fixture.Issue(12));

            var user = (AldetixUserCredential)keystore.GetUserCredentials().Single();
            var device = (AldetixDeviceCredential)keystore.GetDeviceCredentials().Single();
            Assert.Equal(2, keystore.GetCurrentCredentials().Count());
            Assert.Same(user, keystore.GetCurrentUserCredentials().Single());
            Assert.Same(device, keystore.GetCurrentDeviceCredentials().Single());
            Assert.Equal(("Jane", "Citizen", "P123"), (user.GivenNames, user.FamilyName, user.PersonId));
            Assert.Equal("Device One", device.DeviceName);
            foreach (AldetixCredential credential in new AldetixCredential[] { user, device })
            {
                Assert.True(credential.IsIntegrityValid());
                Assert.Equal("Smith & Sons Pty Ltd", credential.LegalName);
                Assert.Equal(credential.Sha1Fingerprint, credential.UserCertificate().Certificate().GetCertHash());
                Assert.Equal(credential.UserCertificate().IssuerDn(), credential.IntermediateCertificate().SubjectDn());
                Assert.Equal(credential.IntermediateCertificate().IssuerDn(), credential.RootCertificate().SubjectDn());
                Assert.Equal("Test Australian Business Register Root CA", credential.RootCertificate().Name());
            }
        }

        [Fact]
        public void TamperedFieldFailsTheIntegrityCheckUnlessItIsIgnored()
        {
            string path = _fixture.Issue(12);
            File.WriteAllText(path, File.ReadAllText(path).Replace("<name1>Jane</name1>", "<name1>Janet</name1>"));

            Assert.Throws<InvalidIntegrityValueException>(() => KeystoreFixture.Open(path));
            AldetixKeyStore keystore = KeystoreFixture.Open(path, new AldetixProperties { IsIgnoringIntegrityValue = true });
            Assert.False(keystore.GetUserCredentials().Single().IsIntegrityValid());
            Assert.True(keystore.GetDeviceCredentials().Single().IsIntegrityValid());
        }

        [Fact]
        public void UnknownAliasIsRefused()
        {
            AldetixKeyStore keystore = KeystoreFixture.Open(_fixture.Issue(12));

            Assert.Throws<NoSuchAliasException>(() => keystore.GetCredential("no-such-alias"));
        }

        [Fact]
        public void SavedKeystoreReopensWithTheSameCredentials()
        {
            string path = _fixture.Issue(12);
            AldetixKeyStore keystore = KeystoreFixture.Open(path);
            string copy = Path.Combine(_fixture.Folder, Guid.NewGuid() + ".xml");

            KeystoreFixture.Save(keystore, copy);

            AldetixKeyStore reopened = KeystoreFixture.Open(copy);
            Assert.Equal(keystore.Properties.KeyStoreSalt(), reopened.Properties.KeyStoreSalt());
            foreach (AldetixCredential credential in keystore.GetCredentials())
            {
                AldetixCredential again = reopened.GetCredential(credential.Alias());
                Assert.Equal(credential.ProtectedPrivateKey, again.ProtectedPrivateKey);
                Assert.Equal(credential.PublicCertificate, again.PublicCertificate);
                Assert.Equal(credential.SerialNumber, again.SerialNumber);
                Assert.True(again.IsIntegrityValid());
            }
        }

        [Fact]
        public void EmptyKeystoreSavedAndReadBackKeepsItsSalt()
        {
            var keystore = new AldetixKeyStore();
            var stream = new MemoryStream();

            keystore.Save(stream);

            stream.Position = 0;
            var back = new AldetixKeyStore(stream);
            Assert.Equal(keystore.Properties.KeyStoreSalt(), back.Properties.KeyStoreSalt());
            Assert.Equal(0, back.Count());
        }

        [Fact]
        public void PasswordPolicyNeedsTenCharactersWithUpperLowerAndDigit()
        {
            var keystore = new AldetixKeyStore();

            Assert.True(keystore.DoesPasswordMatchPolicy(KeystoreFixture.Secure("Abcdefgh12")));
            Assert.False(keystore.DoesPasswordMatchPolicy(KeystoreFixture.Secure("abcdefgh12")));
            Assert.False(keystore.DoesPasswordMatchPolicy(KeystoreFixture.Secure("Abc12")));
        }

        [Fact]
        public void RightPasswordOpensTheKeysAndAWrongOneDoesNot()
        {
            AldetixKeyStore keystore = KeystoreFixture.Open(_fixture.Issue(12));
            AldetixCredential credential = keystore.GetUserCredentials().Single();

            Assert.True(keystore.IsCorrectPassword(Password, true));
            Assert.False(keystore.IsCorrectPassword(Wrong, true));
            Assert.True(credential.IsCorrectPassword(Password));
            Assert.False(credential.IsCorrectPassword(Wrong));
            Assert.Throws<IncorrectPasswordException>(() => keystore.CheckIsCorrectPassword(Wrong));
            Assert.Throws<IncorrectPasswordException>(() => credential.CheckIsCorrectPassword(Wrong));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("sha256/aes256")]
        public void ChangePasswordReencryptsEveryKey(string pbeMode)
        {
            string path = _fixture.Issue(12);
            AldetixKeyStore keystore = KeystoreFixture.Open(path, new AldetixProperties { PbeMode = pbeMode });
            SecureString changed = KeystoreFixture.Secure("Changed-Passw0rd");

            Assert.Throws<PasswordPolicyException>(() => keystore.ChangePassword(Password, KeystoreFixture.Secure("weak")));
            keystore.ChangePassword(Password, changed);

            Assert.True(keystore.IsCorrectPassword(changed, true));
            Assert.False(keystore.IsCorrectPassword(Password, true));
            KeystoreFixture.Save(keystore, path);
            AldetixKeyStore reopened = KeystoreFixture.Open(path);
            Assert.Equal(pbeMode != null, reopened.GetCredentials().All(c => c.IsPbe2()));
            Assert.True(reopened.IsCorrectPassword(changed, true));
            Assert.False(reopened.IsCorrectPassword(Password, true));
            AldetixCredential user = reopened.GetUserCredentials().Single();
            Assert.False(user.IsCorrectPassword(Wrong));
            user.IsReadyForRenewal();
            Assert.True(user.PrivateKey(changed, X509KeyStorageFlags.EphemeralKeySet).HasPrivateKey);
        }

        [Fact]
        public void CredentialAddedFromAnotherKeystoreTakesThisKeystoresPassword()
        {
            SecureString targetPassword = KeystoreFixture.Secure("Target-Passw0rd");
            AldetixKeyStore target = KeystoreFixture.Open(_fixture.Issue(12, "Target-Passw0rd"));
            AldetixKeyStore sourceKeystore = KeystoreFixture.Open(_fixture.Issue(12));
            AldetixCredential source = sourceKeystore.GetUserCredentials().Single();

            AldetixCredential added = target.Add(targetPassword, source, Password, false);

            Assert.Same(added, target.GetCredential(source.Alias()));
            Assert.Equal(3, target.Count());
            Assert.True(added.IsCorrectPassword(targetPassword));
            Assert.False(added.IsCorrectPassword(Password));
            Assert.True(source.IsCorrectPassword(Password) && !source.IsCorrectPassword(targetPassword));
            Assert.True(sourceKeystore.IsCorrectPassword(Password, true));
            Assert.Throws<CannotReplaceCredentialException>(() => target.Add(targetPassword, source, Password, false));

            SecureString changed = KeystoreFixture.Secure("Changed-Passw0rd");
            AldetixKeyStore pbe2Target = KeystoreFixture.Open(_fixture.Issue(12, "Target-Passw0rd"), new AldetixProperties { PbeMode = "sha256/aes256" });
            pbe2Target.ChangePassword(targetPassword, changed);
            Assert.True(pbe2Target.Add(changed, source, Password, true).IsCorrectPassword(changed));
        }

        [Fact]
        public void CredentialThatIsNotCurrentCannotBeAdded()
        {
            AldetixCredential expired = KeystoreFixture.Open(_fixture.Issue(0)).GetUserCredentials().Single();

            Assert.True(expired.IsExpired());
            Assert.Throws<InvalidCredentialException>(() => new AldetixKeyStore().Add(Password, expired, null, false));
        }

        [Fact]
        public void CredentialsAreDeletedByAliasByListOrAll()
        {
            AldetixKeyStore keystore = KeystoreFixture.Open(_fixture.Issue(12));
            string user = keystore.GetUserCredentials().Single().Alias();
            string device = keystore.GetDeviceCredentials().Single().Alias();
            AldetixKeyStore other = KeystoreFixture.Open(_fixture.Issue(12));
            byte[] salt = other.Properties.KeyStoreSalt();

            Assert.True(keystore.Delete(user));
            Assert.False(keystore.Delete(user));
            Assert.True(keystore.Delete(new[] { "no-such-alias", device }));
            Assert.Equal(0, keystore.Count());
            other.Delete();
            Assert.Equal(0, other.Count());
            Assert.NotEqual(salt, other.Properties.KeyStoreSalt());
            Assert.True(keystore.IsModified() && other.IsModified());
        }

        [Fact]
        public void PrivateKeyIsGivenOnlyAfterTheRenewalCheck()
        {
            AldetixCredential credential = KeystoreFixture.Open(_fixture.Issue(12)).GetUserCredentials().Single();

            Assert.Throws<RenewalNotCalledException>(() => credential.PrivateKey(Password));
            credential.IsReadyForRenewal();

            X509Certificate2 certificate = credential.PrivateKey(Password, X509KeyStorageFlags.EphemeralKeySet);
            Assert.True(certificate.HasPrivateKey);
            Assert.Equal(credential.UserCertificate().Certificate().Thumbprint, certificate.Thumbprint);
            Assert.Throws<IncorrectPasswordException>(() => credential.PrivateKey(Wrong));
            Assert.StartsWith("-----BEGIN ENCRYPTED PRIVATE KEY-----", credential.PrivateKeyAsPem());
        }
    }
}
