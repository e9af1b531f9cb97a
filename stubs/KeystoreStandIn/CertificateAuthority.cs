// Part of the stand-in for the keystore issuing and renewal service (see RenewalServer.cs): its
// certificate authority, a self-signed test root and an intermediate under it, kept in a state
// folder and made there on first use.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace KeystoreStandIn
{
    public sealed class CertificateAuthority
    {
        /// <summary>The root's common name: the test root CA that AldetixProperties knows.</summary>
        public const string RootName = "Test Australian Business Register Root CA";

        public X509Certificate2 Root { get; }
        public X509Certificate2 Intermediate { get; }

        /// <summary>Root and intermediate certificates (PEM), for a relying party to trust.</summary>
        public string CaPemPath { get; }

        CertificateAuthority(X509Certificate2 root, X509Certificate2 intermediate, string caPemPath)
        {
            Root = root;
            Intermediate = intermediate;
            CaPemPath = caPemPath;
        }

        /// <summary>Opens the CA kept in the folder, making it on first use.</summary>
        public static CertificateAuthority Open(string stateFolder)
        {
            Directory.CreateDirectory(stateFolder);
            string rootPath = Path.Combine(stateFolder, "root.pem");
            string intermediatePath = Path.Combine(stateFolder, "intermediate.pem");
            string caPemPath = Path.Combine(stateFolder, "ca.pem");
            if (!File.Exists(intermediatePath))
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                using RSA rootKey = RSA.Create(2048);
                using X509Certificate2 root = CaRequest(RootName, rootKey).CreateSelfSigned(now.AddDays(-1), now.AddYears(20));
                using RSA intermediateKey = RSA.Create(2048);
                using X509Certificate2 intermediate = CaRequest("Test Australian Business Register Intermediate CA", intermediateKey)
                    .Create(root, now.AddDays(-1), now.AddYears(10), Serial());
                File.WriteAllText(rootPath, root.ExportCertificatePem() + "\n" + rootKey.ExportPkcs8PrivateKeyPem() + "\n");
                File.WriteAllText(intermediatePath, intermediate.ExportCertificatePem() + "\n" + intermediateKey.ExportPkcs8PrivateKeyPem() + "\n");
                File.WriteAllText(caPemPath, root.ExportCertificatePem() + "\n" + intermediate.ExportCertificatePem() + "\n");
            }
            return new CertificateAuthority(X509Certificate2.CreateFromPemFile(rootPath), X509Certificate2.CreateFromPemFile(intermediatePath), caPemPath);
        }

        static CertificateRequest CaRequest(string name, RSA key)
        {
            var request = new CertificateRequest("CN=" + name + ", C=AU", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            return request;
        }

        /// <summary>A random positive 16-byte serial number, as CAs commonly issue.</summary>
        static byte[] Serial()
        {
            byte[] serial = RandomNumberGenerator.GetBytes(16);
            serial[0] = (byte)(serial[0] % 0x7F + 1);
            return serial;
        }

        /// <summary>
        /// Subject of a user credential (CN "given family", dnQualifier person id, O ABN, C AU) or,
        /// with no person id, of a device credential (CN device name, O ABN, C AU).
        /// </summary>
        public static X500DistinguishedName Subject(string commonName, string personId, string abn)
        {
            var builder = new X500DistinguishedNameBuilder();
            builder.AddCommonName(commonName);
            if (personId != null)
            {
                builder.Add("2.5.4.46", personId, UniversalTagNumber.PrintableString);
            }
            builder.AddOrganizationName(abn);
            builder.AddCountryOrRegion("AU");
            return builder.Build();
        }

        /// <summary>Issues an end-entity certificate from the intermediate, valid from now.</summary>
        public X509Certificate2 Issue(CertificateRequest request, int months)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, false));
            return request.Create(Intermediate, now, now.AddMonths(months), Serial());
        }

        /// <summary>True when the certificate chains up to this CA's root.</summary>
        public bool Issued(X509Certificate2 certificate)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.CustomTrustStore.Add(Root);
            chain.ChainPolicy.ExtraStore.Add(Intermediate);
            return chain.Build(certificate);
        }

        /// <summary>PKCS#7 certs-only blob of the certificate, the intermediate and the root.</summary>
        public byte[] CertsOnly(X509Certificate2 certificate)
        {
            return new X509Certificate2Collection(new[] { certificate, Intermediate, Root }).Export(X509ContentType.Pkcs7);
        }
    }
}
