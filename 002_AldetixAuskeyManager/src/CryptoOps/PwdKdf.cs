/*
 * Pairs a password with a key derived from it by PBKDF2, plus a PbeMapper for the PBE mode. The
 * derived key is computed on first access to Kdf and cached until PwdSet replaces the password and
 * clears it. PwdOrKdf chooses which secret to use, either by the mode string or by the algorithm
 * of a given encrypted key.
 */
using System.Security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;

namespace Aldetix.AuskeyManager.CryptoOps
{
    /// <summary>
    /// Represent a password or a derived key along with the PBE algorithms to use in encryption operations.
    /// </summary>
    internal class PwdKdf
    {
        private const int KdfIterationCount = 10000;
        private const int KdfLength = 50;

        /// <summary>
        /// This is static, so all instances share it. Each constructor resets it to false, and
        /// while it is true Kdf returns the password itself.
        /// </summary>
        private static bool Disabled { get; set; }

        private SecureString _pwd;
        private SecureString _kdf;

        private readonly byte[] _salt;
        private readonly DerObjectIdentifier _kdfOid = PkcsObjectIdentifiers.IdHmacWithSha256;
        private readonly PbeMapper _pbe;

        public SecureString Pwd
        {
            get { return _pwd; }
        }

        public SecureString Kdf
        {
            // Derivation uses the salt passed to the constructor, 10000 iterations, a length of 50
            // and HMAC-SHA256.
            get { return _kdf ?? (_kdf = Disabled ? _pwd : SecurePasswordOperations.Pbkdf2PassPhrase(_pwd, _salt, KdfIterationCount, KdfLength, _kdfOid)); }
        }


        public string PbeMode
        {
            get { return _pbe.PbeMode; }
        }

        public PbeMapper Pbe
        {
            get { return _pbe; }
        }

        public PwdKdf(SecureString pwd, byte[] salt, string pbemode)
        {
            if (pwd == null)
            {
                throw new System.ArgumentNullException("pwd");
            }
            Disabled = false;
            _pwd = pwd;
            _salt = salt;
            _pbe = new PbeMapper(pbemode);
        }

        public bool IsPbe2()
        {
            return _pbe.IsPbe2();
        }

        public bool IsPbe2(EncryptedPrivateKeyInfo epki)
        {
            return epki.EncryptionAlgorithm.ObjectID.Id.Equals(PkcsObjectIdentifiers.IdPbeS2.Id);
        }

        public SecureString PwdOrKdf()
        {
            return IsPbe2() ? Kdf : Pwd;
        }

        public SecureString PwdOrKdf(EncryptedPrivateKeyInfo epki)
        {
            return Util.IsPbe2(epki) ? Kdf : Pwd;
        }

        public void PwdSet(SecureString pwd)
        {
            _pwd = pwd;
            _kdf = null;
        }
    }
}
