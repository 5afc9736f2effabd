/*
 * Checks the main menu endpoint end to end through the shared DeskHost, reading each JSON answer
 * as a JObject. Each test opens a fresh session and fetches the menu through GetMenuAsync. The
 * first test shows that sending back the ModificationTime of an answer gives IsNotModified with a
 * null Tree. The second inserts two menu rows: one for the current database role and one for
 * another user. It then checks that the same timestamp no longer counts as unmodified and that
 * only its own row appears. The rows it adds are deleted in finally, so the seeded menu stays as
 * it was.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Desktops
{
    /// <summary>
    /// /MainMenu/Get through the running program, on the menu rows of db/20-desktops.sql.
    /// </summary>
    [Collection(DeskCollection.NAME)]
    public class MainMenuTests
    {
        private readonly DeskHost m_host;

        public MainMenuTests(DeskHost host)
        {
            m_host = host;
        }

        private async Task<JObject> GetMenuAsync(string clientId, string modificationTime = null)
        {
            // Without a modification time the query string is left off entirely. With one, the
            // text is escaped so every character of the returned timestamp passes through the URL
            // unchanged.
            var path = "/MainMenu/Get" + (modificationTime == null ? string.Empty : "?modificationTime=" + Uri.EscapeDataString(modificationTime));
            var response = await m_host.SendAsync(clientId, HttpMethod.Get, path);
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            // DateParseHandling.None keeps ModificationTime as the exact string the server sent,
            // so it can be echoed back as is. Parsing it as a date would let the serializer
            // reformat it.
            return JsonConvert.DeserializeObject<JObject>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        [Fact]
        public async Task MenuComesAsATreeAndThenAsNotModified()
        {
            var clientId = await m_host.OpenSessionAsync();

            var menu = await GetMenuAsync(clientId);
            Assert.False((bool)menu["IsNotModified"]);
            var documents = menu["Tree"].Single(node => (string)node["x_Code"] == "MENU_DOCUMENTS");
            Assert.Equal("ks-icon-folder", (string)documents["iconCls"]);
            Assert.Contains(documents["children"], node => (string)node["text"] == "Платёжные поручения" && (bool)node["leaf"]);

            var again = await GetMenuAsync(clientId, (string)menu["ModificationTime"]);
            Assert.True((bool)again["IsNotModified"]);
            Assert.Equal(JTokenType.Null, again["Tree"].Type);
        }

        [Fact]
        public async Task ItemsOfOtherUsersAreHiddenAndAChangeIsNoticed()
        {
            var clientId = await m_host.OpenSessionAsync();
            var before = await GetMenuAsync(clientId);
            var own = "MENU_" + Guid.NewGuid().ToString("N");
            var foreign = "MENU_" + Guid.NewGuid().ToString("N");
            // current_user ties the first row to the database role the test connection runs as.
            // The second row names a different user and is expected to stay hidden from this
            // session.
            await TestDatabase.ScalarAsync("INSERT INTO dbo.main_menu (name, code, user_name) VALUES ('Моё', $1, current_user), ('Чужое', $2, 'somebody_else')", own, foreign);
            try
            {
                var after = await GetMenuAsync(clientId, (string)before["ModificationTime"]);

                Assert.False((bool)after["IsNotModified"]);
                Assert.Contains(after["Tree"], node => (string)node["x_Code"] == own);
                Assert.DoesNotContain(after["Tree"], node => (string)node["x_Code"] == foreign);
            }
            finally
            {
                await TestDatabase.ScalarAsync("DELETE FROM dbo.main_menu WHERE code IN ($1, $2)", own, foreign);
            }
        }
    }
}
