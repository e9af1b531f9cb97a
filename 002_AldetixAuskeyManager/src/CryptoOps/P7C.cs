/*
 * Wraps raw PKCS#7 bytes and decodes the certificate collection from them on first access, then
 * caches it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;

namespace Aldetix.AuskeyManager.CryptoOps
{
    /// <summary>
    /// Represents a Public Key Certificate of the PKCS#7 SignedData form
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte")]
internal class P7C
    {
        private X509Certificate2Collection _certCollection;

        public byte[] ByteArray { get; private set; }

        public X509Certificate2Collection CertificateCollection
        {
            get { return _certCollection ?? (_certCollection = Util.ConvertFromP7C(ByteArray)); }
        }

        public P7C(byte[] p7C)
        {
            ByteArray = p7C;
        }

        public P7C Clone()
        {
            // Copies the byte array but not the cached collection, which the copy decodes again
            // when it is first asked for.
            return new P7C(ByteArray.Clone() as byte[]);
        }
    }
}
