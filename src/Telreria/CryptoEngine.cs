/*
 * Routes key sizing, key checking, encryption and decryption to a per-algorithm engine class
 * chosen by the alg argument. Default is replaced by the mutable static defaultAlg before
 * dispatch, so text encrypted under one default decrypts through Default only while that default
 * still holds. An algorithm no branch handles yields an empty string, or false with "Unknown
 * CryptoAlg" from KeyCheck. The two test strings are plaintexts for round-trip checks such as
 * CryptoEngineTripleDES.KeyCheck.
 */
namespace Telreria
{
    public class CryptoEngine
    {
        /// <summary>
        /// CryptoEngineTripleDES.KeyCheck encrypts and decrypts this to prove a key works.
        /// </summary>
        public static readonly string TestInputShort = "This is a test string";
        public static readonly string TestInputLong = 
                "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. " +
                "Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat. Duis aute irure " +
                "dolor in reprehenderit in voluptate velit esse cillum dolore eu fugiat nulla pariatur. Excepteur sint occaecat cupidatat non " +
                "proident, sunt in culpa qui officia deserunt mollit anim id est laborum."; 
        /// <summary>
        /// Default names no cipher; it means whatever defaultAlg holds at call time.
        /// </summary>
        public enum CryptoAlg { Default, TripleDES, AES256, AESGCM, ChaCha}
        /// <summary>
        /// Changing this changes the cipher for every Default call in the process, including
        /// Decrypt of data written earlier.
        /// </summary>
        public static CryptoAlg defaultAlg = CryptoAlg.AES256;
        #region LowLevelCryptoExceptionWrapper
        /// <summary>
        /// Only TripleDES and AES256 have sizing branches; AESGCM or ChaCha falls through to the
        /// defaultAlg checks, so with defaultAlg at AES256 the AES256 engine sizes the key, and
        /// with any other default the result is "". A size of 0 lets the engine pick its own
        /// length, 24 characters for TripleDES.
        /// </summary>
        public static string MakeKeyTheRightSize(string key, int size = 0, CryptoAlg alg = CryptoAlg.Default)
        {
            if (alg == CryptoAlg.Default)
                alg = defaultAlg;
            if (alg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.MakeKeyTheRightSize(key, size);
            if (alg == CryptoAlg.AES256)
                return CryptoEngineAES256.MakeKeyTheRightSize(key, size);
            if (defaultAlg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.MakeKeyTheRightSize(key, size);
            if (defaultAlg == CryptoAlg.AES256)
                return CryptoEngineAES256.MakeKeyTheRightSize(key, size);
            return "";
        }
        /// <summary>
        /// Unlike MakeKeyTheRightSize, each of the four ciphers has its own branch here.
        /// </summary>
        public static bool KeyCheck(string _key, out string message, CryptoAlg alg = CryptoAlg.Default)
        {
            if (alg == CryptoAlg.Default)
                alg = defaultAlg;
            if (alg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.KeyCheck(_key, out message);
            if (alg == CryptoAlg.AES256)
                return CryptoEngineAES256.KeyCheck(_key, out message);
            if (alg == CryptoAlg.AESGCM)
                return CryptoEngineAesGcm.KeyCheck(_key, out message);
			if (alg == CryptoAlg.ChaCha)
				return CryptoEngineChaCha20Poly1305.KeyCheck(_key, out message);
			if (defaultAlg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.KeyCheck(_key, out message);
            if (defaultAlg == CryptoAlg.AES256)
                return CryptoEngineAES256.KeyCheck(_key, out message);
            if (defaultAlg == CryptoAlg.AESGCM)
                return CryptoEngineAesGcm.KeyCheck(_key, out message);
            if (defaultAlg == CryptoAlg.ChaCha)
                return CryptoEngineChaCha20Poly1305.KeyCheck(_key, out message);
            message = "Unknown CryptoAlg";
            return false;
        }
        /// <summary>
        /// The engine decides the output format; the TripleDES engine returns Base64.
        /// </summary>
        public static string Encrypt(string input, string _key, CryptoAlg alg = CryptoAlg.Default)
        {
            if (alg == CryptoAlg.Default)
                alg = defaultAlg;
            if (alg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.Encrypt(input, _key);
            if (alg == CryptoAlg.AES256)
                return CryptoEngineAES256.Encrypt(input, _key);
            if (alg == CryptoAlg.AESGCM)
                return CryptoEngineAesGcm.Encrypt(input, _key);
			if (alg == CryptoAlg.ChaCha)
				return CryptoEngineChaCha20Poly1305.Encrypt(input, _key);
			if (defaultAlg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.Encrypt(input, _key);
            if (defaultAlg == CryptoAlg.AES256)
                return CryptoEngineAES256.Encrypt(input, _key);
            if (defaultAlg == CryptoAlg.AESGCM)
                return CryptoEngineAesGcm.Encrypt(input, _key);
            if (defaultAlg == CryptoAlg.ChaCha)
                return CryptoEngineChaCha20Poly1305.Encrypt(input, _key);
            return "";
        }
        /// <summary>
        /// Must use the same algorithm, explicit or through defaultAlg, that produced input.
        /// AES-GCM and ChaCha20-Poly1305 get an extra false argument whose effect is set in their
        /// own classes.
        /// </summary>
        public static string Decrypt(string input, string _key, CryptoAlg alg = CryptoAlg.Default)
        {
            if (alg == CryptoAlg.Default)
                alg = defaultAlg;
            if (alg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.Decrypt(input, _key);
            if (alg == CryptoAlg.AES256)
                return CryptoEngineAES256.Decrypt(input, _key);
            if (alg == CryptoAlg.AESGCM)
                return CryptoEngineAesGcm.Decrypt(input, _key, false);
			if (alg == CryptoAlg.ChaCha)
				return CryptoEngineChaCha20Poly1305.Decrypt(input, _key, false);
			if (defaultAlg == CryptoAlg.TripleDES)
                return CryptoEngineTripleDES.Decrypt(input, _key);
            if (defaultAlg == CryptoAlg.AES256)
                return CryptoEngineAES256.Decrypt(input, _key);
            if (defaultAlg == CryptoAlg.AESGCM)
                return CryptoEngineAesGcm.Decrypt(input, _key, false);
            if (defaultAlg == CryptoAlg.ChaCha)
                return CryptoEngineChaCha20Poly1305.Decrypt(input, _key, false);
            return "";
        }
        #endregion
    }
}
