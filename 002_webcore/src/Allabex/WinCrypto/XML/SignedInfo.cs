using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Allabex.WinCrypto.XML
{
    /// <summary>
    /// Вид подписи документа XML по её SignedInfo: подпись внутри подписанного элемента (enveloped) или отдельно от него.
    /// </summary>
    public enum SignedInfoType
    {
        Enveloped = 1,
        Detached = 2
    }

    /// <summary>
    /// SignedInfo подписи XMLDSig: шаблон из базы, алгоритмы по открытому ключу подписывающего, хэш подписываемого
    /// элемента и каноническая форма, на которую ставится подпись. Сама подпись делается на клиенте.
    /// </summary>
    public class SignedInfo
    {
        public const string XmlDsigNamespace = "http://www.w3.org/2000/09/xmldsig#";

        private const string EnvelopedTransform = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";

        /// <summary>
        /// Алгоритмы подписи и хэширования XMLDSig по OID алгоритма открытого ключа.
        /// </summary>
        private static readonly Dictionary<string, (string Signature, string Digest)> m_algorithms = new Dictionary<string, (string, string)>
        {
            ["1.2.643.7.1.1.1.1"] = ("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256",
                "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256"),
            ["1.2.643.7.1.1.1.2"] = ("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512",
                "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512"),
            ["1.2.643.2.2.19"] = ("http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411",
                "http://www.w3.org/2001/04/xmldsig-more#gostr3411"),
            ["1.2.840.113549.1.1.1"] = ("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", "http://www.w3.org/2001/04/xmlenc#sha256"),
            ["1.2.840.10045.2.1"] = ("http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256", "http://www.w3.org/2001/04/xmlenc#sha256")
        };

        private readonly XmlDocument m_document;
        private readonly XmlNamespaceManager m_namespaces;

        /// <summary>
        /// SignedInfo из текста шаблона.
        /// </summary>
        /// <param name="signedInfo">XML элемента ds:SignedInfo.</param>
        /// <param name="pubkeyAlgOid">OID алгоритма открытого ключа сертификата подписывающего.</param>
        /// <param name="keepAlgorithms">true — оставить алгоритмы шаблона; false — задать их по <paramref name="pubkeyAlgOid"/>.</param>
        /// <exception cref="ArgumentException">Текст — не ds:SignedInfo, или алгоритм ключа неизвестен.</exception>
        public SignedInfo(string signedInfo, string pubkeyAlgOid, bool keepAlgorithms)
        {
            m_document = LoadSignedInfo(signedInfo);
            m_namespaces = CreateNamespaces(m_document);

            if (!keepAlgorithms)
            {
                if (pubkeyAlgOid == null || !m_algorithms.TryGetValue(pubkeyAlgOid.Trim(), out var algorithms))
                {
                    throw new ArgumentException($"Неизвестный алгоритм открытого ключа {pubkeyAlgOid}.", nameof(pubkeyAlgOid));
                }

                GetOrAddElement(m_document.DocumentElement, "SignatureMethod").SetAttribute("Algorithm", algorithms.Signature);
                foreach (XmlElement reference in References)
                {
                    GetOrAddElement(reference, "DigestMethod").SetAttribute("Algorithm", algorithms.Digest);
                }
            }
        }

        /// <summary>
        /// Хэш подписываемого элемента (DigestValue первой ссылки), base64.
        /// </summary>
        public string HashValueB64
        {
            get => FirstReference.SelectSingleNode("ds:DigestValue", m_namespaces)?.InnerText;
            set => GetOrAddElement(FirstReference, "DigestValue").InnerText = value ?? string.Empty;
        }

        /// <summary>
        /// Алгоритм подписи (SignatureMethod).
        /// </summary>
        public string SignatureMethod => (m_document.DocumentElement.SelectSingleNode("ds:SignatureMethod", m_namespaces) as XmlElement)?.GetAttribute("Algorithm");

        /// <summary>
        /// Алгоритм хэширования первой ссылки (DigestMethod).
        /// </summary>
        public string DigestMethod => (FirstReference.SelectSingleNode("ds:DigestMethod", m_namespaces) as XmlElement)?.GetAttribute("Algorithm");

        /// <summary>
        /// Вид подписи для записи в базу: enveloped, если первая ссылка снимает подпись с подписанного элемента.
        /// </summary>
        public SignedInfoType TypeForDB => GetTransforms(FirstReference).Contains(EnvelopedTransform)
            ? SignedInfoType.Enveloped
            : SignedInfoType.Detached;

        /// <summary>
        /// Каноническая форма SignedInfo (по его CanonicalizationMethod), на которую ставится подпись.
        /// </summary>
        public string GetString()
        {
            var method = (m_document.DocumentElement.SelectSingleNode("ds:CanonicalizationMethod", m_namespaces) as XmlElement)?.GetAttribute("Algorithm");
            var transform = CreateCanonicalization(string.IsNullOrEmpty(method) ? SignedXml.XmlDsigC14NTransformUrl : method)
                            ?? throw new NotSupportedException($"Канонизация {method} не поддерживается.");
            transform.LoadInput(m_document);
            using (var stream = (Stream)transform.GetOutput(typeof(Stream)))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Применяет к документу <paramref name="input"/> преобразования первой ссылки SignedInfo и пишет в
        /// <paramref name="output"/> октеты, хэш которых подписывается (DigestValue).
        /// </summary>
        /// <exception cref="NotSupportedException">Внешняя ссылка или неизвестное преобразование.</exception>
        public static void TransformData(string signedInfo, Stream input, Stream output)
        {
            var info = LoadSignedInfo(signedInfo);
            var namespaces = CreateNamespaces(info);
            var reference = info.DocumentElement.SelectSingleNode("ds:Reference", namespaces) as XmlElement
                            ?? throw new ArgumentException("В SignedInfo нет ссылки (Reference).", nameof(signedInfo));

            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                document.Load(reader);
            }

            var uri = reference.GetAttribute("URI");
            if (uri.StartsWith("#", StringComparison.Ordinal))
            {
                document = Isolate(FindById(document, uri.Substring(1)));
            }
            else if (uri.Length > 0)
            {
                throw new NotSupportedException($"Внешняя ссылка {uri} не поддерживается.");
            }

            Stream octets = null;
            foreach (var algorithm in GetTransforms(reference))
            {
                if (algorithm == EnvelopedTransform)
                {
                    // The signature being made is not in the data yet, so there is nothing to take out.
                    continue;
                }

                if (octets != null)
                {
                    document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                    document.Load(octets);
                }

                var transform = CreateCanonicalization(algorithm) ?? throw new NotSupportedException($"Преобразование {algorithm} не поддерживается.");
                transform.LoadInput(document);
                octets = (Stream)transform.GetOutput(typeof(Stream));
            }

            if (octets == null)
            {
                // A node-set left at the end is turned into octets by inclusive canonicalization.
                var transform = new XmlDsigC14NTransform();
                transform.LoadInput(document);
                octets = (Stream)transform.GetOutput(typeof(Stream));
            }

            using (octets)
            {
                octets.CopyTo(output);
            }
        }

        private IEnumerable<XmlElement> References => m_document.DocumentElement.SelectNodes("ds:Reference", m_namespaces).Cast<XmlElement>();

        private XmlElement FirstReference => References.FirstOrDefault() ?? throw new InvalidOperationException("В SignedInfo нет ссылки (Reference).");

        private XmlElement GetOrAddElement(XmlElement parent, string localName)
        {
            if (parent.SelectSingleNode("ds:" + localName, m_namespaces) is XmlElement element)
            {
                return element;
            }

            element = m_document.CreateElement(parent.Prefix, localName, XmlDsigNamespace);
            parent.AppendChild(element);
            return element;
        }

        private static List<string> GetTransforms(XmlElement reference)
        {
            return reference.GetElementsByTagName("Transform", XmlDsigNamespace).Cast<XmlElement>().Select(t => t.GetAttribute("Algorithm")).ToList();
        }

        private static Transform CreateCanonicalization(string algorithm)
        {
            switch (algorithm)
            {
                case SignedXml.XmlDsigC14NTransformUrl:
                    return new XmlDsigC14NTransform(false);
                case SignedXml.XmlDsigC14NWithCommentsTransformUrl:
                    return new XmlDsigC14NTransform(true);
                case SignedXml.XmlDsigExcC14NTransformUrl:
                    return new XmlDsigExcC14NTransform(false);
                case SignedXml.XmlDsigExcC14NWithCommentsTransformUrl:
                    return new XmlDsigExcC14NTransform(true);
                default:
                    return null;
            }
        }

        private static XmlDocument LoadSignedInfo(string signedInfo)
        {
            if (string.IsNullOrWhiteSpace(signedInfo))
            {
                throw new ArgumentException("Не задан SignedInfo.", nameof(signedInfo));
            }

            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            document.LoadXml(signedInfo);
            if (document.DocumentElement.LocalName != "SignedInfo" || document.DocumentElement.NamespaceURI != XmlDsigNamespace)
            {
                throw new ArgumentException("Текст не является элементом ds:SignedInfo.", nameof(signedInfo));
            }

            return document;
        }

        private static XmlNamespaceManager CreateNamespaces(XmlDocument document)
        {
            var namespaces = new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("ds", XmlDsigNamespace);
            return namespaces;
        }

        private static XmlElement FindById(XmlDocument document, string id)
        {
            foreach (XmlElement element in document.GetElementsByTagName("*"))
            {
                if (element.GetAttribute("Id") == id || element.GetAttribute("ID") == id || element.GetAttribute("id") == id)
                {
                    return element;
                }
            }

            throw new ArgumentException($"В документе нет элемента с идентификатором {id}.");
        }

        /// <summary>
        /// The referenced element as a document of its own, carrying the namespace declarations in scope from its
        /// ancestors, as canonicalization of the element inside its document would render them.
        /// </summary>
        private static XmlDocument Isolate(XmlElement element)
        {
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            var root = (XmlElement)document.ImportNode(element, true);
            document.AppendChild(root);
            for (var ancestor = element.ParentNode as XmlElement; ancestor != null; ancestor = ancestor.ParentNode as XmlElement)
            {
                foreach (XmlAttribute attribute in ancestor.Attributes)
                {
                    var isDeclaration = attribute.Prefix == "xmlns" || (attribute.Prefix.Length == 0 && attribute.LocalName == "xmlns");
                    if (isDeclaration && !root.HasAttribute(attribute.Name))
                    {
                        var copy = document.CreateAttribute(attribute.Prefix, attribute.LocalName, attribute.NamespaceURI);
                        copy.Value = attribute.Value;
                        root.Attributes.Append(copy);
                    }
                }
            }

            return document;
        }
    }
}
