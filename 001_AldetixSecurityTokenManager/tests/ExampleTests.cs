using System;
using System.IO;
using System.Threading.Tasks;
using KeystoreStandIn;
using Xunit;

namespace Aldetix.SecurityTokenManager.Tests
{
    [Collection("sts")]
    public class ExampleTests
    {
        private readonly StsFixture _fixture;

        public ExampleTests(StsFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task ExampleRenewsTheCredentialThenGetsATokenWithItsKey()
        {
            await using RenewalServer renewal = await RenewalServer.StartAsync(_fixture.KeystoreCa, 0);
            AppSettings.Set("renewal_uri", "http://127.0.0.1:" + renewal.Port + "/renew");
            string keystore = Path.Combine(_fixture.Folder, "example.xml");
            KeystoreIssuer.Issue(_fixture.KeystoreCa, keystore, "Passw0rd-Example", 12, "53004085616", "Example Pty Ltd",
                "Jane", "Citizen", "P123", "Example Device");
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            int exitCode;
            try
            {
                exitCode = KeystoreTokenExample.Program.Main(new[] { keystore, "Passw0rd-Example", "urn:example:service" });
            }
            finally
            {
                Console.SetOut(console);
                AppSettings.Set("renewal_uri", null);
            }

            Assert.Equal(0, exitCode);
            Assert.Equal(1, renewal.RequestCount);
            Assert.Contains("Renewed U", output.ToString());
            Assert.Contains("<saml2:NameID>C=AU, O=53004085616, dnQualifier=P123, CN=Jane Citizen</saml2:NameID>", output.ToString());
            Assert.Contains("<saml2:Audience>urn:example:service</saml2:Audience>", output.ToString());
            Assert.Contains("Asked again: the same token, served from the cache.", output.ToString());
        }
    }
}
