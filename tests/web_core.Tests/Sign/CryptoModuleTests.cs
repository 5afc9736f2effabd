/*
 * Checks that the crypto module endpoints report the module's version, file name and size, and
 * that GetFile serves that file as an attachment whose length equals the reported size.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace web_core.Tests.Sign
{
    /// <summary>
    /// The crypto module's version and file from the web root's CryptoModule folder.
    /// </summary>
    [Collection(SignCollection.NAME)]
    public class CryptoModuleTests
    {
        private readonly SignHost m_host;

        public CryptoModuleTests(SignHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task GivesTheModuleVersionAndItsFile()
        {
            var client = m_host.CreateClient();

            var version = JObject.Parse(await client.GetStringAsync("/CryptoModule/GetVersion"));
            var file = await client.GetAsync("/CryptoModule/GetFile");

            Assert.Equal("1.0.0", (string)version["Version"]);
            Assert.Equal("AllabexCryptoModule-setup.txt", (string)version["FileName"]);
            Assert.Equal(HttpStatusCode.OK, file.StatusCode);
            var bytes = await file.Content.ReadAsByteArrayAsync();
            // The reported Size must match the number of bytes actually downloaded.
            Assert.Equal((long)version["Size"], bytes.Length);
            Assert.Equal("attachment", file.Content.Headers.ContentDisposition?.DispositionType);
        }
    }
}
