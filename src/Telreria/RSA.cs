using System.Security.Cryptography;
using System.Text;

namespace Telreria
{
    /// <summary>
    /// An RSA key pair held as PEM text. EncryptS takes text of any length: a random passphrase is
    /// encrypted with the public key (OAEP SHA-256) and the text with CryptoEngine (AES256) under
    /// that passphrase. The result is "base64(encrypted passphrase):CryptoEngine ciphertext".
    /// </summary>
    public class RSA
    {
        private readonly System.Security.Cryptography.RSA key = System.Security.Cryptography.RSA.Create();

        public void CreateKey(int bits)
        {
            key.KeySize = bits;
        }

        public string PublicKey
        {
            get { return key.ExportRSAPublicKeyPem(); }
            set { key.ImportFromPem(value); }
        }

        public string PrivateKey
        {
            get { return key.ExportRSAPrivateKeyPem(); }
            set { key.ImportFromPem(value); }
        }

        public string EncryptS(string input)
        {
            string passphrase = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            byte[] encryptedPassphrase = key.Encrypt(Encoding.UTF8.GetBytes(passphrase), RSAEncryptionPadding.OaepSHA256);
            return Convert.ToBase64String(encryptedPassphrase) + ":" + CryptoEngine.Encrypt(input, passphrase, CryptoEngine.CryptoAlg.AES256);
        }
    }
}
