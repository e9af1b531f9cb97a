// Stand-in for the VANguard Security Token Service, the WS-Trust 1.3 STS that
// Aldetix.SecurityTokenManager.VANguardSTSClient calls. It is not the real service: it checks no
// XML signature, and answers each Issue request from the request itself with a SAML 2.0
// assertion. It listens with HTTPS on localhost only, with the localhost certificate shipped beside
// it, and trusts only requester certificates issued by the CA it is given.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StsStandIn
{
    /// <summary>
    /// Answers WS-Trust 1.3 Issue requests (SOAP 1.2) on https://localhost:{Port}/.
    /// </summary>
    public sealed class StsServer : IAsyncDisposable
    {
        /// <summary>
        /// Each POST body is loaded as XML, counted and kept as LastRequest. The requester
        /// certificate from the WS-Security BinarySecurityToken is then chain-built against the CAs
        /// from the PEM file, with self-signed ones as roots, the rest as intermediates, and no
        /// revocation check. A trusted requester's RequestSecurityToken is answered by Issue. A
        /// missing or untrusted certificate, or a missing or malformed request element, gets a
        /// Sender fault instead, sent with status 500 and the fault action. Either body goes into
        /// the same reply envelope, which echoes the request's MessageID as RelatesTo.
        /// </summary>
        static readonly XNamespace S = "http://www.w3.org/2003/05/soap-envelope";
        static readonly XNamespace Wsa = "http://www.w3.org/2005/08/addressing";
        static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        static readonly XNamespace Wst = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";
        static readonly XNamespace Wsp = "http://schemas.xmlsoap.org/ws/2004/09/policy";
        static readonly XNamespace Saml = "urn:oasis:names:tc:SAML:2.0:assertion";
        static readonly XNamespace Ic = "http://schemas.xmlsoap.org/ws/2005/05/identity";
        static readonly XNamespace Ds = "http://www.w3.org/2000/09/xmldsig#";
        static readonly XNamespace Vg = "http://vanguard.business.gov.au/2009/02";
        const string TimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";
        const string IssueFinal = "http://docs.oasis-open.org/ws-sx/ws-trust/200512/RSTRC/IssueFinal";
        const string FaultAction = "http://www.w3.org/2005/08/addressing/soap/fault";
        static readonly string[] RstElements = { "RequestType", "AppliesTo", "TokenType", "KeyType", "KeySize", "Claims", "Lifetime" };

        readonly WebApplication _app;
        readonly X509Certificate2Collection _trusted = new X509Certificate2Collection();
        int _requestCount;

        /// <summary>The port it listens on.</summary>
        public int Port { get; private set; }

        /// <summary>The number of requests received.</summary>
        public int RequestCount => _requestCount;

        /// <summary>The last request received.</summary>
        public XDocument LastRequest { get; private set; }

        StsServer(WebApplication app, string caPemPath)
        {
            _app = app;
            _trusted.ImportFromPemFile(caPemPath);
            _app.Run(HandleAsync);
        }

        /// <summary>
        /// Starts listening on the loopback address at the port (0: a free one), trusting the CA
        /// certificates in the PEM file (a root, and any intermediates under it).
        /// </summary>
        public static async Task<StsServer> StartAsync(int port, string caPemPath)
        {
            string dir = AppContext.BaseDirectory;
            X509Certificate2 tls = X509Certificate2.CreateFromPemFile(
                Path.Combine(dir, "localhost.crt.pem"), Path.Combine(dir, "localhost.key.pem"));
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = dir });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(tls)));
            var server = new StsServer(builder.Build(), caPemPath);
            await server._app.StartAsync();
            server.Port = new Uri(server._app.Urls.First()).Port;
            return server;
        }

        /// <summary>Completes when the process is asked to stop (Ctrl+C, SIGTERM).</summary>
        public Task WaitForShutdownAsync()
        {
            return _app.WaitForShutdownAsync();
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        async Task HandleAsync(HttpContext context)
        {
            XDocument request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            Interlocked.Increment(ref _requestCount);
            LastRequest = request;
            XElement header = request.Root.Element(S + "Header");
            string certificate = (string)header?.Element(Wsse + "Security")?.Element(Wsse + "BinarySecurityToken");
            X509Certificate2 requester = certificate == null ? null : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));

            string action = IssueFinal;
            XElement body;
            if (requester == null || !IsIssuedByTrustedCa(requester))
            {
                body = Fault(Wsse + "FailedAuthentication", "The security token could not be authenticated or authorized.",
                    "AUTH001", "The requester certificate was not issued by a trusted CA.");
            }
            else
            {
                try
                {
                    body = Issue(request.Root.Element(S + "Body").Element(Wst + "RequestSecurityToken"), requester);
                }
                catch (Exception e) when (e is NullReferenceException || e is FormatException || e is ArgumentException)
                {
                    body = Fault(Wst + "InvalidRequest", "The request was invalid or malformed.", "REQ001", e.Message);
                }
            }
            if (body.Name == S + "Fault")
            {
                action = FaultAction;
                context.Response.StatusCode = 500;
            }
            context.Response.ContentType = "application/soap+xml; charset=utf-8";
            await context.Response.WriteAsync(Envelope(action, (string)header?.Element(Wsa + "MessageID"), body).ToString(SaveOptions.DisableFormatting));
        }

        bool IsIssuedByTrustedCa(X509Certificate2 certificate)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            foreach (X509Certificate2 ca in _trusted)
            {
                bool selfSigned = ca.SubjectName.RawData.AsSpan().SequenceEqual(ca.IssuerName.RawData);
                (selfSigned ? chain.ChainPolicy.CustomTrustStore : chain.ChainPolicy.ExtraStore).Add(ca);
            }
            return chain.Build(certificate);
        }

        /// <summary>
        /// One response: the requested lifetime, a SAML 2.0 assertion for the requester, its
        /// attached reference and a symmetric proof key of the requested size.
        /// </summary>
        static XElement Issue(XElement rst, X509Certificate2 requester)
        {
            string created = DateTime.UtcNow.ToString(TimeFormat);
            string expires = (string)rst.Element(Wst + "Lifetime").Element(Wsu + "Expires");
            string appliesTo = (string)rst.Element(Wsp + "AppliesTo").Element(Wsa + "EndpointReference").Element(Wsa + "Address");
            byte[] proofKey = RandomNumberGenerator.GetBytes(int.Parse((string)rst.Element(Wst + "KeySize")) / 8);
            XElement[] claims = (rst.Element(Wst + "Claims")?.Elements(Ic + "ClaimType") ?? Enumerable.Empty<XElement>())
                .Select(c => new XElement(Saml + "Attribute", new XAttribute("Name", (string)c.Attribute("Uri")))).ToArray();
            XElement[] actAs = rst.Elements().Where(e => !RstElements.Contains(e.Name.LocalName)).ToArray();
            string id = "_" + Guid.NewGuid().ToString("N");

            // The assertion is left without an XML signature and names a fixed issuer, unlike one
            // from a real STS, which its issuer signs so that relying parties can check it.
            var assertion = new XElement(Saml + "Assertion",
                new XAttribute(XNamespace.Xmlns + "saml2", Saml),
                new XAttribute("ID", id), new XAttribute("IssueInstant", created), new XAttribute("Version", "2.0"),
                new XElement(Saml + "Issuer", "urn:stand-in:sts"),
                new XElement(Saml + "Subject",
                    new XElement(Saml + "NameID", requester.Subject),
                    new XElement(Saml + "SubjectConfirmation",
                        new XAttribute("Method", "urn:oasis:names:tc:SAML:2.0:cm:holder-of-key"),
                        new XElement(Saml + "SubjectConfirmationData",
                            new XElement(Ds + "KeyInfo",
                                new XElement(Wsse + "SecurityTokenReference",
                                    new XElement(Wsse + "KeyIdentifier",
                                        new XAttribute("ValueType", "http://docs.oasis-open.org/wss/oasis-wss-soap-message-security-1.1#ThumbprintSHA1"),
                                        Convert.ToBase64String(requester.GetCertHash()))))))),
                new XElement(Saml + "Conditions",
                    new XAttribute("NotBefore", created), new XAttribute("NotOnOrAfter", expires),
                    new XElement(Saml + "AudienceRestriction", new XElement(Saml + "Audience", appliesTo))),
                actAs.Length == 0 ? null : new XElement(Saml + "Advice", actAs),
                claims.Length == 0 ? null : new XElement(Saml + "AttributeStatement", claims));

            return new XElement(Wst + "RequestSecurityTokenResponseCollection",
                new XElement(Wst + "RequestSecurityTokenResponse",
                    new XElement(Wst + "Lifetime", new XElement(Wsu + "Created", created), new XElement(Wsu + "Expires", expires)),
                    new XElement(Wst + "RequestedSecurityToken", assertion),
                    new XElement(Wst + "RequestedAttachedReference",
                        new XElement(Wsse + "SecurityTokenReference",
                            new XElement(Wsse + "KeyIdentifier",
                                new XAttribute("ValueType", "http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.1#SAMLID"), id))),
                    new XElement(Wst + "RequestedProofToken", new XElement(Wst + "BinarySecret", Convert.ToBase64String(proofKey)))));
        }

        /// <summary>
        /// A SOAP 1.2 Sender fault with the sub-code and an STSFault detail.
        /// </summary>
        static XElement Fault(XName subCode, string reason, string eventCode, string description)
        {
            return new XElement(S + "Fault",
                new XElement(S + "Code",
                    new XElement(S + "Value", "s:Sender"),
                    new XElement(S + "Subcode",
                        new XElement(S + "Value", new XAttribute(XNamespace.Xmlns + "f", subCode.Namespace), "f:" + subCode.LocalName))),
                new XElement(S + "Reason", new XElement(S + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), reason)),
                new XElement(S + "Detail",
                    new XElement(Vg + "STSFault",
                        new XElement(Vg + "EventCode", eventCode),
                        new XElement(Vg + "EventSeverity", "Error"),
                        new XElement(Vg + "EventDescription", description),
                        new XElement(Vg + "UserAdvice", "Check the certificate used to call the service."),
                        new XElement(Vg + "TransactionId", Guid.NewGuid().ToString()))));
        }

        /// <summary>
        /// The reply envelope: action, RelatesTo and a security header with a timestamp.
        /// </summary>
        static XDocument Envelope(string action, string relatesTo, XElement body)
        {
            DateTime now = DateTime.UtcNow;
            return new XDocument(new XElement(S + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", S),
                new XAttribute(XNamespace.Xmlns + "a", Wsa),
                new XAttribute(XNamespace.Xmlns + "u", Wsu),
                new XAttribute(XNamespace.Xmlns + "o", Wsse),
                new XElement(S + "Header",
                    new XElement(Wsa + "Action", new XAttribute(S + "mustUnderstand", "1"), action),
                    relatesTo == null ? null : new XElement(Wsa + "RelatesTo", relatesTo),
                    new XElement(Wsse + "Security", new XAttribute(S + "mustUnderstand", "1"),
                        new XElement(Wsu + "Timestamp", new XAttribute(Wsu + "Id", "_0"),
                            new XElement(Wsu + "Created", now.ToString(TimeFormat)),
                            new XElement(Wsu + "Expires", now.AddMinutes(5).ToString(TimeFormat))))),
                new XElement(S + "Body", body)));
        }
    }
}
