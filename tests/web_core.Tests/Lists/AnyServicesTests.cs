/*
 * Tests the /Any service endpoints through the shared DeskHost. Each test opens its own session
 * and calls an endpoint in one of three ways: by GET query (GetJsonAsync), with a JSON body
 * (LoadJsonAsync), or expecting an error text (LoadErrorAsync). Several tests rely on seeded
 * payments П-1 to П-6 and regions 01 to 03, whose links come from ListsApi. Where a mode works on
 * checked rows, /BPMSDict/Init must run first: it builds a list cache with the checks, and its
 * idCache is passed on.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using web_core.Tests.Desktops;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Lists
{
    /// <summary>
    /// /Any: service modes over checked rows, activation info, client conditions, analytic signs and the calendar.
    /// </summary>
    [Collection(ListsCollection.NAME)]
    public class AnyServicesTests
    {
        private readonly DeskHost m_host;

        public AnyServicesTests(DeskHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task ServiceModuleRunsTheModeOverTheRowsCheckedInTheList()
        {
            var clientId = await m_host.OpenSessionAsync();
            // The checks on П-1, П-2 and П-4 are stored in the new cache, and the mode reads them
            // through cacheList.
            var init = await m_host.GetJsonAsync(clientId, "/BPMSDict/Init?ObjectCode=DOC_PAYMENT&checkedOnClient=" + Uri.EscapeDataString("П-1,П-2,П-4"));

            var result = await m_host.GetJsonAsync(clientId, $"/Any/ServiceModule?ObjectCode=DOC_PAYMENT&Mode=SUMVED&cacheList={init["idCache"]}");

            // The 3 checked records are grouped by region into 2 result rows, with totals of
            // 350.50 and 49.50.
            Assert.Equal("<p>Сводная ведомость: записей 3, строк результата 2.</p>", (string)result["HtmlBody"]);
            var rows = result["Data"]["Table"];
            Assert.Equal(350.50m, (decimal)rows.Single(row => (string)row["region_name"] == "Северный район")["amount"]);
            Assert.Equal(49.50m, (decimal)rows.Single(row => (string)row["region_name"] == "Южный район")["amount"]);
        }

        [Fact]
        public async Task ServiceModuleOldTakesDictionaryLinksByTheDictionarysOwnLinkColumn()
        {
            var clientId = await m_host.OpenSessionAsync();
            var south = await ListsApi.RegionLinkAsync("02");
            // A region cache with only the southern region checked. Of the given links П-1, П-3
            // and П-4, only the 2 southern ones are counted.
            var dict = await m_host.GetJsonAsync(clientId, "/BPMSDict/Init?ObjectCode=DICT_REGION&checkedOnClient=" + south);
            var links = new[] { "П-1", "П-3", "П-4" }.Select(number => ListsApi.PaymentLinkAsync(number).Result).ToList();

            var result = await m_host.LoadJsonAsync(clientId, "/Any/ServiceModuleOld", new
            {
                identifier = new { ObjectCode = "DOC_PAYMENT", Mode = "SUMVED", Links = links },
                cacheDict = new { Id = (string)dict["idCache"] }
            });

            var row = Assert.Single(result["Data"]["Table"]);
            Assert.Equal("Южный район", (string)row["region_name"]);
            Assert.Equal(2, (int)row["doc_count"]);
        }

        [Fact]
        public async Task SumStatementAndFormFunctionsOfTheMode()
        {
            var clientId = await m_host.OpenSessionAsync();
            // The links string is comma-joined. It is sent as is to LoadSumVed and split again for
            // ServiceModuleFormDoc.
            var links = string.Join(",", new[] { "П-1", "П-5" }.Select(number => ListsApi.PaymentLinkAsync(number).Result));

            var statement = await m_host.GetJsonAsync(clientId, $"/Any/LoadSumVed?link=77&objCode=DOC_PAYMENT&links={links}&modeCode=SUMVED");
            // The link passed as 77 appears in every row, and the amounts of П-1 and П-5 add up to
            // 1100.
            Assert.All(statement["Table"], row => Assert.Equal("77", (string)row["statement_link"]));
            Assert.Equal(1100m, statement["Table"].Sum(row => (decimal)row["amount"]));

            var form = await m_host.LoadJsonAsync(clientId, "/Any/ServiceModuleFormDoc", new { identifier = new { ObjectCode = "DOC_PAYMENT", Mode = "SUMVED", Links = links.Split(',') } });
            // ListData has one entry for each of the 2 links, and MacroList is keyed by the mode
            // code.
            Assert.Equal(2, form["ListData"].Count());
            Assert.Equal("Print", (string)form["MacroList"]["SUMVED"][0]["Name"]);
        }

        [Fact]
        public async Task UnknownModeAnswersWithTheAdaptersMessage()
        {
            var clientId = await m_host.OpenSessionAsync();

            var message = await m_host.LoadErrorAsync(clientId, "/Any/ServiceModule", new { identifier = new { ObjectCode = "DOC_PAYMENT", Mode = "NOPE" } });

            Assert.Equal("Сервисный режим NOPE объекта DOC_PAYMENT не найден.", message);
        }

        [Fact]
        public async Task ActivationInfoIsForSystemAdministratorsOnly()
        {
            // The upsert lets the test run again without a key conflict, and it resets the values
            // to 5 and 'рег. 42'.
            await TestDatabase.ScalarAsync("INSERT INTO dbo.complex_activation (complex_id, workplace_count, registration_data) VALUES (987001, 5, 'рег. 42') " +
                                       "ON CONFLICT (complex_id) DO UPDATE SET workplace_count = 5, registration_data = 'рег. 42'");
            // Both sessions use the same complex. Only the second has UserIsSysAdmin set.
            var user = await m_host.OpenSessionAsync(session => session.ProjectClass = new UserSession.ProjectClassInfo { ComplexId = 987001, Name = "Свод" });
            var admin = await m_host.OpenSessionAsync(session =>
            {
                session.ProjectClass = new UserSession.ProjectClassInfo { ComplexId = 987001, Name = "Свод" };
                session.DataSource.Connection.UserIsSysAdmin = true;
            });

            var refused = await m_host.SendAsync(user, HttpMethod.Get, "/Any/GetAppActivationInfo");
            var info = await m_host.GetJsonAsync(admin, "/Any/GetAppActivationInfo");
            var wb = await m_host.GetJsonAsync(admin, "/Any/GetInfoWB");

            // The non-admin gets 204 No Content rather than an error status.
            Assert.Equal(HttpStatusCode.NoContent, refused.StatusCode);
            Assert.Equal(5, (int)info["cCountRabPlace"]);
            Assert.Equal("рег. 42", (string)info["cData"]);
            Assert.Equal("Свод", (string)wb["cPRJname"]);
        }

        [Fact]
        public async Task ConditionIsTrueFalseOrTrueWhenItCannotBeRead()
        {
            var clientId = await m_host.OpenSessionAsync();

            // Posts the condition as JSON. The body of the answer is a bare integer, 1 or 0.
            async Task<int> CheckAsync(string condition)
            {
                var response = await m_host.SendAsync(clientId, HttpMethod.Post, "/Any/CheckConditionEx",
                    new StringContent(new JObject { ["Condition"] = condition }.ToString(), System.Text.Encoding.UTF8, "application/json"));
                return int.Parse(await response.Content.ReadAsStringAsync());
            }

            Assert.Equal(1, await CheckAsync("2 > 1 && 'a' == 'a'"));
            Assert.Equal(0, await CheckAsync("2 < 1"));
            // A condition on an unknown field cannot be read, and it gives 1.
            Assert.Equal(1, await CheckAsync("[no_field] = 1"));
        }

        [Fact]
        public async Task AnalyticSignsAreSetReadAndTakenOff()
        {
            var clientId = await m_host.OpenSessionAsync();
            var link = await ListsApi.PaymentLinkAsync("П-6");

            // Mode 0 sets the sign together with its note.
            await m_host.LoadJsonAsync(clientId, "/Any/SetAnalitic", new { objCode = "DOC_PAYMENT", links = new[] { link }, mode = 0, signs = new[] { "URGENT" }, note = "до пятницы" });
            var signs = await m_host.LoadJsonAsync(clientId, "/Any/GetAnalitics", new { identifier = new { ObjectCode = "DOC_PAYMENT", Links = new[] { link } } });
            var doc = Assert.Single(signs["Data"]["docs"]);
            Assert.Equal("URGENT", (string)doc["sign_code"]);
            Assert.Equal("до пятницы", (string)doc["note"]);

            // Mode 2 takes the sign off, so GetAnalitics then lists no docs.
            await m_host.LoadJsonAsync(clientId, "/Any/SetAnalitic", new { objCode = "DOC_PAYMENT", links = new[] { link }, mode = 2, signs = new[] { "URGENT" } });
            signs = await m_host.LoadJsonAsync(clientId, "/Any/GetAnalitics", new { identifier = new { ObjectCode = "DOC_PAYMENT", Links = new[] { link } } });
            Assert.Empty(signs["Data"]["docs"]);

            // An unknown sign code is refused, and the message names the code.
            var message = await m_host.LoadErrorAsync(clientId, "/Any/SetAnalitic", new { objCode = "DOC_PAYMENT", links = new[] { link }, mode = 1, signs = new[] { "NOPE" } });
            Assert.Equal("Неизвестный аналитический признак NOPE.", message);
        }

        [Fact]
        public async Task CalendarCountsWorkDaysOffAndHolidaysPerYear()
        {
            var clientId = await m_host.OpenSessionAsync();

            var years = await m_host.GetJsonAsync(clientId, "/Any/GetCalendarOutcome");

            var year = years.Single(y => (int)y["Year"] == 2024);
            // 255 work days, 102 days off and 9 holidays add up to 366, the days of leap year
            // 2024.
            Assert.Equal(255, (int)year["WorkDays"]);
            Assert.Equal(102, (int)year["DaysOff"]);
            Assert.Equal(9, (int)year["Holidays"]);
        }
    }
}
