/*
 * Tests the route import and export controller over HTTP through BpmnHost: export refused by the
 * licence check, import refused without a session, and the status codes of the download endpoint.
 * A round trip calls BPMNExportTaskModel directly, fetches the file from the link in its HtmlBody
 * over HTTP, and feeds the bytes to BPMNImportTaskModel as an upload. Routes saved under the
 * instance's code are deleted in DisposeAsync.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using web_core.Models.BPMN;
using web_core.Tests.Data;
using Xunit;

namespace web_core.Tests.Bpmn
{
    /// <summary>
    /// Route import/export (BPMNEximController): signed in, export and import are refused by the BPMN licence
    /// check; behind it, a route exported by BPMNExportTaskModel downloads through /BPMNExim/DownloadExportFile
    /// and BPMNImportTaskModel saves it again.
    /// </summary>
    [Collection(BpmnCollection.NAME)]
    public class BpmnEximTests : IAsyncLifetime
    {
        private readonly BpmnHost m_host;
        private readonly string m_code = BpmnRoutes.NewCode();

        public BpmnEximTests(BpmnHost host)
        {
            m_host = host;
        }

        public Task InitializeAsync() => Task.CompletedTask;

        public Task DisposeAsync() => BpmnRoutes.DeleteRoutesAsync(m_code);

        [Fact]
        public async Task ExportIsRefusedWithoutALicenceKey()
        {
            var clientId = await m_host.OpenSessionAsync();
            var link = await BpmnRoutes.SaveRouteAsync(m_code);

            // The indexed field names links[0][0] and links[0][1] let form binding build the
            // nested list of links.
            var response = await m_host.PostFormAsync(clientId, "/BPMNExim/ExportRouter", new Dictionary<string, string>
            {
                ["objCode"] = BpmnRoutes.ObjCode, ["links[0][0]"] = BpmnRoutes.ObjCode, ["links[0][1]"] = link.ToString()
            });

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Модуль BPMN не лицензирован: лицензионный ключ не найден.", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ImportWithoutASessionIsRefusedBeforeTheLicenceCheck()
        {
            // A one-byte file is enough, because the request is refused before the file is read.
            var content = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1 }), "file", "route.xml" } };

            var response = await m_host.SendAsync(null, HttpMethod.Post, "/BPMNExim/ImportDict?objCode=" + BpmnRoutes.ObjCode, content);

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // The message concerns the missing session, not the licence, so the session is checked
            // first.
            Assert.Contains("Пользователь не авторизован.", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ExportedRouteDownloadsAndImportsAgain()
        {
            var clientId = await m_host.OpenSessionAsync();
            var user = await m_host.GetSessionAsync(clientId);
            var link = await BpmnRoutes.SaveRouteAsync(m_code);

            var export = await new BPMNExportTaskModel(user, m_host.Services.GetRequiredService<DocumentSettingsAdapter>()).ExportModelAsync(default,
                new BPMNExportTaskModelIdentifier
                {
                    ObjCode = BpmnRoutes.ObjCode, Links = new List<string[]> { new[] { BpmnRoutes.ObjCode, link.ToString() } },
                    Type = BPMNExport.Router, IsSingleFileExport = true
                });
            // Takes the first href in HtmlBody and turns &amp; back into &.
            var url = Regex.Match(export.HtmlBody, "href=\"([^\"]+)\"").Groups[1].Value.Replace("&amp;", "&");
            Assert.StartsWith("http://127.0.0.1/BPMNExim/DownloadExportFile?sessionId=", url);
            Assert.EndsWith("&fileName=" + link + ".xml", url);

            // The host part is stripped so the test client gets a relative path. No clientId is
            // sent, since the session id travels in the query.
            var response = await m_host.SendAsync(null, HttpMethod.Get, url.Substring("http://127.0.0.1".Length));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var bytes = await response.Content.ReadAsByteArrayAsync();

            using (var stream = new MemoryStream(bytes))
            {
                // The downloaded bytes are wrapped as an IFormFile, the form the import model
                // takes.
                var file = new FormFile(stream, 0, bytes.Length, "file", link + ".xml");
                var import = await new BPMNImportTaskModel(user).ImportModelAsync(BPMNExport.Import, new IFormFile[] { file }, BpmnRoutes.ObjCode, default);

                Assert.Equal(0, import.Result);
                var newLink = (int)import.Data.Tables["routes"].Rows[0]["link"];
                Assert.NotEqual(link, newLink);
                var imported = await new BPMNAdapter().LoadRouteAsync(TestDatabase.CreateArguments(), newLink);
                Assert.Equal(m_code, imported.Tables["bpms_router"].Rows[0]["router_code"]);
                Assert.Equal(new[] { "start", "check", "end" }, imported.Tables["bpms_object"].Rows.Cast<System.Data.DataRow>().Select(row => (string)row["obj_code"]));
                Assert.Equal(2, imported.Tables["bpms_object_link"].Rows.Count);
            }
        }

        [Fact]
        public async Task DownloadOfAMissingFileIsNotFound()
        {
            // An unknown session id answers 404.
            var response = await m_host.SendAsync(null, HttpMethod.Get, "/BPMNExim/DownloadExportFile?sessionId=nosuchsession&fileName=route.xml");

            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public async Task DownloadOutsideTheExportFolderIsGone()
        {
            // ".." in both values answers 410 Gone, not 404.
            var response = await m_host.SendAsync(null, HttpMethod.Get, "/BPMNExim/DownloadExportFile?sessionId=..&fileName=..");

            Assert.Equal(HttpStatusCode.Gone, response.StatusCode);
        }
    }
}
