/*
 * Encrypts and decrypts strings with AES in CBC mode, in two formats. In the older format, Encrypt
 * repeats the passphrase out to 32 characters and uses its UTF-8 bytes as the key, then
 * Base64-encodes the IV followed by the ciphertext. In the newer format, EncryptNew derives the
 * key with PBKDF2 from the passphrase and a random salt, and puts Header and the salt in front so
 * the reader can rebuild the same key. DecryptNew reads both formats and picks one by looking for
 * the header.
 */
using System.Security.Cryptography;
using System.Text;

namespace Telreria;

public class CryptoEngineAES256
{
    /// <summary>
    /// Repeats key until it has at least size characters, then cuts it to exactly size; size 0
    /// means 32. For key "abc" and size 8 the loop builds "abcabcabc" and the slice returns
    /// "abcabcab". An empty key is first swapped for a fixed string, since repeating an empty
    /// string would never make it longer.
    /// </summary>
    public static string MakeKeyTheRightSize(string key, int size = 0)
    {
        if (key.Length == 0)
        {
            key = "1234567890";
        }

        if (size == 0)
        {
            size = 32;
        }

        var cyKey = key;
        while (cyKey.Length < size)
        {
            cyKey += key;
        }

        return cyKey[..size];
    }

    public static bool KeyCheck(string _key, out string message)
    {
        {
            message = "";
            try
            {
                // Returns true only when the round trip through the older Encrypt/Decrypt pair
                // gives back the same text. An exception from either call lands in the catch and
                // its message is handed back.
                if (Decrypt(Encrypt(CryptoEngine.TestInputShort, _key), _key) == CryptoEngine.TestInputShort)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }

            return false;
        }
    }

    /// <summary>
    /// Runs PBKDF2 with SHA-256 for Iterations rounds and returns KeySize (32) bytes. The same
    /// passphrase and salt always give the same key, which is why the salt is stored next to the
    /// ciphertext.
    /// </summary>
    public static byte[] PassphraseToKey(string passphrase, byte[] salt)
    {
        var rfc = new Rfc2898DeriveBytes(passphrase, salt, Iterations, HashName);
        return rfc.GetBytes(KeySize);
    }

    // https://stackoverflow.com/questions/54885681/why-my-encryption-code-works-only-on-console-app
    public static byte[] MakeSalt()
    {
        return GetRandomBytes(SaltSize);
    }

    public static byte[] GetRandomBytes(int size)
    {
        using var rng = RandomNumberGenerator.Create();
        var randomNumber = new byte[size];
        rng.GetBytes(randomNumber);
        return randomNumber;
    }

    public static string DecryptBytesToString(byte[] input, byte[] key)
    {
        return Encoding.UTF8.GetString(DecryptBytes(input, key));
    }

    public static byte[] EncryptBytes(byte[] inputArray, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // Makes a fresh random IV on every call and stores it in front of the ciphertext, so
        // DecryptBytes can read it back.
        aes.GenerateIV();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        var encryptedBytes = aes.CreateEncryptor().TransformFinalBlock(inputArray, 0, inputArray.Length);
        var iv = aes.IV;
        aes.Clear();
        var returnValue = new byte[encryptedBytes.Length + iv.Length];
        iv.CopyTo(returnValue, 0);
        encryptedBytes.CopyTo(returnValue, iv.Length);
        return returnValue;
    }

    public static byte[] DecryptBytes(byte[] inputArray, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // The IV length is the block size in bytes, 128 / 8 = 16, which matches what EncryptBytes
        // wrote. Input shorter than 16 bytes makes this array size negative and throws.
        var ivLength = aes.BlockSize / 8;
        var iv = new byte[ivLength];
        var decrypt = new byte[inputArray.Length - ivLength];
        Array.Copy(inputArray, 0, iv, 0, ivLength);
        Array.Copy(inputArray, ivLength, decrypt, 0, decrypt.Length);
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        var inputBytes =
            aes.CreateDecryptor()
                .TransformFinalBlock(decrypt, 0, decrypt.Length);
        aes.Clear();
        return inputBytes;
    }

