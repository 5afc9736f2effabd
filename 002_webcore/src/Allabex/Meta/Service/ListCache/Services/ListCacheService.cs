/*
 * Removes expired list caches on a schedule. StartAsync reads the cache connection settings once
 * and, only when they exist, starts a timer that first fires one Period after start and then every
 * Period; each tick runs RemoveExpired with those captured settings. StopAsync halts the timer
 * without releasing it, and Dispose releases it. A failed cleanup pass is logged as a warning, and
 * the next tick still runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Meta.Service.ListCache.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Allabex.Meta.Service.ListCache.Services
{
    /// <summary>
    /// Фоновая служба кэша списков: раз в <see cref="Period"/> удаляет истёкшие кэши списков из базы
    /// кэша (настройка SqlCache; без неё служба ничего не делает).
    /// </summary>
    public class ListCacheService : IHostedService, IDisposable
    {
        /// <summary>
        /// Период очистки.
        /// </summary>
        public static readonly TimeSpan Period = TimeSpan.FromMinutes(10);

        private readonly ListCacheModel m_listCacheModel;
        private readonly ILogger<ListCacheService> m_logger;
        /// <summary>
        /// Stays null when there are no cache settings, which is why StopAsync and Dispose use the
        /// null-conditional call.
        /// </summary>
        private Timer m_timer;

        public ListCacheService(ListCacheModel listCacheModel, ILogger<ListCacheService> logger)
        {
            m_listCacheModel = listCacheModel;
            m_logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            var settings = ListCacheModel.GetCacheConnectionSettings();
            if (settings != null)
            {
                m_timer = new Timer(_ => RemoveExpired(settings), null, Period, Period);
            }

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Setting both due time and period to Infinite stops further callbacks, but a cleanup
            // pass that has already started runs to the end.
            m_timer?.Change(Timeout.Infinite, Timeout.Infinite);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            m_timer?.Dispose();
        }

        /// <summary>
        /// This is async void because the timer callback must return void. The catch block matters
        /// because an exception escaping an async void method is rethrown on the thread pool and
        /// can bring the process down.
        /// </summary>
        private async void RemoveExpired(ConnectionSettings settings)
        {
            try
            {
                var removed = await m_listCacheModel.RemoveExpiredAsync(new CommandArguments(settings));
                if (removed > 0)
                {
                    m_logger.LogDebug("Удалено истёкших кэшей списков: {Count}", removed);
                }
            }
            catch (Exception ex)
            {
                m_logger.LogWarning(ex, "Очистка кэша списков не выполнена");
            }
        }
    }
}
