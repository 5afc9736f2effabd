/*
 * Checks signatures made by the client signing module and turns the signer's certificate into a
 * SignatureRecord. VerifyCmsAsync accepts three CMS shapes: content embedded in the signature,
 * detached signature with content passed in, and detached signature whose hash comes from a
 * callback keyed by digest OID. For XML, VerifyXml checks only the signature value over the
 * SignedInfo bytes. VerifyXmlDigest separately checks that DigestValue matches the document, so
 * DataCommon.CheckAsync calls both. Library parse and verify errors are rethrown as
 * SignatureCheckException, so callers catch a single type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Allabex.Core.Security;
using Allabex.Meta.DomainObjects.Adapters.Signature;
using Allabex.WinCrypto.XML;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace web_core.Models.WebSigner
{
    /// <summary>
    /// Подпись не прошла проверку; сообщение — для пользователя.
    /// </summary>
    public class SignatureCheckException : Exception
    {
        /// <summary>
        /// The message is shown to the user; the optional inner exception keeps the library's
        /// original cause.
        /// </summary>
        public SignatureCheckException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Проверка подписей, сделанных модулем подписи клиента (BouncyCastle): CMS (CAdES) на данных или на хэше
    /// файла и значение подписи SignedInfo документа XML.
    /// </summary>
    internal static class SignatureCheck
    {
        /// <summary>
        /// Алгоритмы проверки BouncyCastle по алгоритму подписи XMLDSig.
        /// </summary>
        private static readonly Dictionary<string, string> m_xmlAlgorithms = new Dictionary<string, string>
        {
            ["urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256"] = "GOST3411-2012-256WITHECGOST3410-2012-256",
            ["urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512"] = "GOST3411-2012-512WITHECGOST3410-2012-512",
            ["http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411"] = "GOST3411WITHECGOST3410",
            ["http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"] = "SHA-256WITHRSA",
            ["http://www.w3.org/2000/09/xmldsig#rsa-sha1"] = "SHA-1WITHRSA",
            ["http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256"] = "SHA-256WITHPLAIN-ECDSA"
        };

        /// <summary>
        /// OID алгоритмов хэширования по алгоритму DigestMethod XMLDSig.
        /// </summary>
        private static readonly Dictionary<string, string> m_xmlDigests = new Dictionary<string, string>
        {
            ["urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256"] = HashAlgorithmOids.Gost2012_256,
            ["urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512"] = HashAlgorithmOids.Gost2012_512,
            ["http://www.w3.org/2001/04/xmldsig-more#gostr3411"] = HashAlgorithmOids.Gost94,
            ["http://www.w3.org/2001/04/xmlenc#sha256"] = HashAlgorithmOids.Sha256,
            ["http://www.w3.org/2000/09/xmldsig#sha1"] = HashAlgorithmOids.Sha1
        };

        public static byte[] FromBase64(string value, string what)
        {
            try
            {
                // A null value decodes to an empty array instead of throwing; `what` is the noun
                // inserted into the user message, e.g. "подписи".
                return Convert.FromBase64String(value ?? string.Empty);
            }
            catch (FormatException ex)
            {
                throw new SignatureCheckException($"Неверный формат {what} (ожидается base64)", ex);
            }
        }

        /// <summary>
        /// Проверяет подпись CMS: на данных <paramref name="content"/> или, если их нет, на хэше, который
        /// <paramref name="hashOf"/> даёт по OID алгоритма хэширования подписавшего. Сертификат — из подписи, иначе
        /// <paramref name="certificateB64"/>.
        /// </summary>
        public static async Task<SignatureRecord> VerifyCmsAsync(byte[] signature, byte[] content, Func<string, Task<byte[]>> hashOf, string certificateB64)
        {
            try
            {
                var parsed = new CmsSignedData(signature);
                var signers = parsed.GetSignerInfos().GetSigners();
                // Without this check, a CMS with no SignerInfos would skip the verification loop
                // below and return a null record.
                if (signers.Count == 0)
                {
                    throw new SignatureCheckException("В подписи нет подписавших");
                }

                CmsSignedData cms;
                // The signature carries its own content (attached form).
                if (parsed.SignedContent != null)
                {
                    var inner = ReadContent(parsed.SignedContent);
                    // Content supplied by the caller must equal the embedded content byte for
                    // byte.
                    if (content != null && !inner.SequenceEqual(content))
                    {
                        throw new SignatureCheckException("Подписаны другие данные");
                    }
                    // Precondition: when content is null, hashOf must be non-null wherever it is
                    // called, here and in the detached branch.
                    if (content == null)
                    {
                        foreach (var signer in signers)
                        {
                            // For a file, the embedded content is hashed with each signer's own
                            // digest algorithm and compared with the expected hash; hashOf runs
                            // once per signer here.
                            var expected = await hashOf(signer.DigestAlgOid);
                            if (!HashAlgorithmOids.ComputeHash(signer.DigestAlgOid, inner).SequenceEqual(expected))
                            {
                                throw new SignatureCheckException("Подписаны другие данные");
                            }
                        }
                    }
                    cms = parsed;
                }
                else if (content != null)
                {
                    // Detached signature over known bytes: wrapping the content lets signer
                    // verification hash it itself.
                    cms = new CmsSignedData(new CmsProcessableByteArray(content), signature);
                }
                else
                {
                    // Detached signature with no content: each distinct digest OID is fetched
                    // once. Two signers using the same OID cause one hashOf call.
                    var hashes = new Dictionary<string, byte[]>();
                    foreach (var oid in signers.Select(signer => signer.DigestAlgOid).Distinct())
                    {
                        hashes[oid] = await hashOf(oid);
                    }
                    // This constructor takes precomputed digests keyed by OID, so verification
                    // compares against these instead of hashing content.
                    cms = new CmsSignedData(hashes, signature);
                }

                SignatureRecord record = null;
                var certificates = cms.GetCertificates();
                foreach (var signer in cms.GetSignerInfos().GetSigners())
                {
                    // A certificate embedded in the CMS and matching the SignerID is preferred.
                    // Otherwise the client-supplied certificate is used, and ReadCertificate
                    // throws if there is none.
                    var certificate = certificates.EnumerateMatches(signer.SignerID).FirstOrDefault() ?? ReadCertificate(certificateB64);
                    // One failing signer fails the whole signature.
                    if (!signer.Verify(certificate))
                    {
                        throw new SignatureCheckException("Подпись неверна");
                    }
                    // The record comes from the first signer's certificate; later signers are
                    // verified but not recorded.
                    record ??= CreateRecord(certificate);
                }

                return record;
            }
            catch (Exception ex) when (ex is CmsException || ex is SecurityUtilityException || ex is IOException || ex is ArgumentException
                                       || ex is Org.BouncyCastle.Security.Certificates.CertificateException)
            {
                // SignatureCheckException thrown inside the try is not in the filter, so it passes
                // through unchanged.
                throw new SignatureCheckException("Подпись неверна: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Проверяет значение подписи канонической формы SignedInfo сертификатом <paramref name="certificateB64"/>
        /// по алгоритму SignatureMethod. Подпись ГОСТ принимается и в порядке байтов CryptoAPI (обратном).
        /// </summary>
        public static SignatureRecord VerifyXml(byte[] signature, byte[] signedInfo, string certificateB64)
        {
            // The certificate is read first, so a missing certificate is reported before any
            // SignedInfo problem.
            var certificate = ReadCertificate(certificateB64);
            string method;
            try
            {
                // SignedInfo is decoded as UTF-8; only its SignatureMethod is used here.
                method = new SignedInfo(System.Text.Encoding.UTF8.GetString(signedInfo), null, true).SignatureMethod;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is System.Xml.XmlException)
            {
                throw new SignatureCheckException("Неверный SignedInfo: " + ex.Message, ex);
            }

            // The map turns the XMLDSig URI into a BouncyCastle signer name, and an unmapped or
            // absent method is rejected.
            if (method == null || !m_xmlAlgorithms.TryGetValue(method, out var algorithm))
            {
                throw new SignatureCheckException($"Неизвестный алгоритм подписи {method}");
            }

            try
            {
                // The signature bytes are tried as given first. Only GOST algorithms get a second
                // try with the bytes reversed, and only if the first try fails; RSA and ECDSA are
                // never retried.
                var verified = Verify(algorithm, certificate, signedInfo, signature)
                               || (algorithm.Contains("GOST") && Verify(algorithm, certificate, signedInfo, signature.Reverse().ToArray()));
                if (!verified)
                {
                    throw new SignatureCheckException("Подпись неверна");
                }
            }
            catch (Exception ex) when (ex is SecurityUtilityException || ex is ArgumentException || ex is InvalidOperationException)
            {
                throw new SignatureCheckException("Подпись неверна: " + ex.Message, ex);
            }

            // The record holds certificate data only; the caller fills in the signed data, type
            // and hash.
            return CreateRecord(certificate);
        }

        /// <summary>
        /// Проверяет, что DigestValue первой ссылки SignedInfo — хэш (по её DigestMethod) документа
        /// <paramref name="document"/> после преобразований этой ссылки.
        /// </summary>
        public static void VerifyXmlDigest(byte[] signedInfo, byte[] document)
        {
            try
            {
                var text = System.Text.Encoding.UTF8.GetString(signedInfo);
                // SignedInfo is parsed again because VerifyXml does not check the digest.
                var info = new SignedInfo(text, null, true);
                if (info.DigestMethod == null || !m_xmlDigests.TryGetValue(info.DigestMethod, out var oid))
                {
                    throw new SignatureCheckException($"Неизвестный алгоритм хэширования {info.DigestMethod}");
                }

                using (var input = new MemoryStream(document))
                using (var output = new MemoryStream())
                {
                    // The reference's transforms from the SignedInfo text are applied to the
                    // document bytes, producing the bytes that were actually hashed.
                    SignedInfo.TransformData(text, input, output);
                    // A malformed DigestValue throws SignatureCheckException from FromBase64. That
                    // type is outside the catch filter, so it surfaces as "Неверный формат хэша".
                    if (!HashAlgorithmOids.ComputeHash(oid, output.ToArray()).SequenceEqual(FromBase64(info.HashValueB64, "хэша")))
                    {
                        throw new SignatureCheckException("Подписаны другие данные");
                    }
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is System.Xml.XmlException || ex is NotSupportedException || ex is InvalidOperationException)
            {
                throw new SignatureCheckException("Неверный SignedInfo: " + ex.Message, ex);
            }
        }

        private static bool Verify(string algorithm, X509Certificate certificate, byte[] data, byte[] signature)
        {
            var signer = SignerUtilities.GetSigner(algorithm);
            // false puts the signer in verification mode with the certificate's public key.
            signer.Init(false, certificate.GetPublicKey());
            // All data is fed in one block; the signer hashes it per the algorithm name.
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        private static X509Certificate ReadCertificate(string certificateB64)
        {
            if (string.IsNullOrEmpty(certificateB64))
            {
                throw new SignatureCheckException("Нет сертификата подписавшего");
            }

            // Bad base64 fails in FromBase64 with its own message before parsing starts.
            var certificate = new X509CertificateParser().ReadCertificate(FromBase64(certificateB64, "сертификата"));
            // A null result from the parser gives the same error as an absent certificate.
            return certificate ?? throw new SignatureCheckException("Нет сертификата подписавшего");
        }

        private static byte[] ReadContent(CmsProcessable content)
        {
            // The embedded content is written to memory so it can be compared and hashed as a byte
            // array.
            using (var stream = new MemoryStream())
            {
                content.Write(stream);
                return stream.ToArray();
            }
        }

        private static SignatureRecord CreateRecord(X509Certificate certificate)
        {
            // The serial is uppercase hex without leading zeros; for example, serial 255 gives
            // "FF".
            return new SignatureRecord
            {
                CertSerial = certificate.SerialNumber.ToString(16).ToUpperInvariant(),
                CertSubject = certificate.SubjectDN.ToString(),
                CertIssuer = certificate.IssuerDN.ToString(),
                NotBefore = certificate.NotBefore,
                NotAfter = certificate.NotAfter
            };
        }
    }
}
