using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Sign
{
    /// <summary>
    /// Document signing through POST /Core/Load, with signatures made here in the browser's crypto module's place.
    /// </summary>
    [Collection(SignCollection.NAME)]
    public class SignTests
    {
        private readonly SignHost m_host;

        public SignTests(SignHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task StartGivesTheDataOfTwoDocumentsForShowingAndSigning()
        {
            var clientId = await m_host.OpenSessionAsync();
            var first = await SignHost.DocumentLinkAsync("DOC_LETTER", "П-1");
            var second = await SignHost.DocumentLinkAsync("DOC_LETTER", "П-2");

            var result = await m_host.LoadAsync(clientId, "/Sign/Start", new { links = new[] { first, second }, objCode = "DOC_LETTER", settings = new { } });

            Assert.Equal("ShowDataForSignAndSign", (string)result["method"]);
            Assert.Equal("/SignPlainDocWithImages/SaveSignaturesToDb", (string)result["next"]);
            var data = (JArray)result["params"]["data"];
            // Start lists texts and files together. Items with IsOD false are the document texts,
            // expected in the order of the links sent.
            var texts = data.Where(item => !(bool)item["IsOD"]).ToList();
            Assert.Equal(new[] { first, second }, texts.Select(item => (int)item["Link"]));
            foreach (var text in texts)
            {
                var stored = (string)await TestDatabase.ScalarAsync("SELECT t_text FROM dbo.sign_document WHERE link = $1", (int)text["Link"]);
                // A text item's Data is the stored t_text as Base64 of its UTF-8 bytes.
                Assert.Equal(stored, Encoding.UTF8.GetString(Convert.FromBase64String((string)text["Data"])));
            }
            // A file item's Data is the path in the storage, not the file's content.
            Assert.Equal(new[] { "sign/letter-1-act.txt", "sign/letter-2-list.txt" }, data.Where(item => (bool)item["IsOD"]).Select(item => (string)item["Data"]));
            Assert.Equal("1.3.6.1.5.5.7.3.4", (string)result["params"]["certFilters"]["FilterOid"]);
        }

        [Fact]
        public async Task SignStoresTheCheckedSignatureOfTheTextAndCommitsTheDocument()
        {
            var clientId = await m_host.OpenSessionAsync();
            var item = await StartTextAsync(clientId, "П-1");
            var text = Convert.FromBase64String((string)item["Data"]);
            // The CMS signature covers exactly the decoded bytes the server sent. A signature over
            // other bytes is refused, as the next test shows.
            item["Signature"] = TestSigner.SignCms(text);

            var result = await SignAsync(clientId, item);

            // No Error together with a SignatureLink means the signature was checked and stored.
            Assert.Null((string)result["Error"]);
            var link = int.Parse((string)result["SignatureLink"]);
            Assert.Equal(TestSigner.Serial, await TestDatabase.ScalarAsync("SELECT cert_serial FROM dbo.sign_signature WHERE link = $1", link));
            Assert.Equal(Encoding.UTF8.GetString(text), await TestDatabase.ScalarAsync("SELECT signed_data FROM dbo.sign_signature WHERE link = $1", link));
            // SignAsync always sends commitdoc = 1, and with it the document is expected to reach
            // this state.
            Assert.Equal("Утверждён", await TestDatabase.ScalarAsync("SELECT d.state FROM dbo.sign_signature s JOIN dbo.sign_document d ON d.link = s.doc_link WHERE s.link = $1", link));
        }

        [Fact]
        public async Task SignRefusesASignatureOfOtherData()
        {
            var clientId = await m_host.OpenSessionAsync();
            var item = await StartTextAsync(clientId, "П-2");
            // The count is taken before signing, so the last assertion shows a refused signature
            // writes no row.
            var count = await TestDatabase.ScalarAsync("SELECT count(*) FROM dbo.sign_signature");
            item["Signature"] = TestSigner.SignCms(Encoding.UTF8.GetBytes("Другой текст"));

            var result = await SignAsync(clientId, item);

            Assert.StartsWith("Подпись неверна", (string)result["Error"]);
            Assert.Null((string)result["SignatureLink"]);
            Assert.Equal(count, await TestDatabase.ScalarAsync("SELECT count(*) FROM dbo.sign_signature"));
        }

        [Fact]
        public async Task AnXmlDocumentIsSignedOnItsSignedInfo()
        {
            var clientId = await m_host.OpenSessionAsync();
            var link = await SignHost.DocumentLinkAsync("DOC_NOTICE", "У-1");
            var start = await m_host.LoadAsync(clientId, "/Sign/Start", new { links = new[] { link }, objCode = "DOC_NOTICE", settings = new { } });
            Assert.Equal("ShowDataForSignAndHash", (string)start["method"]);
            Assert.Equal("/SignXmlDoc/PutHashToSignedInfo", (string)start["next"]);
            var item = (JObject)start["params"]["data"][0];
            // For an XML document, Data holds the text to hash, which equals t_text as stored.
            var transformed = Convert.FromBase64String((string)item["Data"]);
            Assert.Equal(await TestDatabase.ScalarAsync("SELECT t_text FROM dbo.sign_document WHERE link = $1", link), Encoding.UTF8.GetString(transformed));
            // The test plays the crypto module here: it hashes these bytes itself and sends the
            // Base64 SHA-256 as Hash.
            var hash = Convert.ToBase64String(SHA256.HashData(transformed));
            item["Hash"] = hash;
            // With this certificate the server is expected to write an ecdsa-sha256
            // SignatureMethod into SignedInfo, as checked below.
            item["Certificate"] = new JObject { ["pubkeyalgoid"] = "1.2.840.10045.2.1", ["bytesB64"] = TestSigner.CertificateB64 };

            var put = await m_host.LoadAsync(clientId, "/SignXmlDoc/PutHashToSignedInfo", new { data = new[] { item }, objCode = "DOC_NOTICE" });

            Assert.Equal("SignSimple", (string)put["method"]);
            Assert.Equal("/SignXmlDoc/SaveSignaturesToDb", (string)put["next"]);
            var signed = (JObject)put["params"]["data"][0];
            var signedInfo = Encoding.UTF8.GetString(Convert.FromBase64String((string)signed["Data"]));
            // The hash sent is placed verbatim as the DigestValue.
            Assert.Contains("<ds:DigestValue>" + hash + "</ds:DigestValue>", signedInfo);
            Assert.Contains("Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256\"", signedInfo);
            Assert.Equal("Enveloped", (string)signed["SignedInfoType"]);

            // The second step signs the SignedInfo bytes themselves with a plain signature, not a
            // CMS one.
            signed["Signature"] = TestSigner.SignPlain(Convert.FromBase64String((string)signed["Data"]));
            var saved = await m_host.LoadAsync(clientId, "/SignXmlDoc/SaveSignaturesToDb", new { data = new[] { signed }, objCode = "DOC_NOTICE", objParamsForSave = new { } });

            Assert.Null((string)saved[0]["Error"]);
            // For XML, signed_data holds the SignedInfo, not the document text.
            Assert.Equal(signedInfo, await TestDatabase.ScalarAsync("SELECT signed_data FROM dbo.sign_signature WHERE link = $1", int.Parse((string)saved[0]["SignatureLink"])));
        }

        [Fact]
        public async Task AnXmlSignatureOverTheDigestOfOtherContentIsRefused()
        {
            var clientId = await m_host.OpenSessionAsync();
            var link = await SignHost.DocumentLinkAsync("DOC_NOTICE", "У-1");
            var item = (JObject)(await m_host.LoadAsync(clientId, "/Sign/Start", new { links = new[] { link }, objCode = "DOC_NOTICE", settings = new { } }))["params"]["data"][0];
            // This is a digest of other content. PutHashToSignedInfo still builds a SignedInfo,
            // and the signature over it is made correctly, so the refusal comes only at save.
            item["Hash"] = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("<Notice>Другое</Notice>")));
            item["Certificate"] = new JObject { ["pubkeyalgoid"] = "1.2.840.10045.2.1", ["bytesB64"] = TestSigner.CertificateB64 };
            var put = await m_host.LoadAsync(clientId, "/SignXmlDoc/PutHashToSignedInfo", new { data = new[] { item }, objCode = "DOC_NOTICE" });
            var signed = (JObject)put["params"]["data"][0];
            signed["Signature"] = TestSigner.SignPlain(Convert.FromBase64String((string)signed["Data"]));

            var saved = await m_host.LoadAsync(clientId, "/SignXmlDoc/SaveSignaturesToDb", new { data = new[] { signed }, objCode = "DOC_NOTICE", objParamsForSave = new { } });

            Assert.Equal("Подписаны другие данные", (string)saved[0]["Error"]);
            Assert.Null((string)saved[0]["SignatureLink"]);
        }

        [Fact]
        public async Task GetOpenDataGivesTheSigningSettingsOfTheObject()
        {
            var clientId = await m_host.OpenSessionAsync();

            // X_EDSSCHEMA is expected back as schemalink, X_COMMITDOC as commitdoc and
            // X_IMGWITHDOC as @imgWithDoc. links is a comma-separated string here, not an array.
            var settings = await m_host.LoadAsync(clientId, "/Sign/GetOpenData", new
            {
                objCode = "DOC_LETTER",
                links = "1,2",
                objectParameters = new Dictionary<string, string> { ["X_EDSSCHEMA"] = "5", ["X_COMMITDOC"] = "1" },
                objectParametersForGetData = new Dictionary<string, string> { ["X_IMGWITHDOC"] = "0" }
            });

            Assert.Equal("1.3.6.1.5.5.7.3.4", (string)settings["FilterOid"]);
            Assert.Equal("CryptoPro CSP", (string)settings["ParamToOcx"]);
            Assert.Equal("sign_document", (string)settings["SqlTable"]);
            Assert.Equal(458, (int)settings["SecretKeyValidity"]);
            Assert.Equal(1, (int)settings["ObjParamsForSave"]["commitdoc"]);
            Assert.Equal(5, (int)settings["ObjParamsForGetData"]["schemalink"]);
            Assert.Equal(0, (int)settings["ObjParamsForGetData"]["@imgWithDoc"]);
        }

        private async Task<JObject> StartTextAsync(string clientId, string docNum)
        {
            var link = await SignHost.DocumentLinkAsync("DOC_LETTER", docNum);
            var start = await m_host.LoadAsync(clientId, "/Sign/Start", new
            {
                links = new[] { link },
                objCode = "DOC_LETTER",
                settings = new { ObjParamsForGetData = new Dictionary<string, object> { ["@imgWithDoc"] = 0 } }
            });
            // @imgWithDoc = 0 leaves the files out, so Single expects only the text item.
            return (JObject)start["params"]["data"].Single();
        }

        private async Task<JToken> SignAsync(string clientId, JObject item)
        {
            var result = await m_host.LoadAsync(clientId, "/Sign/Sign", new
            {
                settings = new { ObjCode = "DOC_LETTER", ObjParamsForSave = new Dictionary<string, object> { ["commitdoc"] = 1 } },
                data = new[] { item }
            });
            // One item is sent, so exactly one result is expected.
            return result.Single();
        }
    }
}
