using System.Security.Cryptography;
using System.Text;

namespace Allabex.Core.Security
{
    /// <summary>
    /// Криптографические функции платформы.
    /// </summary>
    public static class CryptoManager
    {
        /// <summary>
        /// MD5 текста в UTF-8.
        /// </summary>
        public static byte[] ComputeMD5Hash(string text)
        {
            return MD5.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }
    }
}
