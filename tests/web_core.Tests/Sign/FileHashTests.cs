/*
 * Tests hashing and signature checks of files attached to sample signing documents. The Storage
 * fixture is created once for the class: it starts FileServicesHost, writes one file with text and
 * one empty file into its "sign" folder, and points the user's NASTR_IMAGES STORAGE_ADDRESS
 * setting at that service. Each test starts signing for a sample DOC_LETTER, takes the item marked
 * IsOD, and posts it to a hash or save endpoint through /Core/Load. When the class is finished,
 * the fixture deletes the setting and stops the service.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;
using web_core.Tests.Files;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Sign
{
    /// <summary>
    /// Hashes of attached files from the file storage (its stand-in, stubs/FileServices) and signatures of files.
    /// </summary>
    [Collection(SignCollection.NAME)]
    public class FileHashTests : IClassFixture<FileHashTests.Storage>
    {
        /// <summary>
        /// The text of letter-1-act.txt, so the tests can compute the expected hash of the file and
        /// sign its exact bytes.
        /// </summary>
        private const string ACT = "Акт сверки расчётов за февраль 2024 г.";

        private readonly SignHost m_host;
        private readonly Storage m_storage;

        public FileHashTests(SignHost host, Storage storage)
        {
            m_host = host;
            m_storage = storage;
        }

        [Fact]
        public async Task DownloadHashGivesTheGostHashOfAStoredFile()
        {
            var clientId = await m_host.OpenSessionAsync();
            var file = await StartFileAsync(clientId, "П-1");

            var result = await m_host.LoadAsync(clientId, "/SignPlainDocWithImages/DownloadHash", new { data = new[] { file }, hashAlgOid = "1.2.643.7.1.1.2.2" });

            // BouncyCastle computes the digest of the UTF-8 bytes of ACT with the same OID, and
            // the hex string is lower-cased to match the server's answer.
            var expected = Convert.ToHexString(DigestUtilities.CalculateDigest("1.2.643.7.1.1.2.2", Encoding.UTF8.GetBytes(ACT))).ToLowerInvariant();
            Assert.Equal(expected, (string)result[0]["Data"]);
            Assert.Equal("letter-1-act.txt", (string)result[0]["File"]);
        }

        [Fact]
        public async Task AnEmptyFileHasNoDataForSigning()
        {
            var clientId = await m_host.OpenSessionAsync();
            // П-2 is the document whose file is the empty one, so there is no data to hash.
            var file = await StartFileAsync(clientId, "П-2");

            var result = await m_host.LoadAsync(clientId, "/Sign/GetDownloadedHash", new { data = new[] { file }, hashAlgOid = "2.16.840.1.101.3.4.2.1" });

            Assert.Equal("Нет данных для подписи", (string)result[0]["Error"]);
        }

        [Fact]
        public async Task AFileSignatureIsCheckedAgainstTheStoredFile()
        {
            var clientId = await m_host.OpenSessionAsync();
            var file = await StartFileAsync(clientId, "П-1");
            var hashed = (JObject)(await m_host.LoadAsync(clientId, "/Sign/GetDownloadedHash", new { data = new[] { file }, hashAlgOid = "2.16.840.1.101.3.4.2.1" }))[0];
            // DeepClone gives two separate items, so changing one does not change the other or
            // hashed.
            var good = (JObject)hashed.DeepClone();
            // Data is overwritten here, yet the next check shows that the stored hash is the one
            // the server gave earlier, not this value.
            good["Data"] = "00000000deadbeef";
            good["Signature"] = TestSigner.SignCms(Encoding.UTF8.GetBytes(ACT));
            var bad = (JObject)hashed.DeepClone();
            // The bad item carries a signature over changed text, so it does not match the stored
            // file, and its result reports "Подпись неверна".
            bad["Signature"] = TestSigner.SignCms(Encoding.UTF8.GetBytes(ACT + " (изменён)"));

            var result = await m_host.LoadAsync(clientId, "/SignPlainDocWithImages/SaveSignaturesToDb", new { data = new[] { good, bad }, objCode = "DOC_LETTER", objParamsForSave = new { } });

            // SignatureLink is a string in the answer, so it is parsed before it is used as the
            // SQL parameter.
            var link = int.Parse((string)result[0]["SignatureLink"]);
            Assert.Equal(hashed["Data"].ToString(), await TestDatabase.ScalarAsync("SELECT hash FROM dbo.sign_signature WHERE link = $1 AND file_link IS NOT NULL", link));
            Assert.StartsWith("Подпись неверна", (string)result[1]["Error"]);
        }

        private async Task<JObject> StartFileAsync(string clientId, string docNum)
        {
            var link = await SignHost.DocumentLinkAsync("DOC_LETTER", docNum);
            var start = await m_host.LoadAsync(clientId, "/Sign/Start", new { links = new[] { link }, objCode = "DOC_LETTER", settings = new { } });
            // Start lists the document's items; Single picks the one item with IsOD true, and
            // fails if there is none or more than one.
            return (JObject)start["params"]["data"].Single(item => (bool)item["IsOD"]);
        }

        /// <summary>
        /// The storage stand-in with the sample documents' files, named as the user's storage while the tests run.
        /// </summary>
        public sealed class Storage : IAsyncLifetime
        {
            /// <summary>
            /// Set in InitializeAsync; DisposeAsync uses it to stop the service.
            /// </summary>
            private FileServicesHost m_services;

            public async Task InitializeAsync()
            {
                m_services = await FileServicesHost.StartAsync();
                // The files go into a "sign" subfolder of the service's storage path, which is
                // created first if it does not exist.
                var folder = Path.Combine(m_services.StandIn.StoragePath, "sign");
                Directory.CreateDirectory(folder);
                await File.WriteAllTextAsync(Path.Combine(folder, "letter-1-act.txt"), ACT);
                await File.WriteAllBytesAsync(Path.Combine(folder, "letter-2-list.txt"), Array.Empty<byte>());
                // This is an upsert, so a row already present for this user, object and setting is
                // overwritten and does not break the unique key.
                await TestDatabase.ScalarAsync(
                    "INSERT INTO dbo.user_nastr (uid, obj_code, sname, value) VALUES (dbo.user_id(current_user::text), 'NASTR_IMAGES', 'STORAGE_ADDRESS', $1) " +
                    "ON CONFLICT (uid, obj_code, sname) DO UPDATE SET value = excluded.value", m_services.Url + "/UploadService");
            }

            public async Task DisposeAsync()
            {
                // The setting row is deleted first and the service is stopped after it.
                await TestDatabase.ScalarAsync("DELETE FROM dbo.user_nastr WHERE uid = dbo.user_id(current_user::text) AND obj_code = 'NASTR_IMAGES'");
                await m_services.DisposeAsync();
            }
        }
    }
}
