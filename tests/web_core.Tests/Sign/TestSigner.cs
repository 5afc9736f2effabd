using System;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace web_core.Tests.Sign
{
    /// <summary>
    /// Signs in the browser's crypto module's place with a test certificate made by
    /// `openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -days 3650
    /// -subj "/CN=web_core test signer/O=web_core tests" -addext extendedKeyUsage=emailProtection`.
    /// </summary>
    internal static class TestSigner
    {
        private const string CertificatePem = @"-----BEGIN CERTIFICATE-----
MIIB2jCCAYCgAwIBAgIUeWmYygGz7NZQfJH6kC1Xs8eAC8UwCgYIKoZIzj0EAwIw
ODEdMBsGA1UEAwwUd2ViX2NvcmUgdGVzdCBzaWduZXIxFzAVBgNVBAoMDndlYl9j
b3JlIHRlc3RzMB4XDTI2MTIxNDEyMDQwM1oXDTM2MTIxMTEyMDQwM1owODEdMBsG
A1UEAwwUd2ViX2NvcmUgdGVzdCBzaWduZXIxFzAVBgNVBAoMDndlYl9jb3JlIHRl
c3RzMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiS2EB1xNWpB/fVQmQ2GqaDcG
IykCgwHlWAYZDzuORzDpYggc8XjMm46gcwFwNGXAGN8PsU9H/a6FaoIUALetmqNo
MGYwHQYDVR0OBBYEFKIxXzot30VSptGuYDsKErqNeh6qMB8GA1UdIwQYMBaAFKIx
Xzot30VSptGuYDsKErqNeh6qMA8GA1UdEwEB/wQFMAMBAf8wEwYDVR0lBAwwCgYI
KwYBBQUHAwQwCgYIKoZIzj0EAwIDSAAwRQIgIwGBZzF3RgHXcF/9D1V0Mrf1Y8RC
Hm+4V1WaVQurL54CIQD97JUgCgCgNu7SMvqCOrnkXnksp9jhLjFioOoo68dIxQ==
-----END CERTIFICATE-----";

        private const string KeyPem = @"-----BEGIN PRIVATE KEY-----
MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgGlvmwaPQjgwtqAwo
bvinpBOBE/xUw1u8KH2h6gOWdauhRANCAASJLYQHXE1akH99VCZDYapoNwYjKQKD
AeVYBhkPO45HMOliCBzxeMybjqBzAXA0ZcAY3w+xT0f9roVqghQAt62a
-----END PRIVATE KEY-----";

        public static readonly X509Certificate Certificate = new X509CertificateParser().ReadCertificate(System.Text.Encoding.ASCII.GetBytes(CertificatePem));

        private static readonly AsymmetricKeyParameter m_key = (AsymmetricKeyParameter)new PemReader(new StringReader(KeyPem)).ReadObject();

        public static string CertificateB64 => Convert.ToBase64String(Certificate.GetEncoded());

        /// <summary>
        /// The certificate's serial as the server stores it (upper-case hex).
        /// </summary>
        public static string Serial => Certificate.SerialNumber.ToString(16).ToUpperInvariant();

        /// <summary>
        /// A detached CMS (CAdES-BES) signature of the data with the certificate included, base64.
        /// </summary>
        public static string SignCms(byte[] data)
        {
            var generator = new CmsSignedDataGenerator();
            generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().Build(new Asn1SignatureFactory("SHA256WITHECDSA", m_key), Certificate));
            generator.AddCertificates(CollectionUtilities.CreateStore(new[] { Certificate }));
            return Convert.ToBase64String(generator.Generate(new CmsProcessableByteArray(data), false).GetEncoded());
        }

        /// <summary>
        /// The XMLDSig signature value (ECDSA r||s) of the data, base64.
        /// </summary>
        public static string SignPlain(byte[] data)
        {
            var signer = SignerUtilities.GetSigner("SHA-256WITHPLAIN-ECDSA");
            signer.Init(true, m_key);
            signer.BlockUpdate(data, 0, data.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        }
    }
}
