/*
 * Drives the route editor controller over HTTP through the shared BpmnHost, using form posts that
 * carry the session's clientId header. BPMNLoader and BPMNAdapter are called directly for what
 * sits behind the licence check. Each instance gets a fresh route code and saves routes under it
 * through BpmnRoutes or the adapter, and DisposeAsync deletes routes by that code. Rows outside
 * that code, such as the SYS_ route and widget rows, are removed in finally blocks. The collection
 * attribute shares one host across the BPMN classes, and xUnit runs the classes of one collection
 * one after another.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using web_core.Models.BPMN;
using web_core.Tests.Data;
using Xunit;

namespace web_core.Tests.Bpmn
{
    /// <summary>
    /// The route editor (BPMNController): signed in, the licensed actions are refused by the BPMN licence check;
    /// the others answer from the bpms_* tables; behind the check, BPMNLoader loads a route as the editor shows it.
    /// </summary>
    [Collection(BpmnCollection.NAME)]
    public class BpmnEditorTests : IAsyncLifetime
    {
        private readonly BpmnHost m_host;
        private readonly string m_code = BpmnRoutes.NewCode();

        public BpmnEditorTests(BpmnHost host)
        {
            m_host = host;
        }

        public Task InitializeAsync() => Task.CompletedTask;

        public Task DisposeAsync() => BpmnRoutes.DeleteRoutesAsync(m_code);

        /// <summary>
        /// The status is asserted with the body as the failure message, so a server error shows its
        /// text before JSON parsing is tried.
        /// </summary>
        private async Task<JToken> PostAsync(string clientId, string path, Dictionary<string, string> fields)
        {
            var response = await m_host.PostFormAsync(clientId, path, fields);
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JToken.Parse(body);
        }

        [Fact]
        public async Task EditorIsRefusedWithoutALicenceKey()
        {
            var clientId = await m_host.OpenSessionAsync();

            // Link -1 is never loaded, because the licence check refuses the action first.
            var response = await m_host.PostFormAsync(clientId, "/BPMN/LoadOutcome", new Dictionary<string, string> { ["objCode"] = BpmnRoutes.ObjCode, ["link"] = "-1" });

            // The licence refusal comes back as a 500 whose body carries the message.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Модуль BPMN не лицензирован: лицензионный ключ не найден.", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task CloneMakesACopyOfTheRouteWithItsSchedule()
        {
            var clientId = await m_host.OpenSessionAsync();
            var data = await BpmnRoutes.CreateRouteDataAsync(m_code);
            // A schedule row tied to the route by the router's guid, with freq_type 4, lets the
            // clone be checked for carrying schedules.
            var schedule = data.Tables["bpms_schedules"].Rows.Add();
            schedule["bpms_object"] = data.Tables["bpms_router"].Rows[0]["guid"];
            schedule["freq_type"] = 4;
            var link = await new BPMNAdapter().SaveRouteAsync(TestDatabase.CreateArguments(), data);

            // Clone gets a new code, "<code>_2", and answers with the new route's link in Result.
            var result = await PostAsync(clientId, "/BPMN/Clone", new Dictionary<string, string> { ["code"] = m_code + "_2", ["link"] = link.ToString() });

            var copy = await new BPMNAdapter().LoadRouteAsync(TestDatabase.CreateArguments(), (int)result["Result"]);
            Assert.Equal(m_code + "_2", copy.Tables["bpms_router"].Rows[0]["router_code"]);
            // The three objects of the saved route (start, check, end) are copied.
            Assert.Equal(3, copy.Tables["bpms_object"].Rows.Count);
            Assert.Equal(4, copy.Tables["bpms_schedules"].Rows.Cast<DataRow>().Single()["freq_type"]);
            // The original still has exactly one schedule, so the clone copied the schedule and
            // did not move it.
            Assert.Single((await new BPMNAdapter().LoadRouteAsync(TestDatabase.CreateArguments(), link)).Tables["bpms_schedules"].Rows);
        }

        [Fact]
        public async Task ReportCountsTheConnectionsOfEachObject()
        {
            var clientId = await m_host.OpenSessionAsync();
            var link = await BpmnRoutes.SaveRouteAsync(m_code);

            var result = await PostAsync(clientId, "/BPMN/GetReportOutcome", new Dictionary<string, string> { ["Link"] = link.ToString() });

            var rows = result["outcome"]["Data"]["report"];
            // Each row is formatted "code:in:out". The route runs start→check→end, so start has 0
            // in and 1 out, check 1 and 1, and end 1 in and 0 out.
            Assert.Equal(new[] { "start:0:1", "check:1:1", "end:1:0" }, rows.Select(row => $"{row["obj_code"]}:{row["links_in"]}:{row["links_out"]}"));
        }

        [Fact]
        public async Task RouteAddedToAWidgetCarriesItsObjectsShifted()
        {
            var clientId = await m_host.OpenSessionAsync();
            var link = await BpmnRoutes.SaveRouteAsync(m_code);
            // A bare widget router whose code, name and guid are all m_code; RETURNING gives its
            // link.
            var widget = (int)await DataScalarAsync("INSERT INTO dbo.bpms_wdt_router (code, name, guid) VALUES ($1, $1, $1) RETURNING link", m_code);

            // DisposeAsync only removes routes by code, so the widget rows are deleted here even
            // when an assertion fails.
            try
            {
                var result = await PostAsync(clientId, "/BPMN/AddRouteToWidget", new Dictionary<string, string>
                {
                    ["widgetLink"] = widget.ToString(), ["routeLink"] = link.ToString(), ["deltaY"] = "100"
                });

                // Result is the number of objects copied into the widget, one for each of the
                // route's three.
                Assert.Equal(3, (int)result["Result"]);
                var outcome = await new BPMNAdapter().LoadOutcomeAsync(TestDatabase.CreateArguments(),
                    new BPMNIdentifier("DOCUMENTS_WIDGET_ROUTER", widget.ToString()) { BPMNMode = BPMNMode.WidgetRouter });
                // With deltaY 100 every copied object lands at dypos 120.
                Assert.Equal(new[] { 120, 120, 120 }, outcome.Data.Tables["bpms_wdt_object"].Rows.Cast<DataRow>().Select(row => (int)row["dypos"]));
                // Two links join the three copied objects.
                Assert.Equal(2, outcome.Data.Tables["bpms_wdt_object_link"].Rows.Count);
            }
            finally
            {
                // Objects, links and link details are deleted before the widget router row that
                // they name by its link.
                await DataScalarAsync("DELETE FROM dbo.bpms_wdt_object WHERE router = $1; ", widget);
                await DataScalarAsync("DELETE FROM dbo.bpms_wdt_object_link WHERE router = $1", widget);
                await DataScalarAsync("DELETE FROM dbo.bpms_wdt_object_link_detail WHERE router = $1", widget);
                await DataScalarAsync("DELETE FROM dbo.bpms_wdt_router WHERE link = $1", widget);
            }
        }

        [Fact]
        public async Task WidgetPaletteIsTheWidgetRouterTypes()
        {
            var clientId = await m_host.OpenSessionAsync();

            var response = await m_host.SendAsync(clientId, HttpMethod.Get, "/BPMN/LoadWidgetObjTypes");

            var types = JArray.Parse(await response.Content.ReadAsStringAsync());
            // Only these two types, in this order, make up the widget palette.
            Assert.Equal(new[] { "Task", "SubProcess" }, types.Select(type => (string)type["obj_type_code"]));
        }

        [Fact]
        public async Task LoaderMarksASystemRouteReadOnly()
        {
            var clientId = await m_host.OpenSessionAsync();
            // The loader takes the stored session object, not the clientId.
            var user = await m_host.GetSessionAsync(clientId);
            // The SYS_ prefix marks a system route. Its code differs from m_code, so DisposeAsync
            // would miss it and the finally block deletes it.
            var system = await BpmnRoutes.SaveRouteAsync("SYS_" + m_code);
            var plain = await BpmnRoutes.SaveRouteAsync(m_code);
            var settingsAdapter = m_host.Services.GetRequiredService<DocumentSettingsAdapter>();

            try
            {
                var systemResult = await new BPMNLoader(new BPMNAdapter(), settingsAdapter, user, new BPMNIdentifier(BpmnRoutes.ObjCode, system.ToString())).Load(default);
                var plainIdentifier = new BPMNIdentifier(BpmnRoutes.ObjCode, plain.ToString());
                var plainResult = await new BPMNLoader(new BPMNAdapter(), settingsAdapter, user, plainIdentifier).Load(default);

                Assert.True(systemResult.IsSystemRoute);
                Assert.True(systemResult.IsReadOnly);
                Assert.False(plainResult.IsSystemRoute);
                Assert.False(plainResult.IsReadOnly);
                Assert.Equal(plain.ToString(), plainResult.Outcome.Link);
                Assert.Equal(3, plainResult.Outcome.Data.Tables["bpms_object"].Rows.Count);
                // A relation with bpms_object as child shows that the loaded tables come back
                // linked.
                Assert.Contains(plainResult.Outcome.Data.Relations.Cast<DataRelation>(), relation => relation.ChildTable.TableName == "bpms_object");
            }
            finally
            {
                await BpmnRoutes.DeleteRoutesAsync("SYS_" + m_code);
            }
        }

        [Fact]
        public async Task LoaderGivesACopyANewLink()
        {
            var clientId = await m_host.OpenSessionAsync();
            var user = await m_host.GetSessionAsync(clientId);
            var link = await BpmnRoutes.SaveRouteAsync(m_code);
            var identifier = new BPMNIdentifier(BpmnRoutes.ObjCode, link.ToString());
            // CMode "copy" asks the loader for a copy of the saved route.
            identifier.FilterData.CMode = "copy";

            var result = await new BPMNLoader(new BPMNAdapter(), m_host.Services.GetRequiredService<DocumentSettingsAdapter>(), user, identifier).Load(default);

            var saved = await new BPMNAdapter().LoadRouteAsync(TestDatabase.CreateArguments(), link);
            var head = result.Outcome.Data.Tables["bpms_router"].Rows[0];
            // The loader rewrites the caller's identifier itself: CMode becomes "Router" and Link
            // "-1000".
            Assert.Equal("Router", identifier.FilterData.CMode);
            Assert.Equal("-1000", identifier.Link);
            Assert.Equal("-1000", result.Outcome.Link);
            // The copy gets a guid different from the saved route's.
            Assert.NotEqual(saved.Tables["bpms_router"].Rows[0]["guid"], head["guid"]);
            Assert.Equal(3, result.Outcome.Data.Tables["bpms_object"].Rows.Count);
        }

        /// <summary>
        /// Runs text SQL with positional $n arguments on the test database and returns the first
        /// value. Callers use it both for RETURNING and for deletes whose result they ignore.
        /// </summary>
        private static Task<object> DataScalarAsync(string sql, params object[] arguments)
        {
            return Allabex.Core.Data.Client.DataProvider.ExecuteScalarAsync(TestDatabase.CreateArguments(arguments), CommandType.Text, sql);
        }
    }
}
