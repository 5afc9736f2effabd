/*
 * Tests /Filters through the shared DeskHost. One test saves a named filter, reads it back, clears
 * it and checks that a second clear fails. One checks that a filter without a name is refused. One
 * checks that an exported file imports back unchanged.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using web_core.Tests.Desktops;
using Xunit;

namespace web_core.Tests.Lists
{
    /// <summary>
    /// /Filters: saved list filters (dbo.list_filter), import and export of the client's filters.
    /// </summary>
    [Collection(ListsCollection.NAME)]
    public class FiltersTests
    {
        private readonly DeskHost m_host;

        public FiltersTests(DeskHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task FilterIsSavedReadBackAndCleared()
        {
            var clientId = await m_host.OpenSessionAsync();
            // A GUID in the name keeps this filter apart from other runs, so Single can pick out
            // its row by name.
            var name = "Новые " + Guid.NewGuid().ToString("N");
            // The filter JSON is stored as a string and must come back unchanged in the filters
            // column.
            var filter = "{\"filters\":[{\"column\":\"state\",\"filterValue\":\"Новый\"}],\"union\":\"and\"}";

            // The rows to save go in data.Table, and the answer carries the refreshed filter list.
            var saved = await m_host.LoadJsonAsync(clientId, "/Filters/SaveFilterAndRefreshList", new
            {
                data = new { Table = new[] { new { obj_code = "DOC_PAYMENT", name, filters = filter, filter_union = "and", filter_any = "0" } } }
            });
            var row = saved["Data"]["Table"].Single(r => (string)r["name"] == name);
            Assert.Equal(filter, (string)row["filters"]);

            // The lowercase object code still finds the filter saved under DOC_PAYMENT.
            var loaded = await m_host.LoadJsonAsync(clientId, "/Filters/LoadOutcomeFilter", new { identifier = new { ObjectCode = "doc_payment", Name = name } });
            Assert.Equal((int)row["link"], (int)Assert.Single(loaded["result"]["Data"]["Table"])["link"]);

            var cleared = await m_host.GetJsonAsync(clientId, $"/Filters/ClearFilter?filterLink={row["link"]}");
            Assert.False((bool)cleared["Fail"]);
            loaded = await m_host.LoadJsonAsync(clientId, "/Filters/LoadOutcomeFilter", new { identifier = new { ObjectCode = "DOC_PAYMENT", Name = name } });
            Assert.Empty(loaded["result"]["Data"]["Table"]);

            // Clearing the same link a second time fails with a not-found message that names the
            // link.
            var again = await m_host.GetJsonAsync(clientId, $"/Filters/ClearFilter?filterLink={row["link"]}");
            Assert.True((bool)again["Fail"]);
            Assert.Equal($"Фильтр {row["link"]} не найден.", (string)again["Message"]);
        }

        [Fact]
        public async Task FilterWithoutNameIsRefused()
        {
            var clientId = await m_host.OpenSessionAsync();

            var message = await m_host.LoadErrorAsync(clientId, "/Filters/SaveFilterAndRefreshList", new { data = new { Table = new[] { new { obj_code = "DOC_PAYMENT" } } } });

            Assert.Equal("Не указан объект или имя фильтра.", message);
        }

        [Fact]
        public async Task ExportedFiltersImportBack()
        {
            var clientId = await m_host.OpenSessionAsync();
            var filters = "[{\"filters\":[{\"column\":\"amount\",\"filterType\":\"gt\",\"filterValue\":\"100\",\"type\":\"numeric\"}],\"union\":\"or\",\"any\":\"1\",\"name\":\"Крупные\"}]";

            // The filters travel escaped in the query, and the downloaded file's name starts with
            // filters_grid_ for state=grid.
            var export = await m_host.SendAsync(clientId, HttpMethod.Get, "/Filters/Export?state=grid&filters=" + Uri.EscapeDataString(filters));
            Assert.StartsWith("filters_grid_", export.Content.Headers.ContentDisposition.FileName);
            var file = await export.Content.ReadAsByteArrayAsync();

            // The exported bytes are posted back unchanged as field "file" with type
            // application/json. The name and filterType survive the round trip.
            var content = new MultipartFormDataContent();
            var part = new ByteArrayContent(file);
            part.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            content.Add(part, "file", "filters.json");
            var imported = await m_host.SendAsync(clientId, HttpMethod.Post, "/Filters/Import", content);
            var json = Newtonsoft.Json.Linq.JToken.Parse(await imported.Content.ReadAsStringAsync());

            Assert.True((bool)json["success"]);
            Assert.Equal("Крупные", (string)json["filters"][0]["name"]);
            Assert.Equal("gt", (string)json["filters"][0]["filters"][0]["filterType"]);
        }
    }
}
