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
    /// Routes behind the editor's licence check, through BPMNAdapter: a new route, a missing route's clone and a schedule's text.
    /// </summary>
    public class BpmnAdapterTests : IAsyncLifetime
    {
        /// <summary>
        /// NewCode gives each test instance its own code, so DisposeAsync deletes only the routes
        /// this instance saved.
        /// </summary>
        private readonly string m_code = BpmnRoutes.NewCode();

        public Task InitializeAsync() => Task.CompletedTask;

        public Task DisposeAsync() => BpmnRoutes.DeleteRoutesAsync(m_code);

        [Fact]
        public async Task CloneOfAMissingRouteIsRefused()
        {
            // -424242 is a link no saved route has. The refusal must name that link in its
            // message.
            var ex = await Assert.ThrowsAsync<SoftException>(() => new BPMNAdapter().CloneAsync(TestDatabase.CreateArguments(m_code, -424242, false)));

            Assert.Contains("-424242", ex.Message);
        }

        [Fact]
        public async Task NewRouteHasAHeadRowWithItsNegativeLinkAndEmptyTables()
        {
            // Link "-1" asks for a new route. The adapter supplies one head row with a fresh guid
            // and empty child tables.
            var outcome = await new BPMNAdapter().LoadOutcomeAsync(TestDatabase.CreateArguments(), new BPMNIdentifier(BpmnRoutes.ObjCode, "-1"));

            var head = Assert.Single(outcome.Data.Tables["bpms_router"].Rows.Cast<DataRow>());
            Assert.Equal(-1, head["link"]);
            Assert.True(Guid.TryParse((string)head["guid"], out _));
            Assert.Empty(outcome.Data.Tables["bpms_object"].Rows);
        }

        [Fact]
        public async Task ScheduleTextDescribesAWeeklySchedule()
        {
            var schedules = new DataTable("bpms_schedules");
            foreach (var column in new[] { "freq_type", "freq_interval", "freq_recurrence_factor", "active_start_time", "active_start_date" })
            {
                schedules.Columns.Add(column, typeof(int));
            }

            // Weekly row: freq_type 8 with day mask 2|8 (=10) for the two days in the expected
            // text. 93000 reads as HHMMSS, giving 09:30:00. 20240115 reads as yyyyMMdd, giving
            // 15.01.2024.
            schedules.Rows.Add(8, 2 | 8, 1, 93000, 20240115);
            var data = new DataSet();
            data.Tables.Add(schedules);

            var text = await new BPMNAdapter().GetScheduleTextAsync(TestDatabase.CreateArguments(new RelationalOutcome(data)));

            Assert.Equal("Еженедельно: понедельник, среда, в 09:30:00, начиная с 15.01.2024", text);
        }
    }
}
