using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using web_core.Tests.Data;
using Xunit;

namespace web_core.Tests.Bpmn
{
    /// <summary>
    /// Routes behind the editor's licence check: saved, loaded back and cloned through BPMNAdapter.
    /// </summary>
    public class BpmnAdapterTests : IAsyncLifetime
    {
        private readonly string m_code = BpmnRoutes.NewCode();

        public Task InitializeAsync() => Task.CompletedTask;

        public Task DisposeAsync() => BpmnRoutes.DeleteRoutesAsync(m_code);

        [Fact]
        public async Task SavedRouteLoadsBackWithItsObjectsAndConnections()
        {
            var link = await BpmnRoutes.SaveRouteAsync(m_code);

            var outcome = await new BPMNAdapter().LoadOutcomeAsync(TestDatabase.CreateArguments(), new BPMNIdentifier(BpmnRoutes.ObjCode, link.ToString()));

            var data = outcome.Data;
            Assert.Equal(link.ToString(), outcome.Link);
            Assert.Equal(m_code, data.Tables["bpms_router"].Rows[0]["router_code"]);
            Assert.Equal(new[] { "start", "check", "end" }, data.Tables["bpms_object"].Rows.Cast<DataRow>().Select(row => (string)row["obj_code"]));
            Assert.Equal(110, data.Tables["bpms_object"].Rows[1]["dXPos"]);
            Assert.Equal(new[] { "start>check", "check>end" },
                data.Tables["bpms_object_link"].Rows.Cast<DataRow>().Select(row => row["objcode_from"] + ">" + row["objcode_to"]));
            Assert.Equal(4, data.Tables["bpms_object_link_detail"].Rows.Count);
        }

        [Fact]
        public async Task CloneCopiesTheRouteUnderTheNewCode()
        {
            var link = await BpmnRoutes.SaveRouteAsync(m_code);
            var adapter = new BPMNAdapter();

            var result = await adapter.CloneAsync(TestDatabase.CreateArguments(m_code + "_copy", link, false));

            Assert.NotEqual(link, result.Result);
            var original = await adapter.LoadRouteAsync(TestDatabase.CreateArguments(), link);
            var copy = await adapter.LoadRouteAsync(TestDatabase.CreateArguments(), result.Result);
            Assert.Equal(m_code + "_copy", copy.Tables["bpms_router"].Rows[0]["router_code"]);
            Assert.NotEqual(original.Tables["bpms_router"].Rows[0]["guid"], copy.Tables["bpms_router"].Rows[0]["guid"]);
            Assert.Equal(3, copy.Tables["bpms_object"].Rows.Count);
            Assert.Equal(2, copy.Tables["bpms_object_link"].Rows.Count);
            Assert.Equal(4, copy.Tables["bpms_object_link_detail"].Rows.Count);
        }

        [Fact]
        public async Task CloneOfAMissingRouteIsRefused()
        {
            var ex = await Assert.ThrowsAsync<SoftException>(() => new BPMNAdapter().CloneAsync(TestDatabase.CreateArguments(m_code, -424242, false)));

            Assert.Contains("-424242", ex.Message);
        }

        [Fact]
        public async Task NewRouteHasAHeadRowWithItsNegativeLinkAndEmptyTables()
        {
            var outcome = await new BPMNAdapter().LoadOutcomeAsync(TestDatabase.CreateArguments(), new BPMNIdentifier(BpmnRoutes.ObjCode, "-1"));

            var head = Assert.Single(outcome.Data.Tables["bpms_router"].Rows.Cast<DataRow>());
            Assert.Equal(-1, head["link"]);
            Assert.True(Guid.TryParse((string)head["guid"], out _));
            Assert.Empty(outcome.Data.Tables["bpms_object"].Rows);
        }

        [Fact]
        public async Task PaletteOfTheWidgetRouterHasItsOwnTypes()
        {
            var adapter = new BPMNAdapter();

            var widget = await adapter.GetObjTypeAsync(TestDatabase.CreateArguments("DOCUMENTS_WIDGET_ROUTER", true));
            var route = await adapter.GetObjTypeAsync(TestDatabase.CreateArguments(BpmnRoutes.ObjCode, true));

            Assert.Equal(new[] { "Task", "SubProcess" }, widget.Data.Tables[0].Rows.Cast<DataRow>().Select(row => (string)row["obj_type_code"]));
            Assert.Contains("StartEvent", route.Data.Tables[0].Rows.Cast<DataRow>().Select(row => (string)row["obj_type_code"]));
        }

        [Fact]
        public async Task ScheduleTextDescribesAWeeklySchedule()
        {
            var schedules = new DataTable("bpms_schedules");
            foreach (var column in new[] { "freq_type", "freq_interval", "freq_recurrence_factor", "active_start_time", "active_start_date" })
            {
                schedules.Columns.Add(column, typeof(int));
            }

            schedules.Rows.Add(8, 2 | 8, 1, 93000, 20240115);
            var data = new DataSet();
            data.Tables.Add(schedules);

            var text = await new BPMNAdapter().GetScheduleTextAsync(TestDatabase.CreateArguments(new RelationalOutcome(data)));

            Assert.Equal("Еженедельно: понедельник, среда, в 09:30:00, начиная с 15.01.2024", text);
        }
    }
}
