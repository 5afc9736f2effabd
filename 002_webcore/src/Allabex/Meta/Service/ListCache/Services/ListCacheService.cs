using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Allabex.Meta.Service.ListCache.Services
{
    /// <summary>
    /// Фоновая служба кэша списков.
    /// </summary>
    public class ListCacheService : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
