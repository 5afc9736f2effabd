using System;
using System.Security.Cryptography;
using System.Text;
using Allabex.Core.Configuration;
using Allabex.Core.Exceptions;

namespace Allabex.Core.Security
{
    /// <summary>
    /// Криптографические функции платформы.
    /// </summary>
    public static class CryptoManager
    {
        private const string KEY_SETTING = "CryptoKey";

        /// <summary>
        /// MD5 текста в UTF-8.
        /// </summary>
        public static byte[] ComputeMD5Hash(string text)
        {
            return MD5.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        /// <summary>
        /// Шифрует текст ключом приложения (AES-256, ключ — SHA-256 настройки SystemSettings:Settings:CryptoKey):
        /// base64 от вектора инициализации и шифротекста.
        /// </summary>
        /// <exception cref="SoftException">Ключ приложения не задан.</exception>
        public static string Encrypt(string text)
        {
            using (var aes = CreateAes())
            {
                aes.GenerateIV();
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text ?? string.Empty), aes.IV);
                var result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// Расшифровывает текст, зашифрованный <see cref="Encrypt"/>.
        /// </summary>
        /// <exception cref="SoftException">Ключ приложения не задан или текст зашифрован не им.</exception>
        public static string Decrypt(string cipherText)
        {
            using (var aes = CreateAes())
            {
                try
                {
                    var data = Convert.FromBase64String(cipherText ?? string.Empty);
                    var iv = data.AsSpan(0, aes.BlockSize / 8).ToArray();
                    return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(iv.Length).ToArray(), iv));
                }
                catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
                {
                    throw new SoftException("Текст не расшифровывается ключом приложения.");
                }
            }
        }

        private static Aes CreateAes()
        {
            var secret = CustomSettings.Config?.Settings?[KEY_SETTING];
            if (string.IsNullOrEmpty(secret))
            {
                throw new SoftException("Не задан ключ шифрования приложения (SystemSettings:Settings:" + KEY_SETTING + ").");
            }

            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
            return aes;
        }
    }
}
