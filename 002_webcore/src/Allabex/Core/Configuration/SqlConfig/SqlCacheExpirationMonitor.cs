/*
 * Periodically purges expired sql-cache rows: a timer first fires one minute after construction
 * and then every minute, calling DeleteExpiredAsync on the storage, which must be an
 * SqlCacheStorage. Any failure, including a failed cast, is logged and the next tick still runs;
 * Dispose stops further ticks.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using web_core;

namespace Allabex.Core.Configuration.SqlConfig
{
    /// <summary>
    /// Раз в минуту удаляет из sql-кэша записи с истёкшим сроком.
    /// </summary>
    public sealed class SqlCacheExpirationMonitor : IDisposable
    {
        private readonly Timer m_timer;

        public SqlCacheExpirationMonitor(IUserSessionStorage storage, ILogger<SqlCacheExpirationMonitor> logger)
        {
            m_timer = new Timer(async _ =>
            {
                try
                {
                    await ((SqlCacheStorage)storage).DeleteExpiredAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Не удалось удалить устаревшие записи sql-кэша.");
                }
            }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        public void Dispose()
        {
            m_timer.Dispose();
        }
    }
}
