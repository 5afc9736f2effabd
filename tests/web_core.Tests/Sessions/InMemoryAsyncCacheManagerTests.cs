using System;
using System.Threading.Tasks;
using CacheManager.Core;
using Xunit;

namespace web_core.Tests.Sessions
{
    public class InMemoryAsyncCacheManagerTests
    {
        [Fact]
        public async Task StoresValuesByKeyWithinRegion()
        {
            var cache = new InMemoryAsyncCacheManager<string>();
            await cache.PutAsync("k", "a", "one");
            await cache.PutAsync("k", "b", "two");

            Assert.Equal("one", await cache.GetAsync("k", "a"));
            Assert.Equal("two", await cache.GetAsync("k", "b"));
            Assert.Null(await cache.GetAsync("other", "a"));
            Assert.True(await cache.ExistsAsync("k", "a"));
        }

        [Fact]
        public async Task PutReplacesTheValue()
        {
            var cache = new InMemoryAsyncCacheManager<string>();
            await cache.PutAsync("k", "r", "old");
            await cache.PutAsync("k", "r", "new");

            Assert.Equal("new", await cache.GetAsync("k", "r"));
        }

        [Fact]
        public async Task RemoveTellsWhetherThereWasAValue()
        {
            var cache = new InMemoryAsyncCacheManager<string>();
            await cache.PutAsync("k", "r", "v");

            Assert.True(await cache.RemoveAsync("k", "r"));
            Assert.False(await cache.ExistsAsync("k", "r"));
            Assert.False(await cache.RemoveAsync("k", "r"));
        }

        [Fact]
        public async Task InitializeMarksTheCacheInitialized()
        {
            var cache = new InMemoryAsyncCacheManager<object>();
            Assert.False(cache.IsInitialized);

            await cache.InitializeAsync();

            Assert.True(cache.IsInitialized);
        }

        [Fact]
        public async Task ValueExpiresWhenNotReadForItsLifetime()
        {
            var cache = new InMemoryAsyncCacheManager<string>(TimeSpan.FromMilliseconds(200));
            await cache.PutAsync("k", "r", "v");

            await Task.Delay(600);

            Assert.False(await cache.ExistsAsync("k", "r"));
            Assert.Null(await cache.GetAsync("k", "r"));
        }

        [Fact]
        public async Task ReadingExtendsTheLifetime()
        {
            var cache = new InMemoryAsyncCacheManager<string>(TimeSpan.FromSeconds(2));
            await cache.PutAsync("k", "r", "v");

            // Six reads half a second apart outlive the two-second lifetime of the put.
            for (var i = 0; i < 6; i++)
            {
                await Task.Delay(500);
                Assert.Equal("v", await cache.GetAsync("k", "r"));
            }
        }
    }
}
