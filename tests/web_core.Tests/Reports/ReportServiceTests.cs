/*
 * Tests the print-task queue endpoints through a host of its own. Rows are written to
 * dbo.print_tasks directly, then read back, described or deleted over HTTP by a client that
 * carries a session's clientId header. Tasks belong to the database user the tests connect with,
 * and the IAsyncLifetime hooks delete that user's tasks before and after each test. Another user's
 * rows and settings in dbo.user_nastr are removed in finally blocks, because that clean-up touches
 * only this user's tasks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Allabex.Core.Data.Client;
using Newtonsoft.Json.Linq;
using web_core.Tests.Data;
using web_core.Tests.Desktops;
using Xunit;

namespace web_core.Tests.Reports
{
    /// <summary>
    /// The print-job queue through /ReportService/*, signed in as the database user the tests connect with.
    /// </summary>
    public class ReportServiceTests : IClassFixture<DeskHost>, IAsyncLifetime
    {
        private readonly DeskHost m_host;
        /// <summary>
        /// Tasks are inserted under this name, and the listing test expects exactly these tasks and
        /// not the one stored for someone_else.
        /// </summary>
        private readonly string m_userName = TestDatabase.CreateConnectionSettings().UserName;

        public ReportServiceTests(DeskHost host)
        {
            m_host = host;
        }

        /// <summary>
        /// xUnit runs this before every test and DisposeAsync after it, on a new instance of the
        /// class each time.
        /// </summary>
        public Task InitializeAsync() => ClearTasksAsync();

        public Task DisposeAsync() => ClearTasksAsync();

        private Task ClearTasksAsync()
        {
            return DataProvider.ExecuteNonQueryAsync(TestDatabase.CreateArguments(m_userName), CommandType.Text,
                "DELETE FROM dbo.print_tasks WHERE user_name = $1");
        }

        private Task AddTaskAsync(string id, string name, string userName, DateTime date)
        {
            // Every inserted task has the same type, state and message; only id, owner, name and
            // date vary. Callers give ids a Guid suffix so that repeated runs do not collide.
            return DataProvider.ExecuteNonQueryAsync(TestDatabase.CreateArguments(id, userName, name, date), CommandType.Text,
                "INSERT INTO dbo.print_tasks (id, print_type, user_name, name, state, msg, date) VALUES ($1, 'Report', $2, $3, 'Готово', 'Сформирован', $4)");
        }

        /// <summary>
        /// A client whose requests carry the id of a signed-in session.
        /// </summary>
        private async Task<HttpClient> CreateSignedInClientAsync()
        {
            var client = m_host.CreateClient();
            // Without this header the listing answers 500, as the last test shows.
            client.DefaultRequestHeaders.Add("clientId", await m_host.OpenSessionAsync());
            return client;
        }

        private static async Task<JObject> GetJsonAsync(HttpClient client, string url)
        {
            var response = await client.GetAsync(url);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        private static Task<HttpResponseMessage> DeleteAsync(HttpClient client, params string[] ids)
        {
            // Each id is sent as a separate form field named ids.
            return client.PostAsync("/ReportService/DeletePrintTasks",
                new FormUrlEncodedContent(ids.Select(id => new KeyValuePair<string, string>("ids", id))));
        }

        private static string[] TaskNames(JObject outcome)
        {
            return ((JArray)outcome["Data"]["Table"]).Select(row => (string)row["name"]).ToArray();
        }

        [Fact]
        public async Task ListsTheUsersTasksNewestFirst()
        {
            var client = await CreateSignedInClientAsync();
            await AddTaskAsync("t1-" + Guid.NewGuid(), "Отчёт 1", m_userName, new DateTime(2024, 1, 1));
            await AddTaskAsync("t2-" + Guid.NewGuid(), "Отчёт 2", m_userName, new DateTime(2024, 2, 1));
            var othersTask = "o-" + Guid.NewGuid();
            await AddTaskAsync(othersTask, "Чужой отчёт", "someone_else", new DateTime(2024, 3, 1));
            try
            {
                var outcome = await GetJsonAsync(client, "/ReportService/LoadOutcome");

                // Newest first: the later-dated task precedes the earlier one, and the other
                // user's even later task is absent.
                Assert.Equal(new[] { "Отчёт 2", "Отчёт 1" }, TaskNames(outcome));
                var row = outcome["Data"]["Table"][0];
                Assert.Equal(0, (int)row["checked"]);
                Assert.Equal("Готово", (string)row["state"]);
            }
            finally
            {
                await DataProvider.ExecuteNonQueryAsync(TestDatabase.CreateArguments(othersTask), CommandType.Text,
                    "DELETE FROM dbo.print_tasks WHERE id = $1");
            }
        }

        [Fact]
        public async Task SchemaHasTheQueuesFiveColumns()
        {
            var client = await CreateSignedInClientAsync();

            var schema = await GetJsonAsync(client, "/ReportService/LoadSchema?ObjectCode=PRINT_TASKS");

            Assert.Equal("PRINT_TASKS", (string)schema["ObjectCode"]);
            // Comparing the property names as an array checks their order as well as the set.
            Assert.Equal(new[] { "checked", "name", "state", "msg", "date" },
                ((JObject)schema["ControlSchemas"]).Properties().Select(column => column.Name).ToArray());
            Assert.Equal("Дата", (string)schema["ControlSchemas"]["date"]["Title"]);
            Assert.Equal("gc_datetime", (string)schema["ControlSchemas"]["date"]["AspType"]);
        }

        [Fact]
        public async Task SchemaIsSentEvenWhenTheClientsCopyIsNewer()
        {
            var client = await CreateSignedInClientAsync();

            // A modificationTime far in the future would mark the client's copy as newer. Even so,
            // IsNotModified is false and all five columns come back.
            var schema = await GetJsonAsync(client, "/ReportService/LoadSchema?ObjectCode=PRINT_TASKS&modificationTime=2999-01-01");

            Assert.False((bool)schema["IsNotModified"]);
            Assert.Equal(5, ((JObject)schema["ControlSchemas"]).Count);
        }

        [Fact]
        public async Task DeletedTaskLeavesTheList()
        {
            var client = await CreateSignedInClientAsync();
            var first = "t1-" + Guid.NewGuid();
            await AddTaskAsync(first, "Отчёт 1", m_userName, new DateTime(2024, 1, 1));
            await AddTaskAsync("t2-" + Guid.NewGuid(), "Отчёт 2", m_userName, new DateTime(2024, 2, 1));

            // Only the first of the two tasks is deleted, and the second stays in the listing.
            var response = await DeleteAsync(client, first);
            var result = JObject.Parse(await response.Content.ReadAsStringAsync());

            Assert.False((bool)result["Fail"]);
            Assert.Equal(new[] { first }, result["Deleted"].Select(id => (string)id).ToArray());
            Assert.Equal(new[] { "Отчёт 2" }, TaskNames(await GetJsonAsync(client, "/ReportService/LoadOutcome")));
        }

        [Fact]
        public async Task UnknownTaskIsReportedAndOthersAreDeleted()
        {
            var client = await CreateSignedInClientAsync();
            var known = "t1-" + Guid.NewGuid();
            await AddTaskAsync(known, "Отчёт 1", m_userName, new DateTime(2024, 1, 1));

            // Deletion goes on past an unknown id: the known task is still deleted, Fail is true
            // and the message names the missing id.
            var result = JObject.Parse(await (await DeleteAsync(client, known, "no-such-task")).Content.ReadAsStringAsync());

            Assert.True((bool)result["Fail"]);
            Assert.Contains("no-such-task", (string)result["Message"]);
            Assert.Equal(new[] { known }, result["Deleted"].Select(id => (string)id).ToArray());
        }

        [Fact]
        public async Task ClientPrintModeListsNoTasks()
        {
            var client = await CreateSignedInClientAsync();
            await AddTaskAsync("t1-" + Guid.NewGuid(), "Отчёт 1", m_userName, new DateTime(2024, 1, 1));
            // A PRINT_MODE of Client for the current database user empties the listing even though
            // a task exists. The row is inserted without ON CONFLICT, so it is deleted in finally.
            await DataProvider.ExecuteNonQueryAsync(TestDatabase.CreateArguments(), CommandType.Text,
                "INSERT INTO dbo.user_nastr (uid, obj_code, sname, value) VALUES (dbo.user_id(current_user), 'REPORTS_SERVICE', 'PRINT_MODE', 'Client')");
            try
            {
                var outcome = await GetJsonAsync(client, "/ReportService/LoadOutcome");

                Assert.Empty(TaskNames(outcome));
            }
            finally
            {
                await DataProvider.ExecuteNonQueryAsync(TestDatabase.CreateArguments(), CommandType.Text,
                    "DELETE FROM dbo.user_nastr WHERE uid = dbo.user_id(current_user) AND obj_code = 'REPORTS_SERVICE'");
            }
        }

        [Fact]
        public async Task WithoutSessionTheListFails()
        {
            // A client without the clientId header gets status 500.
            var response = await m_host.CreateClient().GetAsync("/ReportService/LoadOutcome");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        }
    }
}
