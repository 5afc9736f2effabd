/*
 * Runs the calendar, other-databases and server-jobs endpoints end to end against the shared
 * DeskHost. Each test opens its own session and sends every request under that client id.
 * SendAsync posts a form, or sends a GET when there is none, fails the test with the server's text
 * on any status but 200, and parses the JSON answer. Tests that create rows give them
 * Guid-suffixed titles or names so they cannot clash with other rows, and then remove them either
 * through the endpoint or with SQL run through TestDatabase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using web_core.Tests.Data;
using web_core.Tests.Desktops;
using Xunit;

namespace web_core.Tests.Settings
{
    /// <summary>
    /// /WorkScheduler, /VariousDB and /ServerJobsEdit through the running program, on db/30-settings.sql.
    /// </summary>
    [Collection(DeskCollection.NAME)]
    public class CalendarPrintJobsTests
    {
        /// <summary>
        /// The host shared by every class in DeskCollection; xUnit passes the same instance to each
        /// test class constructor.
        /// </summary>
        private readonly DeskHost m_host;

        public CalendarPrintJobsTests(DeskHost host)
        {
            m_host = host;
        }

        private async Task<JToken> SendAsync(string clientId, HttpMethod method, string path, IEnumerable<KeyValuePair<string, string>> form = null)
        {
            // A null form gives null content, so a GET carries no body.
            var response = await m_host.SendAsync(clientId, method, path, form == null ? null : new FormUrlEncodedContent(form));
            var body = await response.Content.ReadAsStringAsync();
            // The body is the assertion message, so a failing status shows the server's error text
            // and not just the code.
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JToken.Parse(body);
        }

        [Fact]
        public async Task CalendarEventsAreSavedListedAndRemoved()
        {
            var clientId = await m_host.OpenSessionAsync();
            // Guid format "N" gives 32 hex digits with no dashes, so the title is unique and
            // Single below finds exactly this event.
            var title = "Праздник " + Guid.NewGuid().ToString("N");

            // Keys of the form updated[0].Field bind to the first element of the posted updated
            // list; IsHoliday "true" binds as a boolean.
            var saved = await SendAsync(clientId, HttpMethod.Post, "/WorkScheduler/Save", new Dictionary<string, string>
            {
                ["updated[0].Title"] = title,
                ["updated[0].StartDate"] = "2030-01-01T00:00:00",
                ["updated[0].EndDate"] = "2030-01-08T00:00:00",
                ["updated[0].IsHoliday"] = "true"
            });
            Assert.False((bool)saved["Fail"]);

            var events = (await SendAsync(clientId, HttpMethod.Get, "/WorkScheduler/LoadOutcome"))["Events"];
            var holiday = events.Single(e => (string)e["Title"] == title);
            Assert.True((bool)holiday["IsHoliday"]);
            // The end date is read back exactly as it was posted: 2030-01-08 at midnight.
            Assert.Equal(new DateTime(2030, 1, 8), (DateTime)holiday["EndDate"]);

            // Removal needs the Id the listing gave the event, posted as removed[0].Id; no updated
            // entries are sent.
            await SendAsync(clientId, HttpMethod.Post, "/WorkScheduler/Save", new Dictionary<string, string> { ["removed[0].Id"] = (string)holiday["Id"] });
            Assert.DoesNotContain((await SendAsync(clientId, HttpMethod.Get, "/WorkScheduler/LoadOutcome"))["Events"], e => (string)e["Title"] == title);
        }

        [Fact]
        public async Task EventEndingBeforeItStartsIsRefused()
        {
            var clientId = await m_host.OpenSessionAsync();

            var saved = await SendAsync(clientId, HttpMethod.Post, "/WorkScheduler/Save", new Dictionary<string, string>
            {
                ["updated[0].Title"] = "Наоборот",
                ["updated[0].StartDate"] = "2030-02-02T00:00:00",
                ["updated[0].EndDate"] = "2030-02-01T00:00:00"
            });

            // The end date 2030-02-01 falls one day before the start 2030-02-02, so the save
            // answers Fail true, and the next line checks that no event with this title was
            // stored.
            Assert.True((bool)saved["Fail"]);
            Assert.DoesNotContain((await SendAsync(clientId, HttpMethod.Get, "/WorkScheduler/LoadOutcome"))["Events"], e => (string)e["Title"] == "Наоборот");
        }

        [Fact]
        public async Task DatesAreReadThroughCoreLoadAsItWritesThem()
        {
            var clientId = await m_host.OpenSessionAsync();
            var title = "Совещание " + Guid.NewGuid().ToString("N");
            async Task<JToken> LoadAsync(string url, object loadParams)
            {
                // loadParams is serialized twice: the inner JSON is a string inside the outer
                // body, which is the shape /Core/Load reads, as in SignHost.PostLoadAsync.
                var body = JsonConvert.SerializeObject(new { url, loadParams = JsonConvert.SerializeObject(loadParams) });
                var response = await m_host.SendAsync(clientId, HttpMethod.Post, "/Core/Load", new StringContent(body, Encoding.UTF8, "application/json"));
                var text = await response.Content.ReadAsStringAsync();
                Assert.True(response.StatusCode == HttpStatusCode.OK, text);
                return JToken.Parse(text);
            }

            // StartDate is posted as dd.MM.yyyy and EndDate as ISO 8601, so the save must accept
            // both formats.
            await LoadAsync("/WorkScheduler/Save", new { updated = new[] { new { Title = title, StartDate = "18.01.2031", EndDate = "2031-01-18T12:30:00", AllDay = false } } });
            var workEvent = (await LoadAsync("/WorkScheduler/LoadOutcome", new { }))["Events"].Single(e => (string)e["Title"] == title);
            // Both dates come back as dd.MM.yyyy text, so EndDate shows 18.01.2031 without its
            // 12:30 time.
            Assert.Equal(("18.01.2031", "18.01.2031"), ((string)workEvent["StartDate"], (string)workEvent["EndDate"]));
            // DELETE ... RETURNING removes the test row and returns its stored end_date in one
            // statement, which shows the 12:30 time was kept in the database.
            Assert.Equal(new DateTime(2031, 1, 18, 12, 30, 0), await TestDatabase.ScalarAsync("DELETE FROM dbo.work_event WHERE title = $1 RETURNING end_date", title));

            var time = (string)(await LoadAsync("/MainMenu/Get", new { }))["ModificationTime"];
            // Sending back the ModificationTime just received returns the same time.
            Assert.Equal(time, (string)(await LoadAsync("/MainMenu/Get", new { modificationTime = time }))["ModificationTime"]);
        }

        [Fact]
        public async Task OtherDatabasesAreListedAndTheirVariantsRead()
        {
            var clientId = await m_host.OpenSessionAsync();

            // The list for REPORT_BALANCE has the test database itself as its first entry, and the
            // next line checks this.
            var databases = await SendAsync(clientId, HttpMethod.Get, "/VariousDB/GetList?identifier.SqueryCode=REPORT_BALANCE");
            var database = databases.First();
            Assert.Equal(TestDatabase.CreateConnectionSettings().DataBase, (string)database["DataBase"]);

            // Interpolating the JToken values inserts their text, so the query repeats the server,
            // database and source type of the listed entry.
            var query = $"variousDbItem.Server={database["Server"]}&variousDbItem.DataBase={database["DataBase"]}&variousDbItem.DataSourceType={database["DataSourceType"]}";
            // Without isMaket the call gives the form layouts, and with isMaket=false it gives
            // user variants; Assert.Single checks there is exactly one and returns it.
            var makets = await SendAsync(clientId, HttpMethod.Get, $"/VariousDB/GetVariants?{query}&squeryCode=REPORT_BALANCE");
            Assert.Equal("Баланс: форма 0503130", (string)Assert.Single(makets)["name"]);

            var variants = await SendAsync(clientId, HttpMethod.Get, $"/VariousDB/GetVariants?{query}&squeryCode=REPORT_BALANCE&isMaket=false");
            Assert.Equal("Баланс: вариант пользователя", (string)Assert.Single(variants)["name"]);
        }

        [Fact]
        public async Task JobsCatalogueIsListedAndAJobEdited()
        {
            // The session is marked as a system administrator before it is saved; the last test
            // shows that plain sessions get "Доступ запрещен".
            var clientId = await m_host.OpenSessionAsync(session => session.ConnectionSettings.UserIsSysAdmin = true);
            var name = "Задание " + Guid.NewGuid().ToString("N");

            var catalogue = await SendAsync(clientId, HttpMethod.Get, "/ServerJobsEdit/LoadOutcome");
            Assert.Contains(catalogue["res"]["Data"]["Table"], job => (string)job["name"] == "Пересчёт остатков");

            // Fields[...] keys bind the job's header values, and Rows[0][...] keys bind its first
            // step.
            var saved = await SendAsync(clientId, HttpMethod.Post, "/ServerJobsEdit/Save", new Dictionary<string, string>
            {
                ["documentSaveIdentifier.Fields[name]"] = name,
                ["documentSaveIdentifier.Fields[schedule]"] = "по понедельникам",
                ["documentSaveIdentifier.Rows[0][step_name]"] = "Анализ",
                ["documentSaveIdentifier.Rows[0][command]"] = "ANALYZE dbo.desktop"
            });
            Assert.False((bool)saved["Fail"]);
            // On success Message carries the new job's link, which is later used as a uuid job_id
            // in the cleanup.
            var link = (string)saved["Message"];
            try
            {
                // Loading with a link gives one job: Table holds its header and Table1 its steps.
                var job = await SendAsync(clientId, HttpMethod.Get, "/ServerJobsEdit/LoadOutcome?identifier.Link=" + link);
                Assert.Equal(name, (string)job["res"]["Data"]["Table"][0]["name"]);
                Assert.Equal("ANALYZE dbo.desktop", (string)job["res"]["Data"]["Table1"][0]["command"]);

                // Saving the same job again with a DROP TABLE command is refused, and the reload
                // below shows the stored step is still the ANALYZE command.
                var refused = await SendAsync(clientId, HttpMethod.Post, "/ServerJobsEdit/Save", new Dictionary<string, string>
                {
                    ["documentSaveIdentifier.Link"] = link,
                    ["documentSaveIdentifier.Fields[name]"] = name,
                    ["documentSaveIdentifier.Rows[0][command]"] = "DROP TABLE dbo.desktop"
                });
                Assert.True((bool)refused["Fail"]);
                var kept = await SendAsync(clientId, HttpMethod.Get, "/ServerJobsEdit/LoadOutcome?identifier.Link=" + link);
                Assert.Equal("ANALYZE dbo.desktop", (string)kept["res"]["Data"]["Table1"][0]["command"]);
            }
            finally
            {
                // The cleanup runs in finally, so the job row is deleted even when an assertion
                // fails; the link is cast to uuid to match job_id.
                await TestDatabase.ScalarAsync("DELETE FROM dbo.server_job WHERE job_id = $1::uuid", link);
            }
        }

        [Fact]
        public async Task ServerJobsAreForTheSystemAdministratorOnly()
        {
            var clientId = await m_host.OpenSessionAsync();

            var load = await SendAsync(clientId, HttpMethod.Get, "/ServerJobsEdit/LoadOutcome");
            var check = await SendAsync(clientId, HttpMethod.Get, "/ServerJobsEdit/CheckCommand?command=SELECT%201");

            // Both answers pass SendAsync's 200 check, so a refused request is reported as Fail
            // true with a message, not as an HTTP error status.
            Assert.Equal((true, "Доступ запрещен"), ((bool)load["Fail"], (string)load["Message"]));
            Assert.Equal((true, "Доступ запрещен"), ((bool)check["Fail"], (string)check["Message"]));
        }
    }
}
