// Stand-in for the keystore issuing and renewal service that AldetixRenewerHttp calls. It is not
// the real service: it listens with plain HTTP on 127.0.0.1 only, and issues from its own test CA
// (CertificateAuthority), doing the real work of a renewal: it checks the CMS signature and that
// its CA issued the signer, checks the PKCS#10 inside, and issues a new certificate for it.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Cms;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace KeystoreStandIn
{
    /// <summary>
    /// Answers renewal requests POSTed to any path of http://127.0.0.1:{Port}/.
    /// </summary>
    public sealed class RenewalServer : IAsyncDisposable
    {
        static readonly XNamespace Ns = "http://auth.sbr.gov.au/AutoRenew";
        const int RenewedMonths = 24;

        readonly WebApplication _app;
        readonly CertificateAuthority _ca;
        int _requestCount;

        /// <summary>The port it listens on.</summary>
        public int Port { get; private set; }

        /// <summary>The number of requests received.</summary>
        public int RequestCount => _requestCount;

        RenewalServer(WebApplication app, CertificateAuthority ca)
        {
            _app = app;
            _ca = ca;
            _app.Run(HandleAsync);
        }

        /// <summary>Starts listening on 127.0.0.1 at the port (0: a free one).</summary>
        public static async Task<RenewalServer> StartAsync(CertificateAuthority ca, int port)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
            var server = new RenewalServer(builder.Build(), ca);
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
            Interlocked.Increment(ref _requestCount);
            string request = await new StreamReader(context.Request.Body).ReadToEndAsync();
            XElement response;
            try
            {
                response = Renew(request);
            }
            catch (Exception e) when (e is XmlException || e is FormatException || e is CryptographicException || e is InvalidOperationException || e is CmsException)
            {
                response = new XElement(Ns + "responses", new XAttribute(XNamespace.Xmlns + "ns", Ns),
                    new XElement("errorId", "SRV0001"), new XElement("errorMessage", e.Message));
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            await context.Response.WriteAsync(new XDocument(new XDeclaration("1.0", "utf-8", null), response).ToString());
        }

        /// <summary>
        /// Renews the credential of the request: the answer holds the new certificate chain
        /// (PKCS#7), its SHA-1 fingerprint, and an empty legal name, which keeps the current one.
        /// </summary>
        XElement Renew(string requestXml)
        {
            XElement request = XDocument.Parse(requestXml).Root.Element("request")
                ?? throw new InvalidOperationException("The request has no request element.");
            var cms = new CmsSignedData(Convert.FromBase64String((string)request.Element("cmsB64")));
            SignerInformation signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            BcCertificate signerCertificate = cms.GetCertificates("Collection").GetMatches(signer.SignerID).Cast<BcCertificate>().FirstOrDefault();
            if (signerCertificate == null || !signer.Verify(signerCertificate))
            {
                throw new InvalidOperationException("The request's CMS signature does not verify.");
            }
            if (!_ca.Issued(X509CertificateLoader.LoadCertificate(signerCertificate.GetEncoded())))
            {
                throw new InvalidOperationException("The request is not signed with a certificate this CA issued.");
            }
            CertificateRequest pkcs10 = CertificateRequest.LoadSigningRequest((byte[])cms.SignedContent.GetContent(), HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
            using X509Certificate2 renewed = _ca.Issue(pkcs10, RenewedMonths);

            return new XElement(Ns + "responses", new XAttribute(XNamespace.Xmlns + "ns", Ns),
                new XElement("response", new XAttribute("id", (string)request.Attribute("id")), new XAttribute("pbe", ""),
                    new XElement("legalName", ""),
                    new XElement("fingerprint", renewed.GetCertHashString()),
                    new XElement("p7cB64", Convert.ToBase64String(_ca.CertsOnly(renewed)))));
        }
    }
}
