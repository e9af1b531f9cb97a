/*
 * Exercises credential renewal against the renewal service that the shared fixture runs. Each test
 * issues a fresh keystore file with _fixture.Issue(months), opens it with RenewalOverrideUri
 * pointed at that service, calls Renew and checks the outcome or what reached the service. The
 * tests share the fixture's service, whose RequestCount they read, and the static
 * AldetixProperties settings, so they sit in the "keystore" collection, whose tests xUnit runs one
 * at a time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Numerics;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Aldetix.AuskeyManager.KeyStore;
using Aldetix.AuskeyManager.KeyStore.Exceptions;
using KeystoreStandIn;
using Xunit;

namespace Aldetix.AuskeyManager.Tests
{
    [Collection("keystore")]
    public class RenewalTests
    {
        /// <summary>
        /// Renew and IsCorrectPassword take a SecureString, so the fixture's plain password is
        /// converted once and shared by every test.
        /// </summary>
        private static readonly SecureString Password = KeystoreFixture.Secure(KeystoreFixture.Password);
        private readonly KeystoreFixture _fixture;

        public RenewalTests(KeystoreFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Keystores opened here renew against the fixture's service. The reopen after saving uses
        /// plain KeystoreFixture.Open, because it only reads.
        /// </summary>
        private AldetixKeyStore Open(string path)
        {
            return KeystoreFixture.Open(path, new AldetixProperties { RenewalOverrideUri = _fixture.RenewalUri });
        }

        [Fact]
        public void DueCredentialIsRenewedAndSavedWithItsNewCertificateAndKey()
        {
            string path = _fixture.Issue(12);
            AldetixKeyStore keystore = Open(path);
            AldetixCredential credential = keystore.GetUserCredentials().Single();
            Assert.True(credential.IsReadyForRenewal());

            Assert.True(credential.Renew(Password));

            KeystoreFixture.Save(keystore, path);
            AldetixCredential renewed = KeystoreFixture.Open(path).GetCredential(credential.Alias());
            Assert.NotEqual(credential.SerialNumber, renewed.SerialNumber);
            X509Certificate2 certificate = renewed.UserCertificate().Certificate();
            // The keystore keeps the serial in decimal, while the certificate gives it in hex. The
            // leading "0" stops a high first digit from parsing as negative: "FF" parses as -1,
            // but "0FF" parses as 255.
            Assert.Equal(BigInteger.Parse("0" + certificate.SerialNumber, NumberStyles.HexNumber).ToString(), renewed.SerialNumber);
            Assert.Equal(2048, certificate.GetRSAPublicKey().KeySize);
            Assert.NotEqual(credential.ProtectedPrivateKey, renewed.ProtectedPrivateKey);
            // The five-minute lower bound allows for the time between the service issuing the
            // certificate and this assertion.
            Assert.InRange(renewed.NotAfter, DateTime.Now.AddMonths(24).AddMinutes(-5), DateTime.Now.AddMonths(24));
            // The ampersand checks that the legal name comes back unchanged through the XML save
            // and reload.
            Assert.Equal("Smith & Sons Pty Ltd", renewed.LegalName);
            // The integrity value, password check and SHA-1 fingerprint must all match the new
            // certificate and key, not the old ones.
            Assert.True(renewed.IsIntegrityValid());
            Assert.True(renewed.IsCorrectPassword(Password));
            Assert.Equal(renewed.Sha1Fingerprint, renewed.UserCertificate().Certificate().GetCertHash());
            Assert.Equal("Test Australian Business Register Root CA", renewed.RootCertificate().Name());
        }

        [Fact]
        public void CredentialThatIsNotDueSendsNothing()
        {
            // This credential is valid for 36 months, so it is not due. Comparing RequestCount
            // before and after shows that Renew returned false without contacting the service.
            AldetixCredential credential = Open(_fixture.Issue(36)).GetDeviceCredentials().Single();
            int requests = _fixture.Renewal.RequestCount;

            Assert.False(credential.Renew(Password));

            Assert.Equal(requests, _fixture.Renewal.RequestCount);
        }

        [Fact]
        public void ErrorAnswerFromTheServiceIsRaised()
        {
            // A CA kept in its own folder, so its certificates do not chain to the one the service
            // trusts. The service answers with an error, and Renew raises it with the service's
            // text in Message.
            var otherCa = CertificateAuthority.Open(Path.Combine(_fixture.Folder, "other-ca"));
            AldetixCredential credential = Open(_fixture.Issue(12, ca: otherCa)).GetUserCredentials().Single();

            var e = Assert.Throws<RenewalServerErrorException>(() => credential.Renew(Password));

            Assert.Contains("not signed with a certificate this CA issued", e.Message);
        }

        [Fact]
        public void SoftwareInfoIsSentWithItsValuesEscaped()
        {
            AldetixCredential credential = Open(_fixture.Issue(12)).GetUserCredentials().Single();
            // Software info and RenewalIncludeSoftwareInfo are static, so both are restored in
            // finally for the other tests in the collection.
            SoftwareInfo saved = AldetixProperties.SoftwareInfo();
            // The ampersand and angle brackets must be escaped for the request to be accepted, so
            // a true result shows that the escaping worked.
            AldetixProperties.SetSoftwareInfo("Smith & Sons", "<Payroll>", "1.0", "2026-12-14");
            AldetixProperties.RenewalIncludeSoftwareInfo = true;
            try
            {
                Assert.True(credential.Renew(Password));
            }
            finally
            {
                AldetixProperties.RenewalIncludeSoftwareInfo = false;
                AldetixProperties.SetSoftwareInfo(saved.Organisation(), saved.Product(), saved.Version(), saved.Timestamp());
            }
        }

        [Fact]
        public void IgnoringCertificateErrorsTouchesOnlyTheRenewalsOwnRequests()
        {
            // The renewer notes which certificate callbacks are in place while its request is
            // made.
            AldetixKeyStore keystore = KeystoreFixture.Open(_fixture.Issue(12),
                new AldetixProperties { RenewalOverrideUri = _fixture.RenewalUri, IsIgnoringSslCertificateErrors = true });
            var renewer = new WatchingRenewer();

            Assert.True(keystore.GetUserCredentials().Single().Renew(Password, renewer));

            // Null means the process-wide callback was left alone. Only the request's own callback
            // was set.
            Assert.Null(renewer.ProcessCallback);
            Assert.NotNull(renewer.RequestCallback);
        }

        [Fact]
        public void RenewalGoesThroughTheConfiguredProxy()
        {
            // The renewal host does not resolve: only the proxy, here the stand-in itself, can answer.
            AldetixKeyStore keystore = KeystoreFixture.Open(_fixture.Issue(12), new AldetixProperties
            {
                RenewalOverrideUri = "http://renewal.invalid/renew",
                IsProxyEnabled = true,
                ProxyHost = "127.0.0.1",
                ProxyPort = _fixture.Renewal.Port.ToString()
            });
            // The count rising by one shows the request went through the configured proxy, whose
            // port is the fixture's own service.
            int requests = _fixture.Renewal.RequestCount;

            Assert.True(keystore.GetUserCredentials().Single().Renew(Password));

            Assert.Equal(requests + 1, _fixture.Renewal.RequestCount);
        }

        /// <summary>Notes the certificate checks in place while its request is made.</summary>
        private class WatchingRenewer : AldetixRenewerHttp
        {
            /// <summary>
            /// SetRequestDetails fills these fields. The override does not call the base method.
            /// </summary>
            public RemoteCertificateValidationCallback ProcessCallback, RequestCallback;

            protected override void SetRequestDetails(WebRequest request)
            {
                ProcessCallback = ServicePointManager.ServerCertificateValidationCallback;
                RequestCallback = ((HttpWebRequest)request).ServerCertificateValidationCallback;
            }
        }
    }
}
