/*
 * Wraps AES encryption of text into Base64 strings and back. Both methods use the default key
 * unless given one, use the same IV, and use the platform's default AES mode and padding, so only
 * text from EncryptString decrypts correctly here.
 */
using System.Security.Cryptography;
using System.Text;

namespace CYTEVIO
{
    public class Encrypt
    {
        //secret 是用于加密和解密的密钥，必须是 16、24 或 32 字节

        public static string Secret { get; } = "REPLACE_WITH_32_CHAR_SECRET_KEY_";

        public static string EncryptString(string plainText, string secret = "")
        {
            byte[] iv = new byte[16];

            // An empty or null secret falls back to Secret, so callers can omit the key.
            if (string.IsNullOrEmpty(secret))
            {
                secret = Secret;
            }

            byte[] encrypted;

            using (Aes aes = Aes.Create())
            {
                // Length is counted in UTF-8 bytes, so non-ASCII characters take more than one
                // byte each.
                aes.Key = Encoding.UTF8.GetBytes(secret);
                aes.IV = iv;

                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (var memoryStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                        {
                            streamWriter.Write(plainText);
                        }

                        // Read only after the writer's using block closes the chain and writes the
                        // final padded block; padding rounds up, so 5 bytes of text give 16 bytes
                        // and 16 give 32.
                        encrypted = memoryStream.ToArray();
                    }
                }
            }

            return Convert.ToBase64String(encrypted);
        }

        public static string DecryptString(string cipherText, string secret = "")
        {
            if (string.IsNullOrEmpty(secret))
            {
                secret = Secret;
            }

            byte[] iv = new byte[16];
            // Input that is not valid Base64 throws here, before any decryption.
            byte[] buffer = Convert.FromBase64String(cipherText);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(secret);
                aes.IV = iv;
                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using (var memoryStream = new MemoryStream(buffer))
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader streamReader = new StreamReader(cryptoStream))
                        {
                            return streamReader.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
