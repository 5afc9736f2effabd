/*
 * Tests the per-object settings editor under /UserSettings end to end, always on the
 * DOCUMENTS_MONITOR object. FindSettingAsync reloads the whole settings list and picks one setting
 * by code, so each check reads what the server holds at that moment. uid or userId 0 addresses the
 * calling session's own settings, and ResetProperty puts back the default value. Requests that are
 * expected to fail with an HTTP error go through m_host.SendAsync directly, because the local
 * SendAsync helper fails the test on any status but 200.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using web_core.Tests.Desktops;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Settings
{
    /// <summary>
    /// /UserSettings (the per-object settings editor) through the running program, on db/30-settings.sql.
    /// </summary>
    [Collection(DeskCollection.NAME)]
    public class UserSettingsTests
    {
        /// <summary>
        /// The object code used in every request of this class.
        /// </summary>
        private const string OBJECT = "DOCUMENTS_MONITOR";

        private readonly DeskHost m_host;

        public UserSettingsTests(DeskHost host)
        {
            m_host = host;
        }

        private async Task<JToken> SendAsync(string clientId, HttpMethod method, string path, IEnumerable<KeyValuePair<string, string>> form = null)
        {
            var response = await m_host.SendAsync(clientId, method, path, form == null ? null : new FormUrlEncodedContent(form));
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JToken.Parse(body);
        }

        private async Task<JToken> FindSettingAsync(string clientId, string code)
        {
            var settings = await SendAsync(clientId, HttpMethod.Get, "/UserSettings/GetSettings?objCode=" + OBJECT);
            // Single fails the test if the code is missing or appears twice in the list.
            return settings.Single(setting => (string)setting["Code"] == code);
        }

        [Fact]
        public async Task SettingsAreListedChangedCheckedAndReset()
        {
            var clientId = await m_host.OpenSessionAsync();
            var settings = await SendAsync(clientId, HttpMethod.Get, "/UserSettings/GetSettings?objCode=" + OBJECT);
            // No setting of type DIRPATH appears in the list.
            Assert.DoesNotContain(settings, setting => (string)setting["DataType"] == "DIRPATH");
            Assert.Equal("60", (string)(await FindSettingAsync(clientId, "NASTR_REFRESH_PERIOD"))["Value"]);

            // uid 0 saves the value as the caller's own, which is why IsOwn is true when it is
            // read back.
            var saved = await SendAsync(clientId, HttpMethod.Post, "/UserSettings/Save", new Dictionary<string, string>
            {
                ["objCode"] = OBJECT,
                ["uid"] = "0",
                ["propsList[0].Code"] = "NASTR_REFRESH_PERIOD",
                ["propsList[0].Value"] = "30"
            });
            Assert.False((bool)saved["Fail"]);
            var changed = await FindSettingAsync(clientId, "NASTR_REFRESH_PERIOD");
            Assert.Equal(("30", true), ((string)changed["Value"], (bool)changed["IsOwn"]));

            // 30 passes the check; a failed check would come back as Fail true with status 200.
            var check = await SendAsync(clientId, HttpMethod.Get, $"/UserSettings/CheckSetting?objCode={OBJECT}&propCode=NASTR_REFRESH_PERIOD&value=30&uid=0");
            Assert.False((bool)check["Fail"]);

            // Resetting the property drops the caller's own value, so the default 60 shows again.
            await SendAsync(clientId, HttpMethod.Get, $"/UserSettings/ResetProperty?objCode={OBJECT}&propCode=NASTR_REFRESH_PERIOD&userId=0");
            Assert.Equal("60", (string)(await FindSettingAsync(clientId, "NASTR_REFRESH_PERIOD"))["Value"]);
        }

        [Fact]
        public async Task WrongValuesAndUnknownSettingsAreRefusedAndNothingIsSaved()
        {
            var clientId = await m_host.OpenSessionAsync();

            // SORT_MODE does not accept the value 4, so the check answers Fail true.
            var check = await SendAsync(clientId, HttpMethod.Get, $"/UserSettings/CheckSetting?objCode={OBJECT}&propCode=SORT_MODE&value=4&uid=0");
            Assert.True((bool)check["Fail"]);

            // The second value, 31.02.2024, is not a real date, and the whole save fails: the
            // valid 15 in the first entry is not stored either, as the next lines show.
            var saved = await SendAsync(clientId, HttpMethod.Post, "/UserSettings/Save", new Dictionary<string, string>
            {
                ["objCode"] = OBJECT,
                ["uid"] = "0",
                ["propsList[0].Code"] = "NASTR_REFRESH_PERIOD",
                ["propsList[0].Value"] = "15",
                ["propsList[1].Code"] = "START_DATE",
                ["propsList[1].Value"] = "31.02.2024"
            });
            Assert.True((bool)saved["Fail"]);
            Assert.Equal("60", (string)(await FindSettingAsync(clientId, "NASTR_REFRESH_PERIOD"))["Value"]);

            // An unknown property gives status 200 with a message naming OBJECT.CODE, while
            // /Settings answers the same case with status 500.
            var unknown = await SendAsync(clientId, HttpMethod.Get, $"/UserSettings/CheckSetting?objCode={OBJECT}&propCode=NO_SUCH&value=1&uid=0");
            Assert.Equal("Настройка DOCUMENTS_MONITOR.NO_SUCH не найдена.", (string)unknown["Message"]);
        }

        [Fact]
        public async Task AnotherUsersSettingsNeedAGeneralAdministrator()
        {
            var clientId = await m_host.OpenSessionAsync();

            // Called directly and not through SendAsync, because the expected answer is status 500
            // and SendAsync would fail on it.
            var response = await m_host.SendAsync(clientId, HttpMethod.Get, $"/UserSettings/ResetProperty?objCode={OBJECT}&propCode=NASTR_REFRESH_PERIOD&userId=424242");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Ошибка доступа", await response.Content.ReadAsStringAsync());

            var tree = await m_host.SendAsync(clientId, HttpMethod.Get, $"/UserSettings/GetData?ObjCode={OBJECT}&uid=424242");

            Assert.Equal(HttpStatusCode.InternalServerError, tree.StatusCode);
            Assert.Contains("Ошибка доступа", await tree.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ReferLinksAreAddedAndRemoved()
        {
            var clientId = await m_host.OpenSessionAsync();
            try
            {
                // The lists are comma-separated with extra commas at the ends; adding ",0,5,7,"
                // and then removing 5 leaves only "7", so 0 is not stored as a link.
                await SendAsync(clientId, HttpMethod.Get,
                    $"/UserSettings/SaveSettingsRefer?objCode={OBJECT}&propCode=USE_TYPE_DOC&uid=0&addedLinksStr=,0,5,7,&removedLinksStr=,&dictCode=DICTIONARY_DOC_TYPE");
                await SendAsync(clientId, HttpMethod.Get,
                    $"/UserSettings/SaveSettingsRefer?objCode={OBJECT}&propCode=USE_TYPE_DOC&uid=0&addedLinksStr=,&removedLinksStr=5&dictCode=DICTIONARY_DOC_TYPE");

                // string_agg ordered by link joins all of the caller's stored links for
                // USE_TYPE_DOC into one comma-separated string.
                var links = await TestDatabase.ScalarAsync(
                    "SELECT string_agg(link, ',' ORDER BY link) FROM dbo.user_nastr_refer WHERE uid = dbo.user_id(current_user) AND obj_code = $1 AND sname = 'USE_TYPE_DOC'", OBJECT);
                Assert.Equal("7", links);
            }
            finally
            {
                // Resetting the property in finally removes the links even when an assertion
                // fails.
                await SendAsync(clientId, HttpMethod.Get, $"/UserSettings/ResetProperty?objCode={OBJECT}&propCode=USE_TYPE_DOC&userId=0");
            }
        }

        [Fact]
        public async Task SettingsTreeGroupsTheObjectsSettings()
        {
            var clientId = await m_host.OpenSessionAsync();

            var tree = await SendAsync(clientId, HttpMethod.Get, $"/UserSettings/GetData?ObjCode={OBJECT}&uid=0");

            // The tree has exactly two groups in this order, and NASTR_REFRESH_PERIOD is a child
            // of the first group.
            Assert.Equal(new[] { "Монитор документов", "Отбор" }, tree.Select(group => (string)group["text"]));
            Assert.Contains(tree[0]["children"], setting => (string)setting["id"] == "NASTR_REFRESH_PERIOD");
        }

        [Fact]
        public async Task PasswordsAreEncryptedWithTheApplicationKey()
        {
            var clientId = await m_host.OpenSessionAsync();
            // Only this session is marked IsAdmin, and only it gets the decrypted text back.
            var admin = await m_host.OpenSessionAsync(session => session.IsAdmin = true);

            var cipher = await (await m_host.SendAsync(clientId, HttpMethod.Get, "/UserSettings/EncryptPassword?text=secret")).Content.ReadAsStringAsync();
            // The cipher is escaped because it is used inside a query string.
            var decrypt = "/UserSettings/DecryptPassword?pass=" + System.Uri.EscapeDataString(cipher);
            var plain = await (await m_host.SendAsync(admin, HttpMethod.Get, decrypt)).Content.ReadAsStringAsync();
            // A plain session's decrypt answer must not contain the plain text; its status is not
            // checked.
            var refused = await (await m_host.SendAsync(clientId, HttpMethod.Get, decrypt)).Content.ReadAsStringAsync();

            Assert.NotEqual("secret", cipher);
            Assert.Equal("secret", plain);
            Assert.DoesNotContain("secret", refused);
        }
    }
}
