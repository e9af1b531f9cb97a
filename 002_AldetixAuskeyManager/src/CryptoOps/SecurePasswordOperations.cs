/*
 * Converts passwords held in a SecureString into short-lived pinned char arrays that BouncyCastle
 * routines can read, then wipes those arrays. Each public method runs the same sequence. It pins a
 * zero-filled buffer the size of the password and copies the characters in from a BSTR, which is
 * zeroed and freed right after the copy. It then runs one operation: a policy check, PKCS #8
 * private key encryption or decryption, PBKDF2 password transcoding, or PBE cipher parameter
 * generation. In a guaranteed cleanup step it overwrites the buffer with zeros and unpins it.
 * Encryption uses either PBES2 with a CBC cipher or PKCS #12 triple DES, as the PwdKdf reports,
 * and a cipher failure during decryption becomes IncorrectPasswordException.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Aldetix.AuskeyManager.CryptoOps.Exceptions;

namespace Aldetix.AuskeyManager.CryptoOps
{
    internal static class SecurePasswordOperations
    {
        /// <summary>
        /// The first lookahead rejects any character outside '!'..'~'. The next two require a
        /// lowercase and an uppercase letter, the group requires a digit, a non-word character or
        /// an underscore, and .{10,} sets the minimum length. Example: "Abcdefghi1" (10 chars)
        /// matches, "abcdefghi1" fails for lack of an uppercase letter, and "Abcdefghi" fails on
        /// length.
        /// </summary>
        internal static readonly String PasswordPolicyRegex =
            @"^(?!.*[^!-~])(?=.*[a-z])(?=.*[A-Z])((?=.*[0-9])|(?=.*[^\w])|(?=.*_)).{" + PasswordPolicyPwdLength + @",}$";
        /// <summary>
        /// A const, so the static initializer above can use it even though it is declared later;
        /// changing it changes the regex's minimum length.
        /// </summary>
        private const int PasswordPolicyPwdLength = 10;

        /// <summary>
        ///     Passwords require:
        ///     at least one upercase letter
        ///     one lowercase letter
        ///     one non alphanumeric character or one digit character
        ///     be 10 or more characters long.
        ///     a code point within the inclusive interval [0x0020, 0x007e]
        /// </summary>
        private static Boolean PasswordMatchesPolicy(Char[] pwd)
        {
            var stringPwd = new String(pwd);
            // Singleline lets '.' match newlines, but the leading lookahead has already rejected
            // any newline.
            var matchesPasswordPolicy = Regex.IsMatch(stringPwd, PasswordPolicyRegex, RegexOptions.Singleline);
            stringPwd.Remove(0);
            return matchesPasswordPolicy;
        }

        /// <summary>
        /// Copies the SecureString into a pinned buffer, runs the private overload on that buffer
        /// and zeroes the buffer before returning the result, which stays false if the copy throws.
        /// </summary>
        public static Boolean PasswordMatchesPolicy(SecureString password)
        {
            // Read once; this value sizes the buffer, bounds the copy loop and bounds the zeroing
            // loop, so all three stay in step.
            var length = password.Length;
            var insecurePassword = new String('\0', length).ToCharArray();
            // A default GCHandle reports IsAllocated as false, so the cleanup delegate skips
            // unpinning when allocation never happened.
            var gch = new GCHandle();
            var matchesPasswordPolicy = false;
            // The second delegate runs whether or not the first one completes or throws, so the
            // buffer is wiped on every path.
            RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(delegate
            {
                // Doing the work inside an empty try's finally block of a constrained region keeps
                // a thread abort from landing between the allocation and the assignment to gch.
                RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                }
                finally
                {
                    // Pinning stops the garbage collector from moving the array, so the later
                    // zeroing reaches the only place the characters live.
                    gch = GCHandle.Alloc(insecurePassword, GCHandleType.Pinned);
                }
                unsafe
                {
                    var passwordPtr = IntPtr.Zero;
                    // A nested guaranteed-cleanup block, so the unmanaged BSTR is freed even if
                    // the copy loop throws.
                    RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(delegate
                    {
                        RuntimeHelpers.PrepareConstrainedRegions();
                        try
                        {
                        }
                        finally
                        {
                            // Same constrained pattern, so passwordPtr is either still zero or
                            // holds the BSTR the cleanup must free.
                            passwordPtr = Marshal.SecureStringToBSTR(password);
                        }
                        var bstr = (char*)passwordPtr;
                        var target = (char*)gch.AddrOfPinnedObject();
                        // Copies UTF-16 code units one by one straight into pinned memory, with no
                        // intermediate managed string.
                        for (var i = 0; i < length; i++)
                        {
                            target[i] = bstr[i];
                        }
                    }, delegate(object o, Boolean b)
                    {
                        // A zero pointer means SecureStringToBSTR never returned, so there is
                        // nothing to free.
                        if (passwordPtr != IntPtr.Zero)
                        {
                            // Overwrites the unmanaged copy with zeros before releasing it.
                            Marshal.ZeroFreeBSTR(passwordPtr);
                        }
                    }, null);
                }
                // Runs after the inner cleanup, so only the pinned buffer still holds the
                // plaintext.
                matchesPasswordPolicy = PasswordMatchesPolicy(insecurePassword);
            }, delegate(object o, Boolean b)
            {
                if (gch.IsAllocated)
                {
                    unsafe
                    {
                        // Zeroes the buffer through its pinned address before unpinning, so no
                        // plaintext copy stays behind.
                        var fill = (char*)gch.AddrOfPinnedObject();
                        var i = 0;
                        while (i < length)
                        {
                            fill[i] = '\0';
                            i++;
                        }
                    }
                    // Unpins only after zeroing; freeing first would let the collector move the
                    // array.
                    gch.Free();
                }
            }, null);
            return matchesPasswordPolicy;
        }

        /// <summary>
        ///     Return a cipher for symmetric key encryption/decryption for password-based encryption with PKCS #5 as defined in
        ///     RFC 5208 - (6.  PKCS #5)
        /// </summary>
        /// <param name="forEncryption">encrypt or decrypt mode</param>
        /// <param name="pbeS2Parameters">A PBES2 object that allow for arbitrary key derivation functions and symmetric schemes.</param>
        /// <param name="passPhrase">pass phrase pass phrase</param>
        /// <returns> Cipher for symmetric key encryption/decryption for password-based encryption.</returns>
        private static IBufferedCipher GetPbe2EncryptionDecryptionCipher(Boolean forEncryption,
            PbeS2Parameters pbeS2Parameters, Char[] passPhrase)
        {
            // The PBKDF2 salt, iteration count, optional key length and optional PRF are all
            // decoded from the key derivation function's parameters.
            var pbkdf2Params =
                Pbkdf2Params.GetInstance(pbeS2Parameters.KeyDerivationFunc.Parameters.ToAsn1Object());
            // The key length is stored in octets, so 32 becomes 256 bits. When the field is
            // absent, the length comes from Util based on the encryption scheme OID.
            var keyLength = pbkdf2Params.KeyLength != null
                ? pbkdf2Params.KeyLength.IntValue*8
                : Util.EncKeyLength(pbeS2Parameters.EncryptionScheme.ObjectID);
            // An absent PRF field leaves prf null and hands null to the generator.
            var prf = pbkdf2Params.Prf != null ? Util.PrfDigest(pbkdf2Params.Prf.ObjectID) : null;
            // The encryption scheme's parameters are read as an OCTET STRING and used as the CBC
            // IV.
            var iv =
                Asn1OctetString.GetInstance(pbeS2Parameters.EncryptionScheme.Parameters.ToAsn1Object()).GetOctets();
            var gen = new Pkcs5S2ParametersGenerator(prf);
            // Pkcs5PasswordToBytes turns the chars into bytes as PKCS #5 defines, and PBKDF2 runs
            // with the stored salt and iteration count.
            gen.Init(PbeParametersGenerator.Pkcs5PasswordToBytes(passPhrase),
                pbkdf2Params.GetSalt(), pbkdf2Params.IterationCount.IntValue);
            // Derives a key of keyLength bits for the algorithm named by the scheme OID.
            var secureKeyParameters = gen.GenerateDerivedParameters(pbeS2Parameters.EncryptionScheme.ObjectID.Id,
                keyLength);
            ICipherParameters cipherKey = new ParametersWithIV(secureKeyParameters, iv);
            // The block engine comes from Util by the scheme OID and is wrapped in CBC mode;
            // PaddedBufferedBlockCipher adds PKCS7 padding by default.
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(Util.EncEngine(
                pbeS2Parameters.EncryptionScheme.ObjectID)));
            // forEncryption picks the direction; the same parameters decrypt what they encrypted.
            cipher.Init(forEncryption, cipherKey);
            return cipher;
        }

        private static EncryptedPrivateKeyInfo CreateEncryptedPrivateKeyInfo_Pbes2(
            DerObjectIdentifier algOid,
            DerObjectIdentifier prfDerId,
            DerObjectIdentifier encDerId,
            Byte[] iv,
            Char[] passPhrase,
            Byte[] salt,
            Int32 iterationCount,
            PrivateKeyInfo keyInfo)
        {
            // No key length is written here, so decryption falls back to the length looked up from
            // the encryption scheme OID. The PRF identifier carries a DER NULL parameter.
            var pbkdf2Params = new Pbkdf2Params(salt, iterationCount,
                new AlgorithmIdentifier(prfDerId, DerNull.Instance));
            var pbeS2Parameters = new PbeS2Parameters(
                new KeyDerivationFunc(PkcsObjectIdentifiers.IdPbkdf2, pbkdf2Params),
                new EncryptionScheme(encDerId, new DerOctetString(iv)));
            var cipher = GetPbe2EncryptionDecryptionCipher(true, pbeS2Parameters, passPhrase);
            // Encrypts the DER encoding of the PKCS #8 PrivateKeyInfo in one DoFinal call, padding
            // included.
            var keyBytes = cipher.DoFinal(keyInfo.GetEncoded());
            // The PBES2 parameters sit inside the algorithm identifier, so
            // CreatePrivateKeyInfo_Pbes2 can rebuild the same cipher from the encrypted structure
            // alone.
            return new EncryptedPrivateKeyInfo(
                new AlgorithmIdentifier(algOid, pbeS2Parameters), keyBytes);
        }

        private static EncryptedPrivateKeyInfo CreateEncryptedPrivateKeyInfo(
            Char[] passPhrase,
            Byte[] salt,
            PwdKdf password,
            PrivateKeyInfo p8Info)
        {
            // When the PwdKdf reports PBES2, its PRF, cipher, a freshly generated IV and its
            // iteration count are used. Otherwise the key is encrypted with PKCS #12 SHA-1
            // three-key triple DES, and the same salt and iteration count still apply.
            return password.IsPbe2()
                ? CreateEncryptedPrivateKeyInfo_Pbes2(
                    PkcsObjectIdentifiers.IdPbeS2, password.Pbe.PrfDerId(), password.Pbe.EncDerId(),
                    password.Pbe.GenerateIv(),
                    passPhrase, salt, password.Pbe.IterationCount(),
                    p8Info)
                : EncryptedPrivateKeyInfoFactory.CreateEncryptedPrivateKeyInfo(
                    PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc.Id,
                    passPhrase, salt, password.Pbe.IterationCount(), p8Info);
        }

        private static PrivateKeyInfo CreatePrivateKeyInfo_Pbes2(
            Char[] passPhrase,
            EncryptedPrivateKeyInfo ep8Info)
        {
            // All decryption parameters come from the encrypted structure itself, not from the
            // PwdKdf.
            var pbeS2Parameters = PbeS2Parameters.GetInstance(ep8Info.EncryptionAlgorithm.Parameters.ToAsn1Object());
            var cipher = GetPbe2EncryptionDecryptionCipher(false, pbeS2Parameters, passPhrase);
            // Throws InvalidCipherTextException when the padding check fails, which
            // DecryptPrivateKey reports as a wrong password.
            var keyBytes = cipher.DoFinal(ep8Info.GetEncryptedData());
            return PrivateKeyInfo.GetInstance(keyBytes);
        }

        private static PrivateKeyInfo CreatePrivateKeyInfo(
            Char[] passPhrase,
            PwdKdf password,
            EncryptedPrivateKeyInfo ep8Info)
        {
            // The branch is chosen from the encrypted key info, so it matches whichever scheme
            // encrypted it.
            return password.IsPbe2(ep8Info)
                ? CreatePrivateKeyInfo_Pbes2(passPhrase, ep8Info)
                : PrivateKeyInfoFactory.CreatePrivateKeyInfo(passPhrase, ep8Info);
        }

        /// <summary>
        /// Same pin, copy and wipe sequence as PasswordMatchesPolicy, but the secret is whatever
        /// PwdOrKdf() returns, and the result is a PKCS #8 encrypted key.
        /// </summary>
        public static EncryptedPrivateKeyInfo EncryptPrivateKey(
            AsymmetricKeyParameter privateKey,
            PwdKdf password,
            Byte[] salt)
        {
            // PwdOrKdf() is called here for the length and again for the BSTR copy; the copy loop
            // trusts this first length.
            var length = password.PwdOrKdf().Length;
            var insecurePassword = new String('\0', length).ToCharArray();
            var gch = new GCHandle();
            EncryptedPrivateKeyInfo ep8Info = null;
            RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(delegate
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                }
                finally
                {
                    gch = GCHandle.Alloc(insecurePassword, GCHandleType.Pinned);
                }
                unsafe
                {
                    var passwordPtr = IntPtr.Zero;
                    RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(delegate
                    {
                        RuntimeHelpers.PrepareConstrainedRegions();
                        try
                        {
                        }
                        finally
                        {
                            passwordPtr = Marshal.SecureStringToBSTR(password.PwdOrKdf());
                        }
                        var bstr = (char*)passwordPtr;
                        var target = (char*)gch.AddrOfPinnedObject();
                        for (var i = 0; i < length; i++)
                        {
                            target[i] = bstr[i];
                        }
                    }, delegate(object o, Boolean b)
                    {
                        if (passwordPtr != IntPtr.Zero)
                        {
                            Marshal.ZeroFreeBSTR(passwordPtr);
                        }
                    }, null);
                }
                // The private key becomes a PrivateKeyInfo and is encrypted while the plaintext
                // buffer is still pinned, before cleanup zeroes it.
                ep8Info = CreateEncryptedPrivateKeyInfo(insecurePassword, salt, password,
                    PrivateKeyInfoFactory.CreatePrivateKeyInfo(privateKey));
            }, delegate(object o, Boolean b)
            {
                if (gch.IsAllocated)
                {
                    unsafe
                    {
                        var fill = (char*)gch.AddrOfPinnedObject();
                        var i = 0;
                        while (i < length)
                        {
                            fill[i] = '\0';
                            i++;
                        }
                    }
                    gch.Free();
                }
            }, null);
            return ep8Info;
        }

        public static AsymmetricKeyParameter DecryptPrivateKey(
            EncryptedPrivateKeyInfo protectedPrivateKey,
            PwdKdf password)
        {
            // The encrypted key is passed to PwdOrKdf, so the secret chosen can depend on how that
            // key was protected.
            var length = password.PwdOrKdf(protectedPrivateKey).Length;
            var insecurePassword = new String('\0', length).ToCharArray();
            var gch = new GCHandle();
            AsymmetricKeyParameter privateKey = null;
            RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(delegate
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                }
                finally
                {
                    gch = GCHandle.Alloc(insecurePassword, GCHandleType.Pinned);
                }
                unsafe
                {
                    var passwordPtr = IntPtr.Zero;
                    RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(delegate
                    {
                        RuntimeHelpers.PrepareConstrainedRegions();
                        try
                        {
                        }
                        finally
                        {
                            // Must yield the same secret as the length call above, or the copy
                            // reads a BSTR of a different size.
                            passwordPtr = Marshal.SecureStringToBSTR(password.PwdOrKdf(protectedPrivateKey));
                        }
                        var bstr = (char*)passwordPtr;
                        var target = (char*)gch.AddrOfPinnedObject();
                        for (var i = 0; i < length; i++)
                        {
                            target[i] = bstr[i];
                        }
                    }, delegate(object o, Boolean b)
                    {
                        if (passwordPtr != IntPtr.Zero)
                        {
                            Marshal.ZeroFreeBSTR(passwordPtr);
                        }
                    }, null);
                }
                PrivateKeyInfo key;
                try
                {
                    key = CreatePrivateKeyInfo(insecurePassword, password, protectedPrivateKey);
                }
                catch (InvalidCipherTextException ex)
                {
                    // A failed padding check becomes IncorrectPasswordException with an empty
                    // message and the cipher error as inner exception. Other exceptions pass
                    // through unchanged, and cleanup still runs either way.
                    throw new IncorrectPasswordException(String.Empty, ex);
                }
                // Converts the decrypted PKCS #8 structure into a BouncyCastle key parameter.
                privateKey = PrivateKeyFactory.CreateKey(key);
            }, delegate(object o, Boolean b)
            {
                if (gch.IsAllocated)
                {
                    unsafe
                    {
                        var fill = (char*)gch.AddrOfPinnedObject();
                        var i = 0;
                        while (i < length)
                        {
                            fill[i] = '\0';
                            i++;
                        }
                    }
                    gch.Free();
                }
            }, null);
            return privateKey;
        }

        private static Char[] Pbkdf2PassPhrase(Char[] passPhrase, Byte[] salt, Int32 iterationCount,
            Int32 octetLength, DerObjectIdentifier hmacOid)
        {
            // A null hmacOid means HMAC-SHA256 is used as the PRF.
            var pbkdf2 =
                new Pkcs5S2ParametersGenerator(Util.PrfDigest(hmacOid ?? PkcsObjectIdentifiers.IdHmacWithSha256));
            pbkdf2.Init
                (PbeParametersGenerator.Pkcs5PasswordToBytes(passPhrase), salt,
                    iterationCount);
            // octetLength is given in bytes and the generator takes bits, so 32 octets requests
            // 256 bits.
            var newPassInBytes = ((KeyParameter) pbkdf2.GenerateDerivedMacParameters(octetLength*8)).GetKey();
            // Sized for padded Base64 output, ceil(n/3)*4 chars: 32 bytes gives 11 groups, so 44
            // chars.
            var newPassEncoded =
                new Char[(int) (Math.Ceiling(newPassInBytes.Length/(double) 3)*4)];
            // Base64 keeps the derived secret within printable ASCII, so it can be carried as
            // characters.
            Convert.ToBase64CharArray(newPassInBytes, 0, newPassInBytes.Length, newPassEncoded, 0);
            // Wipes the raw derived bytes once they have been encoded.
            Array.Clear(newPassInBytes, 0, newPassInBytes.Length);
            return newPassEncoded;
        }

        /// <summary>
        /// Derives a new secret from the password with PBKDF2 and returns it Base64-encoded in a
        /// new SecureString. The plaintext input is wiped by the usual pinned-buffer cleanup.
        /// </summary>
        public static SecureString Pbkdf2PassPhrase(
            SecureString password, 
            Byte[] salt, 
            Int32 iterationCount,
            Int32 octetLength, 
            DerObjectIdentifier hmacOid)
        {
            var length = password.Length;
            var insecurePassword = new String('\0', length).ToCharArray();
            var gch = new GCHandle();
            // Starts as the input and is replaced only when the derivation returns an array.
            var newPassword = password;
            RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(delegate
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                }
                finally
                {
                    gch = GCHandle.Alloc(insecurePassword, GCHandleType.Pinned);
                }
                unsafe
                {
                    var passwordPtr = IntPtr.Zero;
                    RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(delegate
                    {
                        RuntimeHelpers.PrepareConstrainedRegions();
                        try
                        {
                        }
                        finally
                        {
                            passwordPtr = Marshal.SecureStringToBSTR(password);
                        }
                        var bstr = (char*)passwordPtr;
                        var target = (char*)gch.AddrOfPinnedObject();
                        for (var i = 0; i < length; i++)
                        {
                            target[i] = bstr[i];
                        }
                    }, delegate(object o, Boolean b)
                    {
                        if (passwordPtr != IntPtr.Zero)
                        {
                            Marshal.ZeroFreeBSTR(passwordPtr);
                        }
                    }, null);
                }
                var transcodedpass = Pbkdf2PassPhrase(insecurePassword, salt, iterationCount, octetLength, hmacOid);
                if (transcodedpass != null)
                {
                    // Builds the result one char at a time, so no managed string of the derived
                    // secret is created.
                    newPassword = new SecureString();
                    foreach (var c in transcodedpass)
                    {
                        newPassword.AppendChar(c);
                    }
                    // Zeroes the Base64 chars once they are in the SecureString.
                    Array.Clear(transcodedpass, 0, transcodedpass.Length);
                }
            }, delegate(object o, Boolean b)
            {
                if (gch.IsAllocated)
                {
                    unsafe
                    {
                        var fill = (char*)gch.AddrOfPinnedObject();
                        var i = 0;
                        while (i < length)
                        {
                            fill[i] = '\0';
                            i++;
                        }
                    }
                    gch.Free();
                }
            }, null);
            return newPassword;
        }

        /// <summary>
        /// Wraps PbeUtilities.GenerateCipherParameters so the password is exposed only in the
        /// pinned, wiped buffer.
        /// </summary>
        public static ICipherParameters GenerateCipherParameters(
            DerObjectIdentifier algorithmOid,
            SecureString password,
            Boolean wrongPkcs12Zero,
            Asn1Encodable pbeParameters)
        {
            var length = password.Length;
            var insecurePassword = new String('\0', length).ToCharArray();
            var gch = new GCHandle();
            ICipherParameters cipherParameters = null;
            RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(delegate
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                }
                finally
                {
                    gch = GCHandle.Alloc(insecurePassword, GCHandleType.Pinned);
                }
                unsafe
                {
                    var passwordPtr = IntPtr.Zero;
                    RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(delegate
                    {
                        RuntimeHelpers.PrepareConstrainedRegions();
                        try
                        {
                        }
                        finally
                        {
                            passwordPtr = Marshal.SecureStringToBSTR(password);
                        }
                        var bstr = (char*)passwordPtr;
                        var target = (char*)gch.AddrOfPinnedObject();
                        for (var i = 0; i < length; i++)
                        {
                            target[i] = bstr[i];
                        }
                    }, delegate(object o, Boolean b)
                    {
                        if (passwordPtr != IntPtr.Zero)
                        {
                            Marshal.ZeroFreeBSTR(passwordPtr);
                        }
                    }, null);
                }
                // The algorithm OID, the wrongPkcs12Zero flag and the PBE parameters pass through
                // unchanged; only the password is converted from SecureString to chars.
                cipherParameters = PbeUtilities.GenerateCipherParameters(algorithmOid, insecurePassword,
                    wrongPkcs12Zero, pbeParameters);
            }, delegate(object o, Boolean b)
            {
                if (gch.IsAllocated)
                {
                    unsafe
                    {
                        var fill = (char*)gch.AddrOfPinnedObject();
                        var i = 0;
                        while (i < length)
                        {
                            fill[i] = '\0';
                            i++;
                        }
                    }
                    gch.Free();
                }
            }, null);
            return cipherParameters;
        }
    }
}
