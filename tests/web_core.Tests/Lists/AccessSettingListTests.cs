/*
 * Tests /AccessSettingList/SaveAccessSettings through the shared DeskHost. Each test opens its own
 * session, calls the endpoint by GET, then counts the read-mode rows that dbo.record_access holds
 * for DOC_PAYMENT and the given rid.
 */
using System;
using System.Threading.Tasks;
using web_core.Tests.Desktops;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Lists
{
    /// <summary>
    /// /AccessSettingList/SaveAccessSettings: users given or taken a right on a record set (dbo.record_access).
    /// </summary>
    [Collection(ListsCollection.NAME)]
    public class AccessSettingListTests
    {
        private readonly DeskHost m_host;

        public AccessSettingListTests(DeskHost host)
        {
            m_host = host;
        }

        private static async Task<long> CountAsync(string rid)
        {
            // The rid is passed as positional parameter $1.
            return (long)await TestDatabase.ScalarAsync("SELECT count(*) FROM dbo.record_access WHERE obj_code = 'DOC_PAYMENT' AND rid = $1 AND mode = 'read'", rid);
        }

        [Fact]
        public async Task RightsAreGivenAndTaken()
        {
            var clientId = await m_host.OpenSessionAsync();
            // A fresh rid per test makes the count start at zero.
            var rid = Guid.NewGuid().ToString("N");

            // Repeating insLinks gives two rights at once, so two rows are expected.
            var given = await m_host.GetJsonAsync(clientId, $"/AccessSettingList/SaveAccessSettings?objCode=DOC_PAYMENT&rid={rid}&mode=read&insLinks=11&insLinks=12");
            Assert.False((bool)given["Fail"]);
            Assert.Equal(2, await CountAsync(rid));

            // Removing link 11 leaves only 12. The message counts 0 added and 1 removed.
            var taken = await m_host.GetJsonAsync(clientId, $"/AccessSettingList/SaveAccessSettings?objCode=DOC_PAYMENT&rid={rid}&mode=read&delLinks=11");
            Assert.Equal("Права сохранены: добавлено 0, удалено 1.", (string)taken["Message"]);
            Assert.Equal(1, await CountAsync(rid));
        }

        [Fact]
        public async Task NothingToSaveSucceedsWithoutWriting()
        {
            var clientId = await m_host.OpenSessionAsync();

            // With neither insLinks nor delLinks the call still succeeds and writes no row for rid
            // "none".
            var result = await m_host.GetJsonAsync(clientId, "/AccessSettingList/SaveAccessSettings?objCode=DOC_PAYMENT&rid=none&mode=read");

            Assert.False((bool)result["Fail"]);
            Assert.Equal(0, await CountAsync("none"));
        }

        [Fact]
        public async Task UnknownObjectFails()
        {
            var clientId = await m_host.OpenSessionAsync();

            // An unknown object code fails, and the message names that code.
            var result = await m_host.GetJsonAsync(clientId, "/AccessSettingList/SaveAccessSettings?objCode=NO_SUCH_OBJECT&rid=r&mode=read&insLinks=1");

            Assert.True((bool)result["Fail"]);
            Assert.Equal("Объект NO_SUCH_OBJECT не найден.", (string)result["Message"]);
        }
    }
}
