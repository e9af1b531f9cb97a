using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Aldetix.SecurityTokenManager.Tests
{
    /// <summary>
    /// Makes the CA and requester certificates the tests use.
    /// </summary>
    internal static class Certificates
    {
        public static X509Certificate2 CreateCa(string name)
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-5), DateTimeOffset.UtcNow.AddYears(5));
        }

        /// <summary>A certificate with its private key, issued by the CA.</summary>
        public static X509Certificate2 Issue(X509Certificate2 ca, string subject, DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 certificate = request.Create(ca, notBefore, notAfter, Guid.NewGuid().ToByteArray());
            return certificate.CopyWithPrivateKey(key);
        }

        public static X509Certificate2 Issue(X509Certificate2 ca, string subject)
        {
            return Issue(ca, subject, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(6));
        }
    }
}
