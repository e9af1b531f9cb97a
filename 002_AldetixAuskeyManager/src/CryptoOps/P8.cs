/*
 * Holds an encrypted PKCS#8 key in two forms, raw bytes and a parsed EncryptedPrivateKeyInfo, and
 * at least one of them is set. Each getter builds its form from the other on demand and caches it.
 * ChangePassword replaces the parsed form and clears the bytes so that they are encoded again
 * later.
 */
using Org.BouncyCastle.Asn1.Pkcs;

namespace Aldetix.AuskeyManager.CryptoOps
{
    /// <summary>
    /// PKCS#8 Private Key encrypted using a password or key derivation
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte")]
    internal class P8
    {
        private byte[] _p8;
        private EncryptedPrivateKeyInfo _epk;

        public byte[] Salt { get; private set; }

        public byte[] ByteArray
        {
            get
            {
                CheckP8();
                return _p8;
            }
        }

        public EncryptedPrivateKeyInfo EncryptedPrivateKeyInfo
        {
            get
            {
                CheckEpk();
                return _epk;
            }
        }

        public P8(byte[] p8, byte[] salt)
        {
            if (p8 == null)
            {
                throw new System.ArgumentNullException("p8");
            }
            if (salt == null)
            {
                throw new System.ArgumentNullException("salt");
            }
            Salt = salt;
            _p8 = p8;
        }

        public bool IsPbe2()
        {
            return Util.IsPbe2(EncryptedPrivateKeyInfo);
        }

        public void ChangePassword(PwdKdf oldPassword, PwdKdf newPassword)
        {
            Salt = Util.GenerateSalt();
            // The getter runs before _p8 is cleared, so a key that was never parsed can still be
            // read from its old bytes. The new salt assigned above is the one used for
            // re-encryption.
            _epk = Util.ReEncryptPrivateKey(EncryptedPrivateKeyInfo, oldPassword, newPassword, Salt);
            // With the bytes cleared, ByteArray has to encode them again from the re-encrypted
            // key.
            _p8 = null;
        }

        /// <summary>
        /// Ensure that the EncryptedPrivateKeyInfo is available for comparisons
        /// </summary>
        private void CheckEpk()
        {
            if (_epk == null)
            {
                _epk = Util.ConvertFromP8(_p8);
            }
        }

        /// <summary>
        /// Ensure that the ByteArray is available for other comparisons
        /// </summary>
        private void CheckP8()
        {
            if (_p8 == null)
            {
                _p8 = Util.ConvertToP8(_epk);
            }
        }
    }
}
