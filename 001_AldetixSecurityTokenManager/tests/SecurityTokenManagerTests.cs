using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Xml;
using System.Xml.Linq;
using Aldetix.SecurityTokenManager.Exceptions;
using Xunit;

namespace Aldetix.SecurityTokenManager.Tests
{
    [Collection("sts")]
    public class SecurityTokenManagerTests
    {
        private const string ImplClassKey = "aldetix.SecurityTokenManager.impl_class";
        private const string ImplAssemblyKey = "aldetix.SecurityTokenManager.impl_class_assembly";
        private static readonly XNamespace Identity = "http://schemas.xmlsoap.org/ws/2005/05/identity";
        private readonly StsFixture _fixture;
        private readonly X509Certificate2 _certificate;

        public SecurityTokenManagerTests(StsFixture fixture)
        {
            _fixture = fixture;
            _certificate = Certificates.Issue(fixture.Ca, "Requester " + Guid.NewGuid());
        }

        private static string Audience(SecurityToken token)
        {
            var ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("saml2", "urn:oasis:names:tc:SAML:2.0:assertion");
            return token.AssertionAsXML.SelectSingleNode("saml2:Conditions/saml2:AudienceRestriction/saml2:Audience", ns).InnerText;
        }

        [Fact]
        public void TokenIsIssuedByTheStsThenServedFromTheCache()
        {
            var manager = new SecurityTokenManager();
            Assert.IsType<VANguardSTSClient>(manager.ImplementingClass);
            int requests = _fixture.Sts.RequestCount;

            SecurityToken token = manager.GetSecurityIdentityToken("urn:service:one", null, _certificate);

            Assert.Equal("urn:service:one", Audience(token));
            Assert.Equal(token.AssertionAsXML.GetAttribute("ID"), token.AssertionID);
            Assert.Equal(256 / 8, token.ProofTokenAsBytes.Length);
            DateTime expires = DateTime.Parse(token.Expires, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            Assert.InRange(expires, DateTime.UtcNow.AddMinutes(58), DateTime.UtcNow.AddMinutes(61));
            Assert.Same(token, manager.GetSecurityIdentityToken("urn:service:one", null, _certificate));
            Assert.Equal(requests + 1, _fixture.Sts.RequestCount);
        }

        [Fact]
        public void OtherAppliesToOrClaimsGetAnotherToken()
        {
            var manager = new SecurityTokenManager();
            SecurityToken first = manager.GetSecurityIdentityToken("urn:a", "bc", _certificate);

            SecurityToken second = manager.GetSecurityIdentityToken("urn:ab", "c", _certificate);

            Assert.NotSame(first, second);
            Assert.Equal("urn:ab", Audience(second));
            Assert.NotSame(first, manager.GetSecurityIdentityToken("urn:a", "bd", _certificate));
        }

        [Fact]
        public void TokenWithinTheMarginOfExpiryIsReissued()
        {
            var manager = new SecurityTokenManager();
            ((VANguardSTSClient)manager.ImplementingClass).TimeToLive = "10";
            SecurityToken first = manager.GetSecurityIdentityToken("urn:short", null, _certificate);
            int requests = _fixture.Sts.RequestCount;

            Assert.NotSame(first, manager.GetSecurityIdentityToken("urn:short", null, _certificate));
            Assert.Equal(requests + 1, _fixture.Sts.RequestCount);
        }

        [Fact]
        public void ClaimsFromTheConfigAndTheCallReachTheSts()
        {
            new SecurityTokenManager().GetSecurityIdentityToken("urn:claims", "urn:claim:call:mandatory", _certificate);

            Dictionary<string, string> claims = _fixture.Sts.LastRequest.Descendants(Identity + "ClaimType")
                .ToDictionary(c => (string)c.Attribute("Uri"), c => (string)c.Attribute("Optional"));
            Assert.Equal(new Dictionary<string, string>
            {
                { "urn:claim:config", "false" }, { "urn:claim:optional", "true" }, { "urn:claim:call", "false" }
            }, claims);
        }

        [Fact]
        public void ActAsTemplateReachesTheStsWithItsPlaceholdersReplaced()
        {
            var manager = new SecurityTokenManager();
            manager.SetActAs("<ActAs xmlns=\"urn:act-as\"><abn>@{abn}</abn><name>@{name}</name></ActAs>",
                new Dictionary<string, string> { { "abn", "53004085616" }, { "name", "Smith" } });

            manager.GetSecurityIdentityToken("urn:act-as", null, _certificate);

            XElement actAs = _fixture.Sts.LastRequest.Descendants(XName.Get("ActAs", "urn:act-as")).Single();
            Assert.Equal("<ActAs xmlns=\"urn:act-as\"><abn>53004085616</abn><name>Smith</name></ActAs>",
                actAs.ToString(SaveOptions.DisableFormatting));
        }

        [Fact]
        public void PurgeAllEmptiesTheCache()
        {
            var manager = new SecurityTokenManager();
            SecurityToken token = manager.GetSecurityIdentityToken("urn:purge", null, _certificate);

            manager.PurgeCache(PurgeType.PurgeAll);

            Assert.NotSame(token, manager.GetSecurityIdentityToken("urn:purge", null, _certificate));
        }

        [Fact]
        public void PurgeExpiredDropsOnlyTokensWithinTheMargin()
        {
            var manager = new SecurityTokenManager();
            SecurityToken lasting = manager.GetSecurityIdentityToken("urn:lasting", null, _certificate);
            ((VANguardSTSClient)manager.ImplementingClass).TimeToLive = "10";
            SecurityToken shortLived = manager.GetSecurityIdentityToken("urn:short-lived", null, _certificate);

            manager.PurgeCache(PurgeType.PurgeExpired);

            manager.PrematureExpires = 0;
            Assert.Same(lasting, manager.GetSecurityIdentityToken("urn:lasting", null, _certificate));
            Assert.NotSame(shortLived, manager.GetSecurityIdentityToken("urn:short-lived", null, _certificate));
        }

        [Fact]
        public void CertificateTheStsDoesNotTrustGivesItsSenderFault()
        {
            X509Certificate2 stranger = Certificates.Issue(Certificates.CreateCa("Unknown CA"), "Stranger");

            var e = Assert.Throws<STMSenderException>(
                () => new SecurityTokenManager().GetSecurityIdentityToken("urn:fault", null, stranger));

            Assert.IsType<FaultException<BusinessContext>>(e.InnerException);
            Assert.Equal("Sender", e.Code.Value);
            STMCode subCode = Assert.Single(e.SubCodeHierarchy);
            Assert.Equal("FailedAuthentication", subCode.Value);
            Assert.Equal("http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd", subCode.Namespace);
            Assert.Equal("The security token could not be authenticated or authorized.", e.ReasonText);
            Assert.Equal("AUTH001", e.STSFaultDetails.EventCode);
            Assert.Equal("Error", e.STSFaultDetails.EventSeverity);
            Assert.False(string.IsNullOrEmpty(e.STSFaultDetails.TransactionId));
        }

        [Fact]
        public void EndpointWhereNothingListensGivesCommunicationException()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var manager = new SecurityTokenManager();
            ((VANguardSTSClient)manager.ImplementingClass).Endpoint = "https://localhost:" + port + "/";

            Assert.Throws<STMCommunicationException>(() => manager.GetSecurityIdentityToken("urn:nowhere", null, _certificate));
        }

