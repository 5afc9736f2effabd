using System.Threading.Tasks;
using Allabex.Core.Data;
using CacheManager.Core;
using Microsoft.Extensions.Logging.Abstractions;
using web_core.Models;
using Xunit;

namespace web_core.Tests.Sessions
{
    public class SessionStorageTests
    {
        private static ISessionStorage CreateSessionStorage()
        {
            return new NoSqlSessionStorage(new InMemoryAsyncCacheManager<object>());
        }

        [Fact]
        public async Task KeepsObjectsPerClientAndKey()
        {
            var storage = CreateSessionStorage();
            var dataSource = new DataSource(new ConnectionSettings { DataBase = "db" });
            await storage.PutAsync("client1", "ds", dataSource);

            Assert.Same(dataSource, await storage.GetAsync<DataSource>("client1", "ds"));
            Assert.True(storage.ContainsKey("client1", "ds"));
            Assert.False(await storage.ContainsKeyAsync("client2", "ds"));
            Assert.Null(storage.Get("client2", "ds"));
        }

        [Fact]
        public async Task PuttingNullKeepsTheStoredObject()
        {
            var storage = CreateSessionStorage();
            await storage.PutAsync("c", "k", "value");

            await storage.PutAsync("c", "k", null);

            Assert.Equal("value", storage.Get<string>("c", "k"));
        }

        [Fact]
        public async Task RemoveDeletesTheObject()
        {
            var storage = CreateSessionStorage();
            storage.Put("c", "k", "value");

            Assert.True(await storage.RemoveAsync("c", "k"));
            Assert.False(storage.ContainsKey("c", "k"));
            Assert.False(storage.Remove("c", "k"));
        }

        [Fact]
        public async Task UserSessionStorageKeepsSessionsPerClient()
        {
            IUserSessionStorage storage = new NoSqlUserSessionStorage(new InMemoryAsyncCacheManager<UserSession>(), NullLogger<NoSqlUserSessionStorage>.Instance);
            var session = new UserSession { Name = "user" };

            await storage.PutOrUpdateAsync("c", session);

            Assert.Same(session, storage.Get("c"));
            Assert.Null(await storage.GetAsync("other"));
            storage.Remove("c");
            Assert.Null(await storage.GetAsync("c"));
        }
    }
}
