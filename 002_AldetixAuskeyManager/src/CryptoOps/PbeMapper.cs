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
        private static readonly IDictionary<string, int> PrfValues;
        private static readonly IDictionary<string, int> EncValues;
        private static readonly IDictionary<int, DerObjectIdentifier> PrfOids;
        private static readonly IDictionary<int, DerObjectIdentifier> EncOids;

        private int _prf;
        private int _enc;

        private const int CredentialIterationCountLegacy = 1024;
        private const int CredentialIterationCount = 1024;

        /// <summary>
        /// Normalised form: "sha256/aes128" gives "256/128", "sha1" gives "1/3" through the 3DES
        /// default, and unknown names give "".
        /// </summary>
        public string PbeMode
        {
            get
            {
                return (_prf == 0 ? "" : string.Concat(_prf)) + (_enc == 0 ? "" : string.Concat("/", _enc));
            }
            private set
            {
                string enc = "";
                // Only the first two '/' parts are used; further parts are ignored.
                string prf = (value ?? "");
                if (prf.Contains("/"))
                {
                    var parts = prf.Split(new[] { '/' });
                    prf = parts[0];
                    enc = parts[1];
                }
                // Names not in the table map to 0, the same as an absent part.
                _prf = GetPbeValue(PrfValues, prf);
                _enc = GetPbeValue(EncValues, enc);

                // A PRF without an encryption algorithm defaults to 3DES.
                if (_prf > 0 && _enc == 0)
                {
                    _enc = 3;
                }
            }
        }

        static PbeMapper()
        {
            PrfValues = new Dictionary<string, int>();
            EncValues = new Dictionary<string, int>();
            PrfOids = new Dictionary<int, DerObjectIdentifier>();
            EncOids = new Dictionary<int, DerObjectIdentifier>();

            /* prf */
            PrfValues[""] =
                PrfValues[PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc.Id] = 0;
            // Each setting can be named by number, algorithm name or OID string. "256" is in both
            // tables; its position before or after '/' decides which.
            PrfValues["1"] = PrfValues["sha1"] = PrfValues[PkcsObjectIdentifiers.IdHmacWithSha1.Id] = 1;
            PrfValues["224"] = PrfValues["sha224"] = PrfValues[PkcsObjectIdentifiers.IdHmacWithSha224.Id] = 224;
            PrfValues["256"] = PrfValues["sha256"] = PrfValues[PkcsObjectIdentifiers.IdHmacWithSha256.Id] = 256;
            PrfValues["384"] = PrfValues["sha384"] = PrfValues[PkcsObjectIdentifiers.IdHmacWithSha384.Id] = 384;
            PrfValues["512"] = PrfValues["sha512"] = PrfValues[PkcsObjectIdentifiers.IdHmacWithSha512.Id] = 512;

            /* enc */
            EncValues[""] = 0;
            EncValues["3"] = EncValues["3des"] = EncValues[PkcsObjectIdentifiers.DesEde3Cbc.Id] = 3;
            EncValues["128"] = EncValues["aes128"] = EncValues[NistObjectIdentifiers.IdAes128Cbc.Id] = 128;
            EncValues["192"] = EncValues["aes192"] = EncValues[NistObjectIdentifiers.IdAes192Cbc.Id] = 192;
            EncValues["256"] = EncValues["aes256"] = EncValues[NistObjectIdentifiers.IdAes256Cbc.Id] = 256;

            /* prf */
            PrfOids[0] = PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc;
            PrfOids[1] = PkcsObjectIdentifiers.IdHmacWithSha1;
            PrfOids[224] = PkcsObjectIdentifiers.IdHmacWithSha224;
            PrfOids[256] = PkcsObjectIdentifiers.IdHmacWithSha256;
            PrfOids[384] = PkcsObjectIdentifiers.IdHmacWithSha384;
            PrfOids[512] = PkcsObjectIdentifiers.IdHmacWithSha512;

            /* enc */
            EncOids[0] = null;
            EncOids[3] = PkcsObjectIdentifiers.DesEde3Cbc;
            EncOids[128] = NistObjectIdentifiers.IdAes128Cbc;
            EncOids[192] = NistObjectIdentifiers.IdAes192Cbc;
            EncOids[256] = NistObjectIdentifiers.IdAes256Cbc;
        }

        private int GetPbeValue(IDictionary<string, int> values, string name)
        {
            return !string.IsNullOrEmpty(name) && values.ContainsKey(name) ? values[name] : 0;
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
            // Always found, because _prf only takes values listed in PrfOids; 0 yields the
            // SHA/3-key triple DES OID.
            return PrfOids[_prf];
        }

        /// <summary>
        /// Returns the ASN.1 DER object ID for the configured ENC
        /// </summary>
        public DerObjectIdentifier EncDerId()
        {
            // Null when no encryption algorithm is configured, since EncOids[0] is null.
            return EncOids[_enc];
        }

        /// <summary>
        /// Returns a new IV fitting the required length for this P8 encryption.
        /// </summary>
        public byte[] GenerateIv()
        {
            byte[] iv;
            // IV length follows the cipher block size: 8 bytes for 3DES, 16 for every AES key
            // size; 0 gives no IV.
            if (_enc <= 128)
            {
                if (_enc == 3)
                {
                    iv = Util.GenerateIv(8);
                }
                else if (_enc == 128)
                {
                    iv = Util.GenerateIv(16);
                }
                else
                {
                    iv = null; // That is, non-encrypted PKCS#8 or PKCS#7.
                }
            }
            else if (_enc == 192 || _enc == 256)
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
            // Both constants are 1024, so the result is 1024 either way.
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
            // Uses the normalised mode, so an input made only of unrecognised names counts as not
            // PBE2.
            return IsPbe2(PbeMode);
        }

        /// <summary>
        /// Any non-empty string counts here, without checking that its names are known.
        /// </summary>
        public static bool IsPbe2(string pbemode)
        {
            return !string.IsNullOrEmpty(pbemode);
        }
    }
}