        [Fact]
        public void ExpiredCertificateIsRefusedBeforeAnyRequest()
        {
            X509Certificate2 expired = Certificates.Issue(_fixture.Ca, "Expired", DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddYears(-1));
            int requests = _fixture.Sts.RequestCount;

            var e = Assert.Throws<STMException>(() => new SecurityTokenManager().GetSecurityIdentityToken("urn:expired", null, expired));

            Assert.Equal("Expired Initiating Party Certificate.", e.Message);
            Assert.Equal(requests, _fixture.Sts.RequestCount);
            // Built from a message only, it reports its own type and the trace where it was thrown,
            // also once serialized and read back.
            Assert.StartsWith(typeof(STMException).FullName + ": Expired", e.ToString());
            Assert.Contains(nameof(VANguardSTSClient.Issue), e.StackTrace);
            var serializer = new DataContractSerializer(typeof(STMException));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, e);
            stream.Position = 0;
            Assert.Equal(e.ToString(), ((STMException)serializer.ReadObject(stream)).ToString());
        }

        [Fact]
        public void MissingAppliesToOrCertificateIsRefused()
        {
            var manager = new SecurityTokenManager();

            Assert.Equal("appliesTo", Assert.Throws<ArgumentNullException>(() => manager.GetSecurityIdentityToken("", null, _certificate)).ParamName);
            Assert.Equal("initiatingPartyCertificate", Assert.Throws<ArgumentNullException>(() => manager.GetSecurityIdentityToken("urn:x", null, null)).ParamName);
        }

        [Theory]
        [InlineData("Aldetix.SecurityTokenManager.NoSuchClient", "doesn't exist")]
        [InlineData("Aldetix.SecurityTokenManager.SecurityToken", "does not implement ISTSClient")]
        public void ImplementationThatIsMissingOrNotAnStsClientIsRefused(string className, string cause)
        {
            AppSettings.Set(ImplClassKey, className);
            try
            {
                var e = Assert.Throws<STMException>(() => new SecurityTokenManager());

                Assert.Equal("Error initialising STS implementation.", e.Message);
                Assert.Contains(cause, e.InnerException.Message);
            }
            finally
            {
                AppSettings.Set(ImplClassKey, null);
            }
        }

        [Fact]
        public void ConfiguredImplementationIssuesTheTokens()
        {
            AppSettings.Set(ImplClassKey, typeof(AudienceEchoClient).FullName);
            AppSettings.Set(ImplAssemblyKey, typeof(AudienceEchoClient).Assembly.GetName().Name);
            try
            {
                var manager = new SecurityTokenManager();

                Assert.IsType<AudienceEchoClient>(manager.ImplementingClass);
                Assert.Equal("urn:configured", manager.GetSecurityIdentityToken("urn:configured", null, _certificate).AssertionID);
            }
            finally
            {
                AppSettings.Set(ImplClassKey, null);
                AppSettings.Set(ImplAssemblyKey, null);
            }
        }
    }

    /// <summary>
    /// Another ISTSClient, for the app config to name: its tokens carry the appliesTo as their id.
    /// </summary>
    public class AudienceEchoClient : ISTSClient
    {
        public SecurityToken Issue(string appliesTo, string additionalClaims, X509Certificate2 initiatingPartyCertificate)
        {
            return new SecurityToken { AssertionID = appliesTo, Expires = DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ") };
        }
    }
}
