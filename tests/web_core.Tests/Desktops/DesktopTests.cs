/*
 * Drives the desktop endpoints of the shared DeskHost as a signed-in session and checks the JSON
 * answers. Some tests also set up or inspect rows with direct SQL through
 * TestDatabase.ScalarAsync. Each test opens its own session and uses GUID-based names, so its
 * desktops can be told apart in the user's list. Most tests remove what they created at the end.
 * They use /Desktop/Delete, or a direct DELETE when the session does not own the desktop or only
 * its id is at hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Desktops
{
    /// <summary>
    /// /Desktop and /DesktopGroup through the running program, on the tables of db/20-desktops.sql.
    /// </summary>
    [Collection(DeskCollection.NAME)]
    public class DesktopTests
    {
        private readonly DeskHost m_host;

        public DesktopTests(DeskHost host)
        {
            m_host = host;
        }

        /// <summary>
        /// GET with the clientId header; any status other than 200 fails with the response body as
        /// the message.
        /// </summary>
        private async Task<JToken> GetJsonAsync(string clientId, string path)
        {
            var response = await m_host.SendAsync(clientId, HttpMethod.Get, path);
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JToken.Parse(body);
        }

        /// <summary>
        /// The links of the desktops named so in the user's desktop list.
        /// </summary>
        private async Task<List<string>> FindInListAsync(string clientId, string name)
        {
            var list = await GetJsonAsync(clientId, "/Desktop/GetDesktopList");
            // Only the top-level nodes of the tree are searched, and each match's NodeId is taken
            // as the desktop's link.
            return list["Tree"]["DirectChildren"]["Nodes"]
                .Where(node => (string)node["Data"]["Name"] == name)
                .Select(node => (string)node["Data"]["NodeId"])
                .ToList();
        }

        [Fact]
        public async Task DesktopIsCreatedRenamedExportedImportedAndDeleted()
        {
            var clientId = await m_host.OpenSessionAsync();
            var name = "Стол " + Guid.NewGuid().ToString("N");

            // mode=Service with a name creates the desktop when none has it; the name is escaped
            // because it holds a space and Cyrillic letters.
            var created = await GetJsonAsync(clientId, "/DesktopGroup/GetDesktop?mode=Service&name=" + Uri.EscapeDataString(name));
            Assert.Equal(name, (string)created["Desktop"]["Name"]);
            // Single fails if the name shows up zero times or more than once.
            var link = Assert.Single(await FindInListAsync(clientId, name));

            var renamed = name + " (2)";
            // Rename answers a bare JSON boolean; afterwards the old name must be gone from the
            // list.
            Assert.True((bool)await GetJsonAsync(clientId, $"/Desktop/Rename?links={link}&name={Uri.EscapeDataString(renamed)}"));
            Assert.Empty(await FindInListAsync(clientId, name));

            var export = await m_host.SendAsync(clientId, HttpMethod.Get, $"/Desktop/Export?links={link}");
            // If the answer is not the octet-stream archive, the assert prints its body, which
            // then holds the error.
            Assert.True(export.Content.Headers.ContentType.MediaType == "application/octet-stream", await export.Content.ReadAsStringAsync());
            var zip = await export.Content.ReadAsByteArrayAsync();
            using (var archive = new ZipArchive(new MemoryStream(zip)))
            {
                // The one entry is named link, dot, current name, dot desktop, so link 42 would
                // give "42.<renamed>.desktop".
                Assert.Equal($"{link}.{renamed}.desktop", Assert.Single(archive.Entries).Name);
            }

            // The exported archive is posted back unchanged as form field "file".
            var upload = new MultipartFormDataContent { { new ByteArrayContent(zip), "file", "desktops.zip" } };
            var imported = JToken.Parse(await (await m_host.SendAsync(clientId, HttpMethod.Post, "/DesktopGroup/Import", upload)).Content.ReadAsStringAsync());
            Assert.Equal(renamed, (string)imported["Desktop"]["Name"]);
            var importedLink = (string)imported["Desktop"]["Link"];
            // Import creates a second desktop with a new link and the same name, so the list then
            // holds two entries with that name.
            Assert.NotEqual(link, importedLink);
            Assert.Equal(2, (await FindInListAsync(clientId, renamed)).Count);

            // Both links go in one request as a repeated query key.
            Assert.True((bool)await GetJsonAsync(clientId, $"/Desktop/Delete?links={link}&links={importedLink}"));
            Assert.Empty(await FindInListAsync(clientId, renamed));
        }

        [Fact]
        public async Task LayoutWithTwoWidgetsIsSavedAndReadBack()
        {
            var clientId = await m_host.OpenSessionAsync();
            var name = "Раскладка " + Guid.NewGuid().ToString("N");
            var fields = new List<KeyValuePair<string, string>>();
            // Eight desktop values are sent as changes.Desktop[0] to [7], and string values carry
            // their own single quotes. Index 1 holds the name, and the last value, 1.5, comes back
            // as Ratio.
            var desktop = new[] { "-1", $"'{name}'", "0", "''", "1", "0", $"'{Guid.NewGuid()}'", "1.5" };
            fields.AddRange(desktop.Select((value, i) => new KeyValuePair<string, string>($"changes.Desktop[{i}]", value)));
            // Each widget has nineteen values: widget type 2 at index 4, row and column at 5 and
            // 6, the quoted title at 9 and the parameter JSON last.
            string[] Widget(string title, int row, int column, string parameters) => new[]
            {
                "null", "null", "'UNGROUP_CODE'", "'WIDGET_ACCOUNTS'", "2", row.ToString(), column.ToString(), "300", "200", $"'{title}'", "60",
                "0", "null", "1", "null", "null", "null", "0", parameters
            };
            // Второй is sent first, at row 1 column 0; Первый follows at row 0 column 1.
            var widgets = new[]
            {
                Widget("Второй", 1, 0, "[]"),
                Widget("Первый", 0, 1, "[{\"Name\":\"period\",\"Value\":\"month\"}]")
            };
            for (var w = 0; w < widgets.Length; w++)
            {
                // Posted as changes.Widgets[w][i], so w = 1, i = 9 carries Первый's title.
                fields.AddRange(widgets[w].Select((value, i) => new KeyValuePair<string, string>($"changes.Widgets[{w}][{i}]", value)));
            }

            var saved = await m_host.PostFormAsync(clientId, "/DesktopGroup/SaveChanges", fields);
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            // The new desktop's link is read from Outcome.Link in the save answer.
            var link = (string)JToken.Parse(await saved.Content.ReadAsStringAsync())["Outcome"]["Link"];

            var read = await GetJsonAsync(clientId, "/DesktopGroup/GetDesktop?link=" + link);
            var layout = read["Desktop"]["WidgetPanel"]["Settings"]["Widgets"];
            // The read layout lists Первый before Второй, which matches their rows 0 and 1 rather
            // than the order they were posted.
            Assert.Equal(new[] { "Первый", "Второй" }, layout.Select(widget => (string)widget["Title"]));
            Assert.Equal(2, (int)layout[0]["WidgetType"]);
            // The period parameter survives the round trip as the first entry of Params.
            Assert.Equal("month", (string)layout[0]["Params"][0]["Value"]);
            Assert.Equal(1.5m, (decimal)read["Desktop"]["Ratio"]);

            Assert.True((bool)await GetJsonAsync(clientId, $"/Desktop/Delete?links={link}"));
        }

        [Fact]
        public async Task OnlyTheOwnerChangesADesktopOthersSee()
        {
            var clientId = await m_host.OpenSessionAsync();
            // The row is written directly, owned by user id 999999 and global, so this session can
            // see it but does not own it; RETURNING gives its link.
            var link = Convert.ToString(await TestDatabase.ScalarAsync(
                "INSERT INTO dbo.desktop (id, name, owner, is_global) VALUES ($1, $2, 999999, true) RETURNING link", Guid.NewGuid().ToString(), "Общий стол"));
            // The finally block deletes the row even when an assertion fails.
            try
            {
                var shown = await GetJsonAsync(clientId, "/DesktopGroup/GetDesktop?link=" + link);
                Assert.Equal("Общий стол", (string)shown["Desktop"]["Name"]);

                // Each refused change answers false rather than an error status, so GetJsonAsync
                // still passes.
                Assert.False((bool)await GetJsonAsync(clientId, $"/Desktop/Rename?links={link}&name=x"));
                Assert.False((bool)await GetJsonAsync(clientId, $"/Desktop/Delete?links={link}"));
                Assert.False((bool)await GetJsonAsync(clientId, $"/Desktop/SetUsers?link={link}&links=1,2"));
                // The name is read back from the table to show the rename was not applied; the
                // link is parsed to an integer for the query parameter.
                Assert.Equal("Общий стол", await TestDatabase.ScalarAsync("SELECT name FROM dbo.desktop WHERE link = $1", int.Parse(link)));
            }
            finally
            {
                await TestDatabase.ScalarAsync("DELETE FROM dbo.desktop WHERE link = $1", int.Parse(link));
            }
        }

        [Fact]
        public async Task ServiceDesktopOpensAgain()
        {
            var clientId = await m_host.OpenSessionAsync();
            var path = "/DesktopGroup/GetDesktop?mode=Service&name=" + Guid.NewGuid().ToString("N");
            // The first call creates the desktop, and the second with the same name must return
            // that desktop rather than a new one.
            var created = await GetJsonAsync(clientId, path);

            var again = await GetJsonAsync(clientId, path);

            Assert.Equal((string)created["Desktop"]["Id"], (string)again["Desktop"]["Id"]);
            // A desktop created this way reports Ratio 1.
            Assert.Equal(1m, (decimal)again["Desktop"]["Ratio"]);
            // The answer gives the desktop's id, so the row is deleted by id.
            await TestDatabase.ScalarAsync("DELETE FROM dbo.desktop WHERE id = $1", (string)created["Desktop"]["Id"]);
        }

        [Fact]
        public async Task SharingSetsAndResetsTheDesktopsUsers()
        {
            var clientId = await m_host.OpenSessionAsync();
            var created = await GetJsonAsync(clientId, "/DesktopGroup/GetDesktop?mode=Service&name=" + Guid.NewGuid().ToString("N"));
            // GetDesktop's answer is used only for the id, and the link is looked up by it.
            var link = Convert.ToString(await TestDatabase.ScalarAsync("SELECT link FROM dbo.desktop WHERE id = $1", (string)created["Desktop"]["Id"]));

            // Users 7, 5, 7 are sent, and GetUsers is expected to give 5 then 7, with the
            // duplicate gone.
            Assert.True((bool)await GetJsonAsync(clientId, $"/Desktop/SetUsers?link={link}&links=7,5,7"));
            Assert.Equal(new[] { "5", "7" }, (await GetJsonAsync(clientId, "/Desktop/GetUsers?link=" + link)).Select(user => (string)user));

            // After ResetUsers, GetUsers is expected to list only user 0.
            Assert.True((bool)await GetJsonAsync(clientId, "/Desktop/ResetUsers?link=" + link));
            Assert.Equal(new[] { "0" }, (await GetJsonAsync(clientId, "/Desktop/GetUsers?link=" + link)).Select(user => (string)user));

            // Handing ownership to user 999999 succeeds, after which this session's Delete is
            // refused, so the row is removed by SQL.
            Assert.True((bool)await GetJsonAsync(clientId, $"/Desktop/SetOwner?link={link}&owner=999999"));
            Assert.False((bool)await GetJsonAsync(clientId, $"/Desktop/Delete?links={link}"));
            await TestDatabase.ScalarAsync("DELETE FROM dbo.desktop WHERE link = $1", int.Parse(link));
        }

        [Fact]
        public async Task BackgroundImageIsUploadedMeasuredAndKeptInTheDatabase()
        {
            var clientId = await m_host.OpenSessionAsync();
            byte[] png;
            // A blank 64 by 48 bitmap encoded as PNG, so the measured size is known in advance.
            using (var bitmap = new SKBitmap(64, 48))
            using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
            {
                png = data.ToArray();
            }

            var id = Guid.NewGuid().ToString("N");
            var upload = new MultipartFormDataContent { { new ByteArrayContent(png), "file", "bg.png" } };
            // SaveImage answers an array: the stored path ending in /Desktop/bg_{id}.jpg, then
            // width and height as strings.
            var measured = JToken.Parse(await (await m_host.SendAsync(clientId, HttpMethod.Post, "/Desktop/SaveImage?id=" + id, upload)).Content.ReadAsStringAsync());
            Assert.EndsWith($"/Desktop/bg_{id}.jpg", (string)measured[0]);
            Assert.Equal(("64", "48"), ((string)measured[1], (string)measured[2]));

            // The same id goes in the desktop's index 6 value, and LoadImage later takes it
            // together with the link.
            var fields = new[] { "-1", "'Фон'", "0", "''", "1", "0", $"'{id}'", "1" }
                .Select((value, i) => new KeyValuePair<string, string>($"changes.Desktop[{i}]", value)).ToList();
            fields.Add(new KeyValuePair<string, string>("changes.ImageModified", "true"));
            // changes.Image carries a single byte, yet LoadImage below must return the uploaded
            // PNG as a data URL.
            fields.Add(new KeyValuePair<string, string>("changes.Image", Convert.ToBase64String(new byte[] { 1 })));
            var saved = await m_host.PostFormAsync(clientId, "/DesktopGroup/SaveChanges", fields);
            var link = (string)JToken.Parse(await saved.Content.ReadAsStringAsync())["Outcome"]["Link"];

            var image = await m_host.SendAsync(clientId, HttpMethod.Get, $"/DesktopGroup/LoadImage?link={link}&id={id}");
            Assert.Equal("data:image/png;base64," + Convert.ToBase64String(png), await image.Content.ReadAsStringAsync());

            var shown = await GetJsonAsync(clientId, "/DesktopGroup/GetDesktop?link=" + link);
            // GetDesktop's Path is expected to read someImage.
            Assert.Equal("someImage", (string)shown["Path"]);

            Assert.True((bool)await GetJsonAsync(clientId, $"/Desktop/Delete?links={link}"));
        }

        [Fact]
        public async Task ShortcutsGetTheNamesOfTheirSources()
        {
            var clientId = await m_host.OpenSessionAsync();
            // The link of WIDGET_ACCOUNTS from the test data serves as a source that exists.
            var link = Convert.ToString(await TestDatabase.ScalarAsync("SELECT link FROM dbo.object_var WHERE code = 'WIDGET_ACCOUNTS'"));

            // Node 0 points at that source; node 1 points at link -5 and brings its own name.
            var nodes = await GetJsonAsync(clientId, $"/Desktop/GetNames?nodes[0].SourceLink={link}&nodes[1].SourceLink=-5&nodes[1].Name=Старое");

            // The first node takes its source's name, and the second keeps the name it was sent
            // with.
            Assert.Equal(new[] { "Остатки на счетах", "Старое" }, nodes.Select(node => (string)node["Name"]));
        }

        [Fact]
        public async Task UnknownDesktopIsAnError()
        {
            var clientId = await m_host.OpenSessionAsync();

            // An unknown link still answers 200, so the error comes in the body as an array of
            // "ERROR" and an object with Message.
            var answer = await GetJsonAsync(clientId, "/DesktopGroup/GetDesktop?link=-999");

            Assert.Equal("ERROR", (string)answer[0]);
            Assert.Equal("Рабочий стол не найден.", (string)answer[1]["Message"]);
        }
    }
}
