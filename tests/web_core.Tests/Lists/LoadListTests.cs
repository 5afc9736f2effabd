/*
 * Exercises the /LoadList endpoints against the host shared by the lists collection. Each test
 * opens its own session, calls a route through the ListsApi helpers and checks the JSON rows, the
 * schema or the error message. One test also counts rows in dbo.sys_links. The last test calls the
 * JSON tree conversion directly on an in-memory table, without going through the host.
 */
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using web_core.Tests.Desktops;
using Newtonsoft.Json.Linq;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Lists
{
    /// <summary>
    /// /LoadList: a dictionary's rows without the cache, directly or through a stored link set (@SRID).
    /// </summary>
    [Collection(ListsCollection.NAME)]
    public class LoadListTests
    {
        /// <summary>
        /// Supplied by xUnit from the lists collection fixture, so every test class in that
        /// collection works against one running host.
        /// </summary>
        private readonly DeskHost m_host;

        public LoadListTests(DeskHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task LoadListGivesTheDictionarysRowsAndColumns()
        {
            var clientId = await m_host.OpenSessionAsync();

            var outcome = await m_host.GetJsonAsync(clientId, "/LoadList/LoadList?ObjectCode=DICT_REGION");

            Assert.Equal(new[] { "01", "02", "03" }, outcome["Data"]["Table"].Select(row => (string)row["code"]));
            Assert.Equal(new[] { "link", "code", "name" }, outcome["Schema"].Select(column => (string)column["ColumnName"]));
        }

        [Fact]
        public async Task LoadListDirectStoresTheLinksAndLoadsOnlyTheirRows()
        {
            var clientId = await m_host.OpenSessionAsync();
            // Links are looked up by document number because they are serial and differ between
            // databases; .Result blocks on each lookup in turn.
            var links = new[] { "П-3", "П-5" }.Select(number => ListsApi.PaymentLinkAsync(number).Result).ToArray();

            var result = await m_host.LoadJsonAsync(clientId, "/LoadList/LoadListDirect", new { identifier = new { ObjectCode = "DOC_PAYMENT", Links = links } });

            Assert.Equal(new[] { "П-3", "П-5" }, result["DataModel"]["Data"]["Table"].Select(row => (string)row["doc_num"]));
            var rid = (string)result["DataModel"]["Rid"];
            // The identifier sent back carries the same Rid as its @SRID parameter, and the count
            // below shows that the two links were stored under that Rid.
            Assert.Equal(rid, (string)result["Identifier"]["ObjectParameters"]["@SRID"]);
            Assert.Equal(2L, await TestDatabase.ScalarAsync("SELECT count(*) FROM dbo.sys_links WHERE srid = $1", rid));
        }

        [Fact]
        public async Task UnknownObjectAnswersWithTheAdaptersMessage()
        {
            var clientId = await m_host.OpenSessionAsync();

            var message = await m_host.LoadErrorAsync(clientId, "/LoadList/LoadList", new { identifier = new { ObjectCode = "NO_SUCH_OBJECT" } });

            Assert.Equal("Объект NO_SUCH_OBJECT не найден.", message);
        }

        [Fact]
        public void TreeOfRowsKeepsQuotesBackslashesAndLineBreaksOfTheirValues()
        {
            var table = new DataTable();
            table.Columns.Add("link");
            table.Columns.Add("LINK_SELF");
            table.Columns.Add("name");
            table.Rows.Add("1", null, "ООО \"Север\"\\юг\nфилиал");

            var tree = JArray.Parse(UtilsConvert.GetJsonTreeFromDataTable(table, "all", false, "t"));

            Assert.Equal("ООО \"Север\"\\юг\nфилиал", (string)tree[0]["name"]);
        }
    }
}
