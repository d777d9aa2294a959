/*
 * Encrypts and decrypts strings with AES-GCM, using a key that PBKDF2 derives from a passphrase
 * and a random salt. Encrypt makes the salt, derives the key and calls EncryptBytes, which adds a
 * random nonce and the authentication tag. The result is Header, salt, nonce, tag and ciphertext,
 * Base64-encoded. Decrypt checks the header, rebuilds the key from the stored salt and hands the
 * rest to DecryptBytes. KeyCheck tests a passphrase with a round trip of
 * CryptoEngine.TestInputLong.
 */
using System.Security.Cryptography;
using System.Text;

namespace Telreria;

public class CryptoEngineAesGcm
{
    public static readonly int Iterations = 1000;
    public static readonly HashAlgorithmName HashName = HashAlgorithmName.SHA256;
    public static readonly int KeySize = 32;
    public static readonly int SaltSize = 8;
    public static readonly int NonceSize = 12;
    public static readonly int TagSize = 16;
    public static readonly byte[] Header = Encoding.UTF8.GetBytes("RUFAesG");
    public static readonly int HeaderSaltSize = Header.Length + SaltSize;

    public static bool KeyCheck(string passphrase, out string message)
    {
        {
            message = "";
            try
            {
                return CryptoEngine.TestInputLong == Decrypt(Encrypt(CryptoEngine.TestInputLong, passphrase), passphrase);
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }

            return false;
        }
    }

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

    public static byte[] MakeNonce()
    {
        return GetRandomBytes(NonceSize);
    }

    public static byte[] GetRandomBytes(int size)
    {
        using var rng = RandomNumberGenerator.Create();
        var randomNumber = new byte[size];
        rng.GetBytes(randomNumber);
        return randomNumber;
    }


    public static string Decrypt(string input, string passphrase, bool deb=false)
    {
        var data = Convert.FromBase64String(input);
        if (data.Take(Header.Length).SequenceEqual(Header))
        {
            return Encoding.UTF8.GetString(DecryptBytes(data[HeaderSaltSize..],
                       PassphraseToKey(passphrase, data[Header.Length..HeaderSaltSize])));
        }

        // There is no fallback here, unlike DecryptNew in the CBC engine: input without the 7-byte
        // header throws.
        throw new ArgumentException("Input to AesGcm Decrypt lacks correct header.");
    }

    public static byte[] EncryptBytes(byte[] plaintext, byte[] key)
    {
        using var aesgcm = new AesGcm(key, TagSize);
        var nonce = MakeNonce();
        var tag = new byte[TagSize];
        // GCM adds no padding, so the ciphertext is exactly as long as the plaintext. The tag goes
        // into its own 16-byte buffer.
        var ciphertext = new byte[plaintext.Length];

        aesgcm.Encrypt(nonce, plaintext, ciphertext, tag);

        var offset = 0;
        // The layout is nonce (12) | tag (16) | ciphertext, and DecryptBytes slices at the same
        // fixed offsets. For a 10-byte plaintext the full message from Encrypt is 7 + 8 + 12 + 16
        // + 10 = 53 bytes.
        var all = new byte[nonce.Length + tag.Length + ciphertext.Length];
        nonce.CopyTo(all.AsSpan(offset, nonce.Length));
        offset += nonce.Length;
        tag.CopyTo(all.AsSpan(offset, tag.Length));
        offset += tag.Length;
        ciphertext.CopyTo(all.AsSpan(offset, ciphertext.Length));
        offset += ciphertext.Length;
        return all;
    }

    public static byte[] DecryptBytes(byte[] input, byte[] key)
    {
        using var aesgcm = new AesGcm(key, TagSize);
        var nonce = input[..NonceSize];
        var tag = input[NonceSize..(NonceSize + TagSize)];
        var ciphertext = input[(NonceSize + TagSize)..];

        var plaintext = new byte[ciphertext.Length];

        // Checks the tag before writing any plaintext. A wrong key or a changed byte throws a
        // CryptographicException instead of returning garbage.
        aesgcm.Decrypt(nonce, ciphertext, tag, plaintext);

        return plaintext;
    }

    public static string Encrypt(string input, string passphrase)
    {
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
