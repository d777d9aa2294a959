/*
 * Encrypts and decrypts UTF-8 text with TripleDES in ECB mode with PKCS7 padding, returning
 * Base64, with the key string stretched or cut to 24 characters by MakeKeyTheRightSize. Encrypt
 * and Decrypt derive the key the same way, and KeyCheck proves a key by running the short test
 * string through both.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Telreria
{
    public class CryptoEngineTripleDES
    {
        #region LowLevelCryptoException
        /// <summary>
        /// The key is repeated until it has at least size characters, then cut; e.g. "abcdefghij"
        /// with size 0, so 24, becomes "abcdefghijabcdefghijabcd".
        /// </summary>
        public static string MakeKeyTheRightSize(string key, int size = 0)
        {
            if (key.Length == 0)
                key = "1234567890";
            if (size == 0)
                size = 24;
            string retval = key;
            while (retval.Length < size)
            {
                retval += key;
            }
            return retval.Substring(0, size);
        }
        /// <summary>
        /// Returns false with an empty message when the round trip completes but the text differs,
        /// and with the exception text when a step throws.
        /// </summary>
        public static bool KeyCheck(string _key, out string message)
        {
            message = "";
            try
            {
                string test = Decrypt(Encrypt(CryptoEngine.TestInputShort, _key), _key);
                if (CryptoEngine.TestInputShort == test)
                    return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            return false;
        }
        public static string Encrypt(string input, string _key)
        {
            string key = MakeKeyTheRightSize(_key); 
            byte[] inputBuffer = Encoding.UTF8.GetBytes(input);
            using (TripleDES tripleDES = TripleDES.Create())
            {
                // UTF-8 yields at least one byte per character, so slicing to key.Length leaves
                // exactly 24 bytes, the 192-bit size TripleDES accepts; non-ASCII keys lose their
                // trailing bytes.
                tripleDES.Key = Encoding.UTF8.GetBytes(key)[..key.Length];
                // ECB uses no IV, so the output is the ciphertext alone and Decrypt needs only the
                // key.
                tripleDES.Mode = CipherMode.ECB;
                tripleDES.Padding = PaddingMode.PKCS7;

                byte[] resultArray = tripleDES.CreateEncryptor().TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);
                tripleDES.Clear();
                return System.Convert.ToBase64String(resultArray, 0, resultArray.Length);
            }
        }
        public static string Decrypt(string input, string _key)
        {
            string key = MakeKeyTheRightSize(_key);
            // Malformed Base64 throws FormatException here; a wrong key usually fails the PKCS7
            // padding check below and throws CryptographicException.
            byte[] inputBuffer = Convert.FromBase64String(input);
            using (TripleDES tripleDES = TripleDES.Create())
            {
                tripleDES.Key = Encoding.UTF8.GetBytes(key)[..key.Length];
                tripleDES.Mode = CipherMode.ECB;
                tripleDES.Padding = PaddingMode.PKCS7;

                byte[] resultArray = tripleDES.CreateDecryptor().TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);
                tripleDES.Clear();
                return Encoding.UTF8.GetString(resultArray);
            }
        }
        #endregion
    }
}
