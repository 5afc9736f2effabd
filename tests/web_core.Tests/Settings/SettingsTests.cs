/*
 * Tests the /Settings endpoints end to end: reading and writing setting values, the working
 * period, and access flags and names. GetTextAsync sends a GET when there is no form and a POST
 * when there is one, asserts the expected status, and returns the raw body, because several of
 * these answers are plain strings and not JSON. One test bypasses HTTP: it gets saved sessions
 * from the host's IUserSessionStorage and calls UsersSettings and session methods on them
 * directly. Rows that tests write to dbo.user_nastr or dbo.business_period are deleted in finally
 * blocks, so later reads return the defaults again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Allabex.Core.DomainObjects.Adapters;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using web_core.Tests.Desktops;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Settings
{
    /// <summary>
    /// /Settings (setting values, the working period, access) through the running program, on db/30-settings.sql.
    /// </summary>
    [Collection(DeskCollection.NAME)]
    public class SettingsTests
    {
        private readonly DeskHost m_host;

        public SettingsTests(DeskHost host)
        {
            m_host = host;
        }

        /// <summary>
        /// expected defaults to OK; tests of errors pass InternalServerError, and the cleared-date
        /// test passes NoContent.
        /// </summary>
        private async Task<string> GetTextAsync(string clientId, string path, HttpStatusCode expected = HttpStatusCode.OK, IEnumerable<KeyValuePair<string, string>> form = null)
        {
            var response = await m_host.SendAsync(clientId, form == null ? HttpMethod.Get : HttpMethod.Post, path, form == null ? null : new FormUrlEncodedContent(form));
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == expected, body);
            return body;
        }

        [Fact]
        public async Task SettingIsWrittenAndReadBack()
        {
            var clientId = await m_host.OpenSessionAsync();
            var value = "PP-" + Guid.NewGuid().ToString("N");
            try
            {
                // SetSettingValue answers the text "0" when the value is written.
                Assert.Equal("0", await GetTextAsync(clientId, $"/Settings/SetSettingValue?objCode=DOC_PAY_ORDER&propCode=NASTR_AUTO_NUMBER&value={value}"));

                Assert.Equal(value, await GetTextAsync(clientId, "/Settings/GetNastrValue?nastr=DOC_PAY_ORDER&prop=NASTR_AUTO_NUMBER"));
                // A second read path, by object code only, returns the same stored value for
                // NASTR_AUTO_NUMBER.
                Assert.Equal(value, await GetTextAsync(clientId, "/Settings/AutoNumNastrGetNastr?code=DOC_PAY_ORDER"));
            }
            finally
            {
                // This deletes only the caller's own row for this object and property, so the
                // setting falls back to its default.
                await TestDatabase.ScalarAsync("DELETE FROM dbo.user_nastr WHERE uid = dbo.user_id(current_user) AND obj_code = 'DOC_PAY_ORDER' AND sname = 'NASTR_AUTO_NUMBER'");
            }

            // With the user's own row gone, the read gives "PP-{N}" again.
            Assert.Equal("PP-{N}", await GetTextAsync(clientId, "/Settings/GetNastrValue?nastr=DOC_PAY_ORDER&prop=NASTR_AUTO_NUMBER"));
        }

        [Fact]
        public async Task UnknownSettingCodeIsAnError()
        {
            var clientId = await m_host.OpenSessionAsync();

            // An unknown object code gives status 500 for both reading and writing, and the body
            // names the code as Object.Property.
            var read = await GetTextAsync(clientId, "/Settings/GetNastrValue?nastr=NO_SUCH_OBJECT&prop=X", HttpStatusCode.InternalServerError);
            var write = await GetTextAsync(clientId, "/Settings/SetSettingValue?objCode=NO_SUCH_OBJECT&propCode=X&value=1", HttpStatusCode.InternalServerError);

            Assert.Contains("Настройка NO_SUCH_OBJECT.X не найдена.", read);
            Assert.Contains("Настройка NO_SUCH_OBJECT.X не найдена.", write);
        }

        [Fact]
        public async Task AnotherUsersSettingNeedsAGeneralAdministrator()
        {
            var clientId = await m_host.OpenSessionAsync();

            // uid 424242 asks for another user's value; a plain session gets status 500.
            await GetTextAsync(clientId, "/Settings/GetNastrValue?nastr=DOC_PAY_ORDER&prop=NASTR_AUTO_NUMBER&uid=424242", HttpStatusCode.InternalServerError);

            // A general administrator may read it, and gets the default "PP-{N}" because that user
            // has no row of its own.
            var admin = await m_host.OpenSessionAsync(session => session.IsGeneralAdmin = true);
            Assert.Equal("PP-{N}", await GetTextAsync(admin, "/Settings/GetNastrValue?nastr=DOC_PAY_ORDER&prop=NASTR_AUTO_NUMBER&uid=424242"));
        }

        [Fact]
        public async Task CachedSettingIsEachUsersOwnAndFollowsChanges()
        {
            // Fresh user ids: the settings cache lives as long as the process.
            var uid = 900000 + new Random().Next(90000);
            // The storage returns the saved session objects by client id, so the test can call
            // settings methods on them directly.
            var storage = m_host.Services.GetRequiredService<IUserSessionStorage>();
            // Two different users, uid and uid + 1, drawn from 900000 to 990000.
            var owner = await storage.GetAsync(await m_host.OpenSessionAsync(session => session.Id = uid));
            var other = await storage.GetAsync(await m_host.OpenSessionAsync(session => session.Id = uid + 1));
            var adapter = owner.GetAdapter<SettingsAdapter>();
            try
            {
                await owner.SetValueAsync(adapter, "DOCUMENTS_MONITOR", "NASTR_REFRESH_PERIOD", "30");
                // The owner reads its own 30 while the other user still reads the default 60, so
                // cached values are kept per user.
                Assert.Equal("30", await UsersSettings.GetCachedSettings(owner, adapter, "DOCUMENTS_MONITOR", "NASTR_REFRESH_PERIOD", 0, true));
                Assert.Equal("60", await UsersSettings.GetCachedSettings(other, adapter, "DOCUMENTS_MONITOR", "NASTR_REFRESH_PERIOD", 0, true));

                await owner.SetValueAsync(adapter, "DOCUMENTS_MONITOR", "NASTR_REFRESH_PERIOD", "45");
                // After the owner writes 45, the cached read gives 45 and not the 30 read before,
                // so a write replaces the cached value.
                Assert.Equal("45", await UsersSettings.GetCachedSettings(owner, adapter, "DOCUMENTS_MONITOR", "NASTR_REFRESH_PERIOD", 0, true));

                // A session of another user asking for uid's value gets InvalidOperationException.
                await Assert.ThrowsAsync<InvalidOperationException>(() => other.GetObjPropValueAsync("DOCUMENTS_MONITOR", "NASTR_REFRESH_PERIOD", uid));
            }
            finally
            {
                // Only the owner wrote a row, so deleting by uid removes everything this test
                // created.
                await TestDatabase.ScalarAsync("DELETE FROM dbo.user_nastr WHERE uid = $1", uid);
            }
        }

        [Fact]
        public async Task ClearedDateSettingIsReadAndDatesConvert()
        {
            var uid = 900000 + new Random().Next(90000);
            var clientId = await m_host.OpenSessionAsync(session => session.Id = uid);
            try
            {
                // The START_DATE setting is cleared as a DATETIME value for the session's own user
                // (userId 0).
                await GetTextAsync(clientId, "/UserSettings/ClearProperty?objCode=DOCUMENTS_MONITOR&propCode=START_DATE&userId=0&dataType=DATETIME");

                // A cleared date reads as 204 No Content with an empty body.
                Assert.Equal("", await GetTextAsync(clientId, "/Settings/GetNastrValue?nastr=DOCUMENTS_MONITOR&prop=START_DATE", HttpStatusCode.NoContent));
            }
            finally
            {
                await TestDatabase.ScalarAsync("DELETE FROM dbo.user_nastr WHERE uid = $1", uid);
            }

            // 5 March 2024 becomes "05032024" from ConvertToDMY (no separators) and "05.03.2024"
            // from ConvertToDMYP (with dots).
            Assert.Equal(("05032024", "05.03.2024"), (CustomDateTime.ConvertToDMY(new DateTime(2024, 3, 5)), CustomDateTime.ConvertToDMYP(new DateTime(2024, 3, 5))));
        }

        [Fact]
        public async Task WorkingPeriodIsSetAndRead()
        {
            var clientId = await m_host.OpenSessionAsync();
            try
            {
                var saved = JToken.Parse(await GetTextAsync(clientId, "/Settings/SaveUserSettingsPeriodData", form: new Dictionary<string, string>
                {
                    ["current"] = "15.05.2030",
                    ["begin"] = "01.04.2030",
                    ["end"] = "30.06.2030",
                    ["changeDateEveryDay"] = "1",
                    ["selectedPeriod"] = "4"
                }));
                // The save answer repeats the dates as dd.MM.yyyy strings, and the flag as the
                // string "1".
                Assert.Equal(("01.04.2030", "30.06.2030", "15.05.2030", "1"), ((string)saved["Begin"], (string)saved["End"], (string)saved["Current"], (string)saved["ChangeDateEveryDay"]));

                var read = JToken.Parse(await GetTextAsync(clientId, "/Settings/UserSettingsPeriodData"));
                Assert.Equal("01.04.2030", (string)read["dates"]["Begin"]);
                // SelectedPeriod is read back as the number 4, and periodVariants lists the six
                // period names in this order.
                Assert.Equal(4, (int)read["dates"]["SelectedPeriod"]);
                Assert.Equal(new[] { "День", "Неделя", "Месяц", "Квартал", "Год", "Период" }, read["periodVariants"].Select(variant => (string)variant["name"]));
            }
            finally
            {
                // The period row is deleted in finally, so the next test starts without one.
                await TestDatabase.ScalarAsync("DELETE FROM dbo.business_period WHERE uid = dbo.user_id(current_user)");
            }
        }

        [Fact]
        public async Task PeriodEndingBeforeItBeginsIsRefused()
        {
            var clientId = await m_host.OpenSessionAsync();

            // The period begins on 01.06.2030 and ends on 01.05.2030, so the save fails with
            // status 500.
            var answer = await GetTextAsync(clientId, "/Settings/SaveUserSettingsPeriodData", HttpStatusCode.InternalServerError, new Dictionary<string, string>
            {
                ["current"] = "15.05.2030",
                ["begin"] = "01.06.2030",
                ["end"] = "01.05.2030",
                ["changeDateEveryDay"] = "0",
                ["selectedPeriod"] = "6"
            });

            Assert.Contains("позже его окончания", answer);
            // ScalarAsync gives null when no row matches, which shows the refused period was not
            // stored.
            Assert.Null(await TestDatabase.ScalarAsync("SELECT uid FROM dbo.business_period WHERE uid = dbo.user_id(current_user)"));
        }

        [Fact]
        public async Task AccessAndBudgetCodeSettingsAreRead()
        {
            var clientId = await m_host.OpenSessionAsync();

            var access = JToken.Parse(await GetTextAsync(clientId, "/Settings/InitAccOthersGetAccess"));
            var names = JToken.Parse(await GetTextAsync(clientId, "/Settings/GetKBKSNames"));

            // The access answer is an array of exactly two flags, true then false.
            Assert.Equal(new[] { true, false }, access.Select(flag => (bool)flag));
            Assert.Equal("40", (string)names["GRBS"]);
        }
    }
}
