/*
 * Checks the /Schema endpoints for list settings, init functions and the access mask against the
 * sample objects, mostly DOC_PAYMENT. Tests that need more than the seed data first write rows
 * into dbo.meta_object, dbo.user_nastr or dbo.object_access and only then open a session. These
 * inserts use ON CONFLICT, so a rerun on the same database does not fail on a duplicate.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using web_core.Tests.Desktops;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Lists
{
    /// <summary>
    /// /Schema: object settings, init functions and the access mask, on dbo.meta_object and USER_NASTR (db/10-lists.sql).
    /// </summary>
    [Collection(ListsCollection.NAME)]
    public class SchemaTests
    {
        private readonly DeskHost m_host;

        public SchemaTests(DeskHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task ListSettingsCarryTheObjectsPropertiesLinkColumnsAndAliases()
        {
            var clientId = await m_host.OpenSessionAsync();

            // This request is sent as a POST to /Core/Load, while the cache test below uses a GET
            // on the same route.
            var settings = await m_host.LoadJsonAsync(clientId, "/Schema/GetListSettings", new { objCode = "DOC_PAYMENT" });

            Assert.Equal("Платежи", (string)settings["Title"]);
            Assert.Equal("link", (string)settings["CloseCode"]);
            Assert.Equal("doc_num", (string)settings["CloseCodeUnique"]);
            Assert.Equal("PAYMENT_SEARCH", (string)settings["Properties"]["SEARCH_FILTER"]);
            Assert.Equal("payment", (string)settings["ObjectAliases"]["Aliases"][0]["Name"]);
        }

        [Fact]
        public async Task CachedListSettingsKeepTheTimeTheyWereLoaded()
        {
            var clientId = await m_host.OpenSessionAsync();

            // The same settings are requested twice in one session, and equal ModificationTime
            // values show that the second answer was not loaded afresh.
            var first = await m_host.GetJsonAsync(clientId, "/Schema/GetListSettings?objCode=DOC_PAYMENT");
            var second = await m_host.GetJsonAsync(clientId, "/Schema/GetListSettings?objCode=DOC_PAYMENT");

            Assert.Equal((DateTime)first["ModificationTime"], (DateTime)second["ModificationTime"]);
        }

        [Fact]
        public async Task InitObjectFollowsTheMacroExecuterToTheFunctionsItNames()
        {
            var clientId = await m_host.OpenSessionAsync();

            var init = await m_host.GetJsonAsync(clientId, "/Schema/InitObject?objCode=DOC_PAYMENT");

            // Here FuncList is an array of named functions with parameters, whereas InitEditObject
            // below returns FuncList as one string, so only its text is searched.
            Assert.Equal(new[] { "Create", "Copy" }, init["FuncList"].Select(function => (string)function["Name"]));
            Assert.Equal("PAYMENT", (string)init["FuncList"][0]["Param"][0]["Value"]);
            Assert.True((bool)init["UseOim"]);
            Assert.Equal("PAYMENT_SEARCH", (string)init["SearchFilter"]);
            Assert.Equal("PAYMENT_MAKET", (string)init["SearchMaket"]);

            var edit = await m_host.GetJsonAsync(clientId, "/Schema/InitEditObject?objCode=DOC_PAYMENT");
            Assert.Contains("SetValue", (string)edit["FuncList"]);
        }

        [Fact]
        public async Task UnknownObjectHasNoInitFunctions()
        {
            var clientId = await m_host.OpenSessionAsync();

            var init = await m_host.GetJsonAsync(clientId, "/Schema/InitObject?objCode=NO_SUCH_OBJECT");

            // An unknown object gives a null FuncList rather than an empty array, and UseOim is
            // false.
            Assert.Null((object)init["FuncList"].ToObject<object>());
            Assert.False((bool)init["UseOim"]);
        }

        [Fact]
        public async Task SearchFilterWithoutAnInitMethodDoesNotUseTheInitMethod()
        {
            // The object gets the USE_SEARCH_FILTER setting but no init method. The expected
            // result matches the unknown object's: no functions and UseOim false.
            await TestDatabase.ScalarAsync("INSERT INTO dbo.meta_object (obj_code, name) VALUES ('SCHEMA_SEARCH_ONLY', 'Поиск без метода инициализации') ON CONFLICT (obj_code) DO NOTHING");
            await TestDatabase.ScalarAsync("INSERT INTO dbo.user_nastr (uid, obj_code, sname, value) VALUES (0, 'SCHEMA_SEARCH_ONLY', 'USE_SEARCH_FILTER', '1') ON CONFLICT (uid, obj_code, sname) DO NOTHING");
            var clientId = await m_host.OpenSessionAsync();

            var init = await m_host.GetJsonAsync(clientId, "/Schema/InitObject?objCode=SCHEMA_SEARCH_ONLY");

            Assert.Null((object)init["FuncList"].ToObject<object>());
            Assert.False((bool)init["UseOim"]);
        }

        [Fact]
        public async Task DocumentAccessIsTheObjectsMask()
        {
            // The upsert sets access to 3 even if an earlier run left another value, so the
            // endpoint's Result must be exactly that mask.
            await TestDatabase.ScalarAsync("INSERT INTO dbo.object_access (obj_code, uid, access) VALUES ('DOC_PAYMENT', 0, 3) ON CONFLICT (obj_code, uid) DO UPDATE SET access = 3");
            var clientId = await m_host.OpenSessionAsync();

            var access = await m_host.GetJsonAsync(clientId, "/Schema/GetDocumentAccess?objCode=DOC_PAYMENT");

            Assert.Equal(3, (int)access["Result"]);
        }
    }
}
