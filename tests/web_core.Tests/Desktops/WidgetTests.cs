/*
 * Calls the widget loading endpoints through the shared DeskHost and checks the JSON they build
 * from widget variants and their queries. LoadAsync sends the variant code and widget type as
 * query parameters, and it fails the test on any non-200 status, showing the body. Two tests read
 * variants seeded by the database script. The others insert a variant into dbo.object_var under a
 * random code and add its dbo.widget_query rows, ordered by ord. They then call the endpoint and
 * delete the variant again in finally.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Desktops
{
    /// <summary>
    /// /Widget/LoadOutcome through the running program, on the widget variants of db/20-desktops.sql.
    /// </summary>
    [Collection(DeskCollection.NAME)]
    public class WidgetTests
    {
        private readonly DeskHost m_host;

        public WidgetTests(DeskHost host)
        {
            m_host = host;
        }

        private async Task<JToken> LoadAsync(string clientId, string code, int widgetType)
        {
            // The code goes into the URL unescaped, so it has to stay plain text such as the
            // seeded codes or WIDGET_ followed by GUID digits.
            var response = await m_host.SendAsync(clientId, HttpMethod.Get,
                $"/Widget/LoadOutcome?widgetSquery.SqueryCode={code}&widgetSquery.WidgetType={widgetType}");
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JToken.Parse(body);
        }

        [Fact]
        public async Task ListWidgetReturnsItsTablesWithTheAccountCountInTheTitle()
        {
            var clientId = await m_host.OpenSessionAsync();

            var result = await LoadAsync(clientId, "WIDGET_ACCOUNTS", 2);

            // The list widget's title ends with the number of selected accounts, here 2. That
            // number matches the two rows expected in Table2.
            Assert.Equal("Остатки на счетах (Отобрано счетов: 2)", (string)result["Data"]["Table"][0]["Title"]);
            Assert.Equal(2, ((JArray)result["Data"]["Table2"]).Count);
            Assert.Equal(1500.00m, (decimal)result["Data"]["Table2"][0]["rest"]);
        }

        [Fact]
        public async Task UnknownVariantIsReportedWithoutData()
        {
            var clientId = await m_host.OpenSessionAsync();

            var result = await LoadAsync(clientId, "NO_SUCH_WIDGET", 0);

            Assert.Equal("Вариант не найден", (string)result["HtmlBody"]);
            // An unknown code is not an error status. The answer carries a message in HtmlBody and
            // a null Data.
            Assert.Equal(JTokenType.Null, result["Data"].Type);
        }

        [Fact]
        public async Task ListWidgetWithoutAccountsTableKeepsItsTitle()
        {
            var clientId = await m_host.OpenSessionAsync();
            var code = "WIDGET_" + Guid.NewGuid().ToString("N");
            // RETURNING link yields the new variant's key. The query rows below attach to that
            // key, and the cleanup deletes by it.
            var link = Convert.ToInt32(await TestDatabase.ScalarAsync("INSERT INTO dbo.object_var (object, code, name) VALUES (0, $1, 'Без счетов') RETURNING link", code));
            try
            {
                // With these two queries the expected title is the plain variant name, with no
                // account count added. The single row of the second query, amount 5, is expected
                // as Table2.
                await TestDatabase.ScalarAsync("INSERT INTO dbo.widget_query (var_link, ord, query_text) VALUES ($1, 1, 'SELECT 1 AS link'), ($1, 2, 'SELECT 5 AS amount')", link);

                var result = await LoadAsync(clientId, code, 2);

                Assert.Equal("Без счетов", (string)result["Data"]["Table"][0]["Title"]);
                Assert.Equal(5, (int)result["Data"]["Table2"][0]["amount"]);
            }
            finally
            {
                await TestDatabase.ScalarAsync("DELETE FROM dbo.object_var WHERE link = $1", link);
            }
        }
    
        [Fact]
        public async Task BpmnWidgetGetsTheDocumentsOfItsRoute()
        {
            var clientId = await m_host.OpenSessionAsync();
            var code = "WIDGET_" + Guid.NewGuid().ToString("N");
            var link = Convert.ToInt32(await TestDatabase.ScalarAsync("INSERT INTO dbo.object_var (object, code, name) VALUES (0, $1, 'Маршрут') RETURNING link", code));
            try
            {
                // There are four ordered queries. The first returns link -77, the same value the
                // widget_bpmn_doc row below uses as router_link, and the next three each return
                // one step.
                await TestDatabase.ScalarAsync("INSERT INTO dbo.widget_query (var_link, ord, query_text) VALUES ($1, 1, 'SELECT -77 AS link'), " +
                                           "($1, 2, 'SELECT 1 AS step'), ($1, 3, 'SELECT 2 AS step'), ($1, 4, 'SELECT 3 AS step')", link);
                // ON CONFLICT DO NOTHING lets the insert pass when a conflicting row already
                // exists. The finally block removes every row with router_link -77 either way.
                await TestDatabase.ScalarAsync("INSERT INTO dbo.widget_bpmn_doc (router_link, doc_link, obj_code, doc_name, state) VALUES (-77, 5, 'DOC_PAY_ORDER', 'ПП №5', 'В работе') " +
                                           "ON CONFLICT DO NOTHING");

                // Unlike LoadAsync, this request's status code is not checked, so a failure shows
                // up only as a missing Table8.
                var response = await m_host.SendAsync(clientId, HttpMethod.Get, $"/Widget/LoadBPMNWidgetOutcome?widgetSquery.SqueryCode={code}&widgetSquery.WidgetType=4");
                var result = JToken.Parse(await response.Content.ReadAsStringAsync());

                // Table8 is where the answer is expected to list the documents of the route. Its
                // first name is the doc_name inserted above.
                Assert.Equal("ПП №5", (string)result["Data"]["Table8"][0]["name"]);
            }
            finally
            {
                await TestDatabase.ScalarAsync("DELETE FROM dbo.object_var WHERE link = $1", link);
                await TestDatabase.ScalarAsync("DELETE FROM dbo.widget_bpmn_doc WHERE router_link = -77");
            }
        }
    }
}
