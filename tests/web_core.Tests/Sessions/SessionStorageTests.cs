/*
 * Checks that NoSqlSessionStorage, backed by an in-memory cache, ignores a null put: the value
 * stored earlier under the same client and key stays.
 */
using System.Threading.Tasks;
using CacheManager.Core;
using web_core.Models;
using Xunit;

namespace web_core.Tests.Sessions
{
    public class SessionStorageTests
    {
        [Fact]
        public async Task PuttingNullKeepsTheStoredObject()
        {
            var storage = new NoSqlSessionStorage(new InMemoryAsyncCacheManager<object>());
            await storage.PutAsync("c", "k", "value");

            await storage.PutAsync("c", "k", null);

            Assert.Equal("value", storage.Get<string>("c", "k"));
        }
    }
}
