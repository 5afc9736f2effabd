/*
 * Tests file upload, deletion and download through the FilesHost shared by the collection, plus a
 * direct check of UtilsFile.CopyFileAsync. Part builds one chunk of a chunked upload as multipart
 * form data carrying the qq-prefixed fields. The upload test sends a 70000-byte file in two
 * chunks, compares the joined file on disk, and then deletes it through the controller. The
 * download test writes a report file for the signed-in user and fetches it back. The not-found
 * test covers an unknown file id and a download made with no session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace web_core.Tests.Files
{
    [Collection(FilesHost.COLLECTION)]
    public class FileControllerTests
    {
        private readonly FilesHost m_factory;

        public FileControllerTests(FilesHost factory)
        {
            m_factory = factory;
        }

        /// <summary>
        /// offset is the byte position of this chunk within the whole file. index runs from 0 to
        /// total minus 1.
        /// </summary>
        private static MultipartFormDataContent Part(byte[] bytes, string name, string uuid, int index, int total, int offset)
        {
            return new MultipartFormDataContent
            {
                { new ByteArrayContent(bytes), "qqfile", name },
                { new StringContent(name), "qqfilename" },
                { new StringContent(uuid), "qquuid" },
                { new StringContent(index.ToString()), "qqpartindex" },
                { new StringContent(total.ToString()), "qqtotalparts" },
                { new StringContent(offset.ToString()), "qqpartbyteoffset" }
            };
        }

        [Fact]
        public async Task ChunkedUploadLandsInTheUploadFolderAndIsDeleted()
        {
            var (client, _) = await m_factory.SignInAsync();
            var bytes = new byte[70000];
            // A fixed seed produces the same bytes on every run.
            new Random(1).NextBytes(bytes);
            var uuid = Guid.NewGuid().ToString("N");

            // The first chunk holds bytes 0 to 39999 at offset 0. The second holds the remaining
            // 30000 bytes at offset 40000.
            var first = JObject.Parse(await (await client.PostAsync("/File/UploadFileFine", Part(bytes[..40000], "data.bin", uuid, 0, 2, 0))).Content.ReadAsStringAsync());
            var last = JObject.Parse(await (await client.PostAsync("/File/UploadFileFine", Part(bytes[40000..], "data.bin", uuid, 1, 2, 40000))).Content.ReadAsStringAsync());

            Assert.True((bool)first["jsract"]);
            Assert.Equal(uuid, (string)last["uuid"]);
            // The joined file is expected under the upload folder, in a subfolder named by the
            // uuid and under the original file name.
            var path = Path.Combine(PathProvider.GetCommonPhysicalToUploads(), uuid, "data.bin");
            Assert.Equal(bytes, await File.ReadAllBytesAsync(path));

            var delete = await client.PostAsync("/File/DeleteTempFiles", new FormUrlEncodedContent(new Dictionary<string, string> { ["files[0][uuid]"] = uuid }));

            Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
            // Deleting removes the uuid's whole folder, not just the file inside it.
            Assert.False(Directory.Exists(Path.GetDirectoryName(path)));
        }

        [Fact]
        public async Task ReportFileIsDownloadedByteForByte()
        {
            var (client, user) = await m_factory.SignInAsync();
            var bytes = new byte[100000];
            new Random(2).NextBytes(bytes);
            var name = Guid.NewGuid().ToString("N") + ".pdf";
            await File.WriteAllBytesAsync(PathProvider.UserRepGenPhysical(user, NullLogger.Instance, name), bytes);

            // Here the client id travels in the query string, next to type=report.
            var response = await client.GetAsync($"/File/Get/{name}?type=report&clientId={user.ClientId}");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
            Assert.Equal(bytes, await response.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task UnknownFileIdAndADownloadWithoutASessionAreNotFound()
        {
            var (client, _) = await m_factory.SignInAsync();

            var response = await client.GetAsync("/File/Get?id=" + Guid.NewGuid().ToString("N"));
            var download = await m_factory.CreateClient().PostAsync("/File/DownLoad", new FormUrlEncodedContent(new Dictionary<string, string> { ["fileName"] = "report.pdf" }));

            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, download.StatusCode);
            // The refused download's body must not contain exception text.
            Assert.DoesNotContain("Exception", await download.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task FileOpenForReadingIsCopied()
        {
            var source = Path.GetTempFileName();
            var target = source + ".copy";
            await File.WriteAllTextAsync(source, "data");
            try
            {
                // The source stays open for reading while it is copied, so the copy has to succeed
                // while another handle on the file is open.
                await using (File.OpenRead(source))
                {
                    await UtilsFile.CopyFileAsync(source, target);
                }

                Assert.Equal("data", await File.ReadAllTextAsync(target));
            }
            finally
            {
                File.Delete(source);
                File.Delete(target);
            }
        }
    }
}
