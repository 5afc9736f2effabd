using System;
using System.IO;
using Org.BouncyCastle.Security;

namespace Allabex.Core.Security
{
    /// <summary>
    /// Хэширование по OID алгоритма: ГОСТ Р 34.11-2012 (1.2.643.7.1.1.2.2, 1.2.643.7.1.1.2.3),
    /// ГОСТ Р 34.11-94 (1.2.643.2.2.9), SHA-256 (2.16.840.1.101.3.4.2.1), SHA-1 (1.3.14.3.2.26) и другие,
    /// которые знает BouncyCastle.
    /// </summary>
    public static class HashAlgorithmOids
    {
        public const string Gost2012_256 = "1.2.643.7.1.1.2.2";
        public const string Gost2012_512 = "1.2.643.7.1.1.2.3";
        public const string Gost94 = "1.2.643.2.2.9";
        public const string Sha256 = "2.16.840.1.101.3.4.2.1";
        public const string Sha1 = "1.3.14.3.2.26";

        /// <summary>
        /// Хэш потока по алгоритму <paramref name="oid"/>.
        /// </summary>
        /// <exception cref="ArgumentException">Алгоритм не задан или неизвестен.</exception>
        public static byte[] ComputeHash(string oid, Stream input)
        {
            // A null stream is rejected before the algorithm is looked up.
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            var digest = GetDigest(oid);
            // The stream is read in 64 KiB blocks from its current position to the end. It is not
            // rewound first, and it is left open.
            var buffer = new byte[65536];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                digest.BlockUpdate(buffer, 0, read);
            }

            var result = new byte[digest.GetDigestSize()];
            digest.DoFinal(result, 0);
            return result;
        }

        /// <summary>
        /// Хэш данных по алгоритму <paramref name="oid"/>.
        /// </summary>
        public static byte[] ComputeHash(string oid, byte[] data)
        {
            // GetDigest validates the OID here, so an unknown algorithm raises ArgumentException
            // here too. Hashing then goes through the digest's algorithm name.
            return DigestUtilities.CalculateDigest(GetDigest(oid).AlgorithmName, data ?? throw new ArgumentNullException(nameof(data)));
        }

        private static Org.BouncyCastle.Crypto.IDigest GetDigest(string oid)
        {
            if (string.IsNullOrWhiteSpace(oid))
            {
                throw new ArgumentException("Не задан алгоритм хэширования.", nameof(oid));
            }

            try
            {
                // Surrounding whitespace is trimmed. Lookup goes through the BouncyCastle digest
                // registry, which yields a new digest instance on every call.
                return DigestUtilities.GetDigest(oid.Trim());
            }
            catch (SecurityUtilityException ex)
            {
                // The library's lookup failure is rethrown as ArgumentException, so callers handle
                // a single exception type.
                throw new ArgumentException($"Неизвестный алгоритм хэширования {oid}.", nameof(oid), ex);
            }
        }
    }
}
