/*
 * Tests the list bases over the list cache through the shared DeskHost. The cache is used in
 * order: /BPMSDict/Init builds a cache and answers with its idCache, the later calls page, filter,
 * sort and check rows in that cache, and Close drops it. Other tests refresh a region list with
 * parameters, look a value up through a dictionary procedure, and drive the legacy dictionary's
 * Init and Refresh.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using web_core.Tests.Desktops;
using Xunit;

namespace web_core.Tests.Lists
{
    /// <summary>
    /// The list bases (ListDictController through /BPMSDict, DocumentListController through /Dictionary) over the list cache.
    /// </summary>
    [Collection(ListsCollection.NAME)]
    public class ListCacheTests
    {
        private readonly DeskHost m_host;

        public ListCacheTests(DeskHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task DictionaryIsCachedThenPagedFilteredSortedCheckedAndClosed()
        {
            var clientId = await m_host.OpenSessionAsync();

            // BPMSDict declares its own Init beside the base's: the route still finds one action. Rows are told apart by
            // the object's unique column (doc_num).
            var init = await m_host.GetJsonAsync(clientId, "/BPMSDict/Init?ObjectCode=DOC_PAYMENT&checkedOnClient=" + Uri.EscapeDataString("П-1"));
            var cache = (string)init["idCache"];
            Assert.Equal(6, (int)init["totalCount"]);
            Assert.Equal("doc_num", (string)init["idColumn"]);
            // Init answers with no rows of its own; the rows are read through GetRecords.
            Assert.Empty(init["DataModel"]["Data"]["Table"]);

            var page = await m_host.GetJsonAsync(clientId, $"/BPMSDict/GetRecords?cache={cache}&start=1&limit=2");
            // start is a zero-based offset, so start=1 and limit=2 skip П-1 and return П-2 and
            // П-3.
            Assert.Equal(new[] { "П-2", "П-3" }, page["records"].Select(row => (string)row["doc_num"]));

            var filters = await m_host.LoadJsonAsync(clientId, "/BPMSDict/GetRecords", new
            {
                cache,
                filters = new { amount = new { column = "amount", filterType = "gt", filterValue = "100" } },
                sort = new[] { new { property = "amount", direction = "desc" } }
            });
            // Amount over 100, sorted descending, leaves 3 of the 6 rows.
            Assert.Equal(new[] { "П-5", "П-3", "П-2" }, filters["records"].Select(row => (string)row["doc_num"]));
            Assert.Equal(3, (int)filters["filteredCount"]);

            await m_host.GetJsonAsync(clientId, $"/BPMSDict/Check?cache={cache}&ids=" + Uri.EscapeDataString("П-2"));
            // П-2 is checked here and П-1 was checked at Init, so the check filter returns both.
            var checkedRows = await m_host.LoadJsonAsync(clientId, "/BPMSDict/GetRecords", new { cache, filters = new { c = new { check = true } } });
            Assert.Equal(new[] { "П-1", "П-2" }, checkedRows["records"].Select(row => (string)row["doc_num"]));

            Assert.True((bool)(await m_host.GetJsonAsync(clientId, $"/BPMSDict/Close?cache={cache}"))["success"]);
            // The closed cache id is no longer found.
            var response = await m_host.SendAsync(clientId, HttpMethod.Get, $"/BPMSDict/GetRecords?cache={cache}");
            Assert.Contains("не найден", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task RefreshReloadsTheListKeepingChecksAndNamesVanishedRows()
        {
            var clientId = await m_host.OpenSessionAsync();
            var region = await ListsApi.RegionLinkAsync("02");
            var init = await m_host.GetJsonAsync(clientId, "/BPMSDict/Init?ObjectCode=DICT_REGION&checkedOnClient=" + region);
            var cache = (string)init["idCache"];

            // The parameter @cCode=02 narrows the region list to one row, and that row keeps its
            // check. The other two regions come back in deleted.
            var refreshed = await m_host.LoadJsonAsync(clientId, "/BPMSDict/Refresh", new
            {
                cache,
                identifier = new { ObjectCode = "DICT_REGION", ObjectParameters = new Dictionary { cCode = "02" } }
            });

            Assert.Equal(1, (int)refreshed["totalCount"]);
            var row = Assert.Single(refreshed["records"]);
            Assert.Equal(1, (int)row["checked"]);
            Assert.Equal(2, refreshed["deleted"].Count());
        }

        [Fact]
        public async Task ValidLooksTheValueUpThroughTheDictionarysOwnProcedure()
        {
            var clientId = await m_host.OpenSessionAsync();

            var found = await m_host.LoadJsonAsync(clientId, "/BPMSDict/Valid", new
            {
                identifier = new { FilterData = new { SPName = "dbo.dict_region_list", SearchText = "южн" } }
            });
            // Valid runs the procedure named in SPName. A missing procedure yields a message that
            // names it.
            var missing = await m_host.LoadErrorAsync(clientId, "/BPMSDict/Valid", new { identifier = new { FilterData = new { SPName = "dbo.no_such_list" } } });

            Assert.True((bool)found["success"]);
            Assert.Equal("02", (string)Assert.Single(found["records"])["code"]);
            Assert.Equal("Процедура dbo.no_such_list не найдена.", missing);
        }

        [Fact]
        public async Task LegacyDictionaryInitsAndRefreshesWithClientChecksAndFilters()
        {
            var clientId = await m_host.OpenSessionAsync();
            var identifier = new { ObjectCode = "DICT_REGION" };
            var init = await m_host.LoadJsonAsync(clientId, "/MSUROIDictionaryLegacy/Init", new { identifier });
            var north = await ListsApi.RegionLinkAsync("01");

            // The legacy Refresh takes the cache as an object with Id, the client's checks as a
            // JObject keyed by link, and the filters as a JSON string.
            var refreshed = await m_host.LoadJsonAsync(clientId, "/MSUROIDictionaryLegacy/Refresh", new
            {
                identifier,
                cache = new { Id = (string)init["idCache"] },
                checkedOnClient = new JObject { [north] = 1 },
                filters = "{\"name\":{\"filterValue\":\"район\"}}",
                sorters = new[] { new { property = "code", direction = "desc" } }
            });

            // All three region names contain "район", so none is filtered out. Sorted descending
            // by code, the northern region 01 comes last and is checked.
            Assert.Equal(new[] { "03", "02", "01" }, refreshed["records"].Select(row => (string)row["code"]));
            Assert.Equal(1, (int)refreshed["records"].Last()["checked"]);
        }

        private class Dictionary
        {
            [Newtonsoft.Json.JsonProperty("@cCode")]
            public string cCode { get; set; }
        }
    }
}