    public static string Encrypt(string input, string _key)
    {
        var key = MakeKeyTheRightSize(_key);
        var inputArray = Encoding.UTF8.GetBytes(input);
        using (var aes = Aes.Create())
        {
            // The repeated key has 32 characters and its UTF-8 form has at least that many bytes,
            // so slicing to key.Length always gives a 32-byte AES-256 key.
            aes.Key = Encoding.UTF8.GetBytes(key)[..key.Length];
            aes.GenerateIV();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            var encryptedBytes = aes.CreateEncryptor().TransformFinalBlock(inputArray, 0, inputArray.Length);
            var iv = aes.IV;
            aes.Clear();
            var returnValue = new byte[encryptedBytes.Length + iv.Length];
            iv.CopyTo(returnValue, 0);
            encryptedBytes.CopyTo(returnValue, iv.Length);
            return Convert.ToBase64String(returnValue, 0, returnValue.Length);
        }
    }

    public static string Decrypt(string input, string _key)
    {
        var key = MakeKeyTheRightSize(_key);
        var inputArray = Convert.FromBase64String(input);
        using (var aes = Aes.Create())
        {
            aes.Key = Encoding.UTF8.GetBytes(key)[..key.Length];
            var ivLength = aes.BlockSize / 8;
            var iv = new byte[ivLength];
            var decrypt = new byte[inputArray.Length - ivLength];
            Array.Copy(inputArray, 0, iv, 0, ivLength);
            Array.Copy(inputArray, ivLength, decrypt, 0, decrypt.Length);
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            var inputBytes =
                aes.CreateDecryptor()
                    .TransformFinalBlock(decrypt, 0, decrypt.Length);
            aes.Clear();
            return Encoding.UTF8.GetString(inputBytes);
        }
    }

    public static readonly int Iterations = 1000;
    public static readonly HashAlgorithmName HashName = HashAlgorithmName.SHA256;
    public static readonly int SaltSize = 8;
    public static readonly int KeySize = 32;
    public static readonly int TagSize = 16;
    public static readonly byte[] Header = Encoding.UTF8.GetBytes("RUFAesC");
    public static readonly int HeaderSaltSize = Header.Length + SaltSize;

    public static string DecryptNew(string input, string passphrase, bool deb = false)
    {
        var data = Convert.FromBase64String(input);
        // Data that starts with Header is the newer layout: bytes 0–6 are the header, 7–14 the
        // salt, then the IV and the ciphertext. Anything else is read as the older layout of IV
        // followed by ciphertext.
        if (data.Take(Header.Length).SequenceEqual(Header))
        {
            return DecryptBytesToString(data[HeaderSaltSize..],
                PassphraseToKey(passphrase, data[Header.Length..HeaderSaltSize]));
        }

        // Fall back to ye oldy AES.
        return DecryptBytesToString(data, Encoding.UTF8.GetBytes(MakeKeyTheRightSize(passphrase))[..KeySize]);
    }

    public static string EncryptNew(string input, string passphrase, bool deb = false)
    {
        // The output is Header (7 bytes), salt (8), IV (16) and the PKCS7-padded ciphertext, in
        // that order, then Base64. For a 5-byte input the padding gives one 16-byte block, so 7 +
        // 8 + 16 + 16 = 47 bytes before encoding.
        var salt = MakeSalt();
        var encrypted = EncryptBytes(Encoding.UTF8.GetBytes(input),
            PassphraseToKey(passphrase, salt));
        var offset = 0;
        var all = new byte[Header.Length + salt.Length + encrypted.Length];
        Header.CopyTo(all.AsSpan(offset, Header.Length));
        offset += Header.Length;
        salt.CopyTo(all.AsSpan(offset, salt.Length));
        offset += salt.Length;
        encrypted.CopyTo(all.AsSpan(offset, encrypted.Length));
        offset += encrypted.Length;
        return Convert.ToBase64String(all, Base64FormattingOptions.None);
    }
}
