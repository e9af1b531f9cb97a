using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace Aldetix.AuskeyManager.CryptoOps
{
    /// <summary>
    /// Conversions and primitives shared by the crypto operations and the keystore.
    /// </summary>
    internal static class Util
    {
        private const int SaltLength = 20;
        private static readonly SecureRandom Random = new SecureRandom();

        private static readonly IDictionary<string, Func<IDigest>> PrfDigests = new Dictionary<string, Func<IDigest>>
        {
            { PkcsObjectIdentifiers.IdHmacWithSha1.Id, () => new Sha1Digest() },
            { PkcsObjectIdentifiers.IdHmacWithSha224.Id, () => new Sha224Digest() },
            { PkcsObjectIdentifiers.IdHmacWithSha256.Id, () => new Sha256Digest() },
            { PkcsObjectIdentifiers.IdHmacWithSha384.Id, () => new Sha384Digest() },
            { PkcsObjectIdentifiers.IdHmacWithSha512.Id, () => new Sha512Digest() }
        };

        private static readonly IDictionary<string, int> EncKeyLengths = new Dictionary<string, int>
        {
            { PkcsObjectIdentifiers.DesEde3Cbc.Id, 192 },
            { NistObjectIdentifiers.IdAes128Cbc.Id, 128 },
            { NistObjectIdentifiers.IdAes192Cbc.Id, 192 },
            { NistObjectIdentifiers.IdAes256Cbc.Id, 256 }
        };

        public static byte[] GenerateSalt()
        {
            return GenerateIv(SaltLength);
        }

        public static byte[] GenerateIv(int length)
        {
            var bytes = new byte[length];
            Random.NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Base64 characters of the bytes; no bytes give no characters.
        /// </summary>
        public static char[] BytesToB64Chars(byte[] bytes)
        {
            return bytes == null ? new char[0] : Convert.ToBase64String(bytes).ToCharArray();
        }

        public static byte[] Base64Decode(byte[] ascii)
        {
            return Base64.Decode(ascii);
        }

        public static EncryptedPrivateKeyInfo ConvertFromP8(byte[] p8)
        {
            return EncryptedPrivateKeyInfo.GetInstance(Asn1Object.FromByteArray(p8));
        }

        public static byte[] ConvertToP8(EncryptedPrivateKeyInfo epk)
        {
            return epk.GetDerEncoded();
        }

        public static bool IsPbe2(EncryptedPrivateKeyInfo epk)
        {
            return epk.EncryptionAlgorithm.Algorithm.Equals(PkcsObjectIdentifiers.IdPbeS2);
        }

        /// <summary>
        /// The certificates of a PKCS#7 certs-only blob, from the end entity up to the root
        /// (user, intermediate, root), whatever order the blob holds them in.
        /// </summary>
        public static X509Certificate2Collection ConvertFromP7C(byte[] p7c)
        {
            var certificates = new List<X509Certificate2>();
            foreach (Org.BouncyCastle.X509.X509Certificate certificate in new X509CertificateParser().ReadCertificates(p7c))
            {
                certificates.Add(X509CertificateLoader.LoadCertificate(certificate.GetEncoded()));
            }
            var ordered = new X509Certificate2Collection();
            X509Certificate2 next = certificates.FirstOrDefault(c => !certificates.Any(o => o != c && IsIssuedBy(o, c)));
            while (next != null)
            {
                ordered.Add(next);
                certificates.Remove(next);
                X509Certificate2 issued = next;
                next = certificates.FirstOrDefault(c => IsIssuedBy(issued, c));
            }
            ordered.AddRange(certificates.ToArray());
            return ordered;
        }

        private static bool IsIssuedBy(X509Certificate2 certificate, X509Certificate2 issuer)
        {
            return certificate.IssuerName.RawData.SequenceEqual(issuer.SubjectName.RawData);
        }

        public static IDigest PrfDigest(DerObjectIdentifier oid)
        {
            Func<IDigest> digest;
            if (!PrfDigests.TryGetValue(oid.Id, out digest))
            {
                throw new NotSupportedException("Unsupported PBKDF2 PRF " + oid.Id);
            }
            return digest();
        }

        public static IBlockCipher EncEngine(DerObjectIdentifier oid)
        {
            return oid.Equals(PkcsObjectIdentifiers.DesEde3Cbc) ? (IBlockCipher)new DesEdeEngine() : new AesEngine();
        }

        public static int EncKeyLength(DerObjectIdentifier oid)
        {
            int length;
            if (!EncKeyLengths.TryGetValue(oid.Id, out length))
            {
                throw new NotSupportedException("Unsupported PBES2 encryption scheme " + oid.Id);
            }
            return length;
        }

        /// <summary>
        /// True when the private key decrypts under the password. A wrong password surfaces as
        /// IncorrectPasswordException when the cipher rejects it, or as false when it decrypts to
        /// something that is not a key.
        /// </summary>
        public static bool IsCorrectPassword(PwdKdf password, P8 p8)
        {
            try
            {
                return SecurePasswordOperations.DecryptPrivateKey(p8.EncryptedPrivateKeyInfo, password) != null;
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is InvalidCastException)
            {
                return false;
            }
        }

        public static EncryptedPrivateKeyInfo ReEncryptPrivateKey(EncryptedPrivateKeyInfo epk, PwdKdf oldPassword,
            PwdKdf newPassword, byte[] salt)
        {
            AsymmetricKeyParameter key = SecurePasswordOperations.DecryptPrivateKey(epk, oldPassword);
            return SecurePasswordOperations.EncryptPrivateKey(key, newPassword, salt);
        }

        /// <summary>
        /// A PKCS#12 of the user certificate, its chain and its private key, protected by the
        /// password. The key is decrypted with the password (derived with the salt for a PBES2 key).
        /// </summary>
        public static byte[] MakePKCS12(byte[] p7c, P8 p8, byte[] salt, SecureString pwd)
        {
            AsymmetricKeyParameter key = SecurePasswordOperations.DecryptPrivateKey(p8.EncryptedPrivateKeyInfo, new PwdKdf(pwd, salt, null));
            X509CertificateEntry[] chain = ConvertFromP7C(p7c).Cast<X509Certificate2>()
                .Select(c => new X509CertificateEntry(new X509CertificateParser().ReadCertificate(c.RawData))).ToArray();
            Pkcs12Store store = new Pkcs12StoreBuilder()
                .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .Build();
            store.SetKeyEntry(chain[0].Certificate.SubjectDN.ToString(), new AsymmetricKeyEntry(key), chain);
            char[] password = new char[pwd.Length];
            IntPtr bstr = Marshal.SecureStringToBSTR(pwd);
            try
            {
                Marshal.Copy(bstr, password, 0, password.Length);
                using (var stream = new MemoryStream())
                {
                    store.Save(stream, password, Random);
                    return stream.ToArray();
                }
            }
            finally
            {
                Marshal.ZeroFreeBSTR(bstr);
                Array.Clear(password, 0, password.Length);
            }
        }

        public static string DumpAsPemEpk(byte[] p8)
        {
            return new string(PemEncoding.Write("ENCRYPTED PRIVATE KEY", p8));
        }

        /// <summary>
        /// Writes the UTF-8 bytes of the value; null writes nothing.
        /// </summary>
        public static void WriteStreamAsBytes(Stream stream, string value)
        {
            WriteStreamAsBytes(stream, value == null ? null : Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Writes the bytes; null writes nothing.
        /// </summary>
        public static void WriteStreamAsBytes(Stream stream, byte[] value)
        {
            if (value != null)
            {
                stream.Write(value, 0, value.Length);
            }
        }

        /// <summary>
        /// HMAC-SHA256 of the data under the key.
        /// </summary>
        public static byte[] GenerateHMac(byte[] data, byte[] key)
        {
            return HMACSHA256.HashData(key, data);
        }

        public static bool EqualsByteArray(byte[] a, byte[] b)
        {
            return a != null && b != null && CryptographicOperations.FixedTimeEquals(a, b);
        }
    }
}
