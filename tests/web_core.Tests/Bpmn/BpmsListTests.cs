/*
 * Saves BPMN routes and documents straight into the test database. It then reads them back through
 * the BPMS list endpoints of the shared host, as a signed-in session. Every row a test writes
 * carries the instance's m_code, so DisposeAsync can delete documents, configurations and routes
 * by pattern after the test. xUnit builds a new instance for each test, so each test gets its own
 * code. LoadAsync posts through DispatchFactory and fails with the response body when the status
 * is not 200.
 */
using System.Data;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Allabex.Core.Data.Client;
using Allabex.Meta.DomainObjects.Adapters;
using Newtonsoft.Json.Linq;
using web_core.Tests.Data;
using web_core.Tests.Dispatch;
using Xunit;

namespace web_core.Tests.Bpmn
{
    /// <summary>
    /// The BPMS lists through POST /Core/Load: routes as a dictionary (/BPMSDict/Init) and the documents of a
    /// route in the BPMS tree (/BPMSTreeList/Init, Refresh), grouped by the columns its list configuration names.
    /// </summary>
    [Collection(BpmnCollection.NAME)]
    public class BpmsListTests : IAsyncLifetime
    {
        private readonly BpmnHost m_host;
        /// <summary>
        /// Routes are saved as m_code plus a suffix, so the prefix delete in DisposeAsync finds all
        /// of them.
        /// </summary>
        private readonly string m_code = BpmnRoutes.NewCode();

        public BpmsListTests(BpmnHost host)
        {
            m_host = host;
        }

        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>
        /// Deletes by LIKE pattern: documents whose name starts with the code, configurations whose
        /// value contains it anywhere, then routes by prefix.
        /// </summary>
        public async Task DisposeAsync()
        {
            await ExecuteAsync("DELETE FROM dbo.bpms_document WHERE doc_name LIKE $1", m_code + "%");
            await ExecuteAsync("DELETE FROM dbo.bpms_object_config WHERE config_value LIKE $1", "%" + m_code + "%");
            await BpmnRoutes.DeleteRoutesAsync(m_code);
        }

        /// <summary>
        /// Runs SQL with positional $1, $2 parameters; the tests also use it for INSERT and DELETE
        /// and ignore the scalar result.
        /// </summary>
        private static Task<object> ExecuteAsync(string sql, params object[] arguments)
        {
            return DataProvider.ExecuteScalarAsync(TestDatabase.CreateArguments(arguments), CommandType.Text, sql);
        }

        private async Task<JObject> LoadAsync(string clientId, string url, object loadParams)
        {
            var response = await DispatchFactory.LoadAsync(m_host.CreateClient(), clientId, url, loadParams);
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JObject.Parse(body);
        }

        /// <summary>
        /// SaveRouteAsync returns the route's integer link, but documents and the tree list refer
        /// to the route by guid, so the saved route is loaded again to read it.
        /// </summary>
        private async Task<string> SaveRouteGuidAsync(string code)
        {
            var link = await BpmnRoutes.SaveRouteAsync(code);
            return (string)(await new BPMNAdapter().LoadRouteAsync(TestDatabase.CreateArguments(), link)).Tables["bpms_router"].Rows[0]["guid"];
        }

        [Fact]
        public async Task RoutesLoadAsADictionary()
        {
            var clientId = await m_host.OpenSessionAsync();
            var first = await BpmnRoutes.SaveRouteAsync(m_code + "_a");
            var second = await BpmnRoutes.SaveRouteAsync(m_code + "_b");

            // checkedOnClient names the second link, which the records must then show as checked.
            var result = await LoadAsync(clientId, "/BPMSDict/Init", new
            {
                identifier = new { ObjectCode = "BPMS_ROUTER", Links = new[] { first.ToString(), second.ToString() } },
                checkedOnClient = second.ToString()
            });

            Assert.Equal(2, (int)result["totalCount"]);
            Assert.Contains("router_code", result["DataModel"]["Schema"].Select(column => (string)column["ColumnName"]));
            // GetRecords pages the rows that Init cached, found through idCache.
            var records = await LoadAsync(clientId, "/BPMSDict/GetRecords", new { cache = (string)result["idCache"], start = 0, limit = 10 });
            Assert.Equal(new[] { m_code + "_a", m_code + "_b" }, records["records"].Select(row => (string)row["router_code"]));
            // The checked column's name comes from Init's checkedColumn; only the route given in
            // checkedOnClient is true.
            Assert.Equal(new[] { false, true }, records["records"].Select(row => (bool)row[(string)result["checkedColumn"]]));
        }

        [Fact]
        public async Task RouteDocumentsLoadGroupedAndRefresh()
        {
            var clientId = await m_host.OpenSessionAsync();
            var guid = await SaveRouteGuidAsync(m_code);
            var other = await SaveRouteGuidAsync(m_code + "_other");
            // Two documents sit on this route's check and end nodes and one on the other route,
            // which the tree must leave out.
            foreach (var (owner, node, name) in new[] { (guid, "check", m_code + " 1"), (guid, "end", m_code + " 2"), (other, "check", m_code + " 3") })
            {
                await ExecuteAsync("INSERT INTO dbo.bpms_document (bpms_object, obj_code, doc_obj_code, doc_link, doc_name, status_name) VALUES ($1, $2, 'DOC_PAYMENT', 1, $3, 'В работе')",
                    owner, node, name);
            }

            // Configuration 1 of this route groups by obj_name, status_name, obj_name; the second
            // row's value holds m_code so the cleanup pattern matches it.
            await ExecuteAsync("INSERT INTO dbo.bpms_object_config (bpms_object, config, config_code, config_value) VALUES ($1, 1, 'grouped_columns', $2), ($1, 1, 'grouped_columns2', $3)",
                guid, "obj_name,status_name,obj_name", "x_" + m_code);
            var identifier = new { ObjectCode = "BPMS_TREE_DOCS", BpmsObject = guid, BpmsObjectConfig = 1 };

            var result = await LoadAsync(clientId, "/BPMSTreeList/Init", new { identifier, checkedOnClient = "" });

            Assert.Equal(2, (int)result["totalCount"]);
            // The repeated obj_name is expected only once in GroupedColumns.
            Assert.Equal(new[] { "obj_name", "status_name" }, result["Identifier"]["GroupedColumns"].Select(column => (string)column));

            // A document on the start node is added after Init, and Refresh has to pick it up.
            await ExecuteAsync("INSERT INTO dbo.bpms_document (bpms_object, obj_code, doc_name) VALUES ($1, 'start', $2)", guid, m_code + " 4");
            // Refresh receives the cache id and the identifier exactly as Init returned them.
            var refreshed = await LoadAsync(clientId, "/BPMSTreeList/Refresh", new { cache = (string)result["idCache"], identifier = result["Identifier"], start = 0, limit = 10 });

            Assert.True((bool)refreshed["success"]);
            Assert.Equal(3, (int)refreshed["totalCount"]);
            // The expected order is the order in which the three documents were inserted.
            Assert.Equal(new[] { "Проверка", "Окончание", "Начало" }, refreshed["records"].Select(row => (string)row["obj_name"]));
        }
    }
}
