using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;

namespace Aldetix.AuskeyManager.CryptoOps
{
    /// <summary>
    /// Each instance maps the parameters for either a new signing or renewal operation.
    /// Static, read-only data members map all the available values.
    /// </summary>
    internal class PbeMapper
    {
        private static readonly IDictionary<string, int> PbeP1D;
        private static readonly IDictionary<string, int> PbeP2D;
        private static readonly IDictionary<int, DerObjectIdentifier> PbeOid1;
        private static readonly IDictionary<int, DerObjectIdentifier> PbeOid2;

        private int _pbeP1;
        private int _pbeP2;

        private const int CredentialIterationCountLegacy = 1024;
        private const int CredentialIterationCount = 1024;

        public string PbeMode
        {
            get
            {
                string s = (_pbeP1 == 0 ? "" : string.Concat(_pbeP1)) + (_pbeP2 == 0 ? "" : string.Concat("/", _pbeP2));
                return s;
            }
            private set
            {
                string s2 = "";
                string s1 = (value ?? "");
                if (s1.Contains("/"))
                {
                    var xx = s1.Split(new[] { '/' });
                    s1 = xx[0];
                    s2 = xx[1];
                }
                int p1 = GetPbeV(PbeP1D, s1);
                int p2 = GetPbeV(PbeP2D, s2);
                _pbeP1 = p1;
                _pbeP2 = p2;

                // A PRF without an encryption algorithm defaults to 3DES.
                if (_pbeP1 > 0 && _pbeP2 == 0)
                {
                    _pbeP2 = 3;
                }
            }
        }

        static PbeMapper()
        {
            PbeP1D = new Dictionary<string, int>();
            PbeP2D = new Dictionary<string, int>();
            PbeOid1 = new Dictionary<int, DerObjectIdentifier>();
            PbeOid2 = new Dictionary<int, DerObjectIdentifier>();

            /* prf */
            PbeP1D[""] =
                PbeP1D[PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc.Id] = 0;
            PbeP1D["1"] = PbeP1D["sha1"] = PbeP1D[PkcsObjectIdentifiers.IdHmacWithSha1.Id] = 1;
            PbeP1D["224"] = PbeP1D["sha224"] = PbeP1D[PkcsObjectIdentifiers.IdHmacWithSha224.Id] = 224;
            PbeP1D["256"] = PbeP1D["sha256"] = PbeP1D[PkcsObjectIdentifiers.IdHmacWithSha256.Id] = 256;
            PbeP1D["384"] = PbeP1D["sha384"] = PbeP1D[PkcsObjectIdentifiers.IdHmacWithSha384.Id] = 384;
            PbeP1D["512"] = PbeP1D["sha512"] = PbeP1D[PkcsObjectIdentifiers.IdHmacWithSha512.Id] = 512;

            /* enc */
            PbeP2D[""] = 0;
            PbeP2D["3"] = PbeP2D["3des"] = PbeP2D[PkcsObjectIdentifiers.DesEde3Cbc.Id] = 3;
            PbeP2D["128"] = PbeP2D["aes128"] = PbeP2D[NistObjectIdentifiers.IdAes128Cbc.Id] = 128;
            PbeP2D["192"] = PbeP2D["aes192"] = PbeP2D[NistObjectIdentifiers.IdAes192Cbc.Id] = 192;
            PbeP2D["256"] = PbeP2D["aes256"] = PbeP2D[NistObjectIdentifiers.IdAes256Cbc.Id] = 256;

            /* prf */
            PbeOid1[0] = PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc;
            PbeOid1[1] = PkcsObjectIdentifiers.IdHmacWithSha1;
            PbeOid1[224] = PkcsObjectIdentifiers.IdHmacWithSha224;
            PbeOid1[256] = PkcsObjectIdentifiers.IdHmacWithSha256;
            PbeOid1[384] = PkcsObjectIdentifiers.IdHmacWithSha384;
            PbeOid1[512] = PkcsObjectIdentifiers.IdHmacWithSha512;

            /* enc */
            PbeOid2[0] = null;
            PbeOid2[3] = PkcsObjectIdentifiers.DesEde3Cbc;
            PbeOid2[128] = NistObjectIdentifiers.IdAes128Cbc;
            PbeOid2[192] = NistObjectIdentifiers.IdAes192Cbc;
            PbeOid2[256] = NistObjectIdentifiers.IdAes256Cbc;
        }

        private int GetPbeV(IDictionary<string, int> d, string k)
        {
            int val = !string.IsNullOrEmpty(k) && d.ContainsKey(k) ? d[k] : 0;
            return val;
        }

        /// <summary>
        /// Converts the pbeMode into pbeSpec values for use in all PBE operations.
        /// </summary>
        public PbeMapper(string pbemode)
        {
            PbeMode = pbemode;
        }

        /// <summary>
        /// Returns the ASN.1 DER object ID for the configured PRF
        /// </summary>
        public DerObjectIdentifier PrfDerId()
        {
            DerObjectIdentifier d = PbeOid1[_pbeP1];
            return d;
        }

        /// <summary>
        /// Returns the ASN.1 DER object ID for the configured ENC
        /// </summary>
        public DerObjectIdentifier EncDerId()
        {
            DerObjectIdentifier d = PbeOid2[_pbeP2];
            return d;
        }

        /// <summary>
        /// Returns a new IV fitting the required length for this P8 encryption.
        /// </summary>
        public byte[] GenerateIv()
        {
            int e = _pbeP2;
            byte[] iv;
            if (e <= 128)
            {
                if (e == 3)
                {
                    iv = Util.GenerateIv(8);
                }
                else if (e == 128)
                {
                    iv = Util.GenerateIv(16);
                }
                else
                {
                    iv = null; // That is, non-encrypted PKCS#8 or PKCS#7.
                }
            }
            else if (e == 192 || e == 256)
            {
                iv = Util.GenerateIv(16);
            }
            else iv = null;

            return iv;
        }

        /// <summary>
        /// Returns an int value representing the number of iterations to use when generating keys.
        /// </summary>
        public int IterationCount()
        {
            int iterationCount;
            if (!IsPbe2()) // That is, non-encrypted PKCS#8, encrypted PKCS#8 or PKCS#7.
            {
                iterationCount = CredentialIterationCountLegacy;
            }
            else
            {
                iterationCount = CredentialIterationCount;
            }
            return iterationCount;
        }

        /// <summary>
        /// Does the pbeMode call for key stretching/derivation to use?
        /// </summary>
        public bool IsPbe2()
        {
            return IsPbe2(PbeMode);
        }

        public static bool IsPbe2(string pbemode)
        {
            return !string.IsNullOrEmpty(pbemode);
        }
    }
}
