/*
 * Serves a user's document-monitor poll. The list of changed documents is cached per client in
 * session storage and re-read from the database only when the cache is missing or older than the
 * refresh period from the user's settings. A second method loads the document types configured for
 * monitoring.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.DomainObjects.Settings;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;

namespace web_core.Models
{
    
    public static class DocumentMonitorManager
    {
        /// <summary>
        /// Cache entry kept under the "monitor_documents" key: the last outcome and the local time
        /// it was fetched.
        /// </summary>
        public class CacheHolder
        {
            public DateTime ModifiedTime;
            public MonitorOutcome Outcome;
        }

        /// <summary>
        /// Получить или обновить для пользователся список обновленных объектов
        /// </summary>
        /// <param name="userSession">сессия пользователя</param>
        /// <param name="stamp">метка последнего изменения</param>
        /// <param name="documentsMonitorAdapter">адаптер для запрса из БД</param>
        /// <param name="sessionStorage">сторадж для кэширования результата</param>
        /// <param name="cancellationToken">токен для отмены асинхронной операции</param>
        /// <returns></returns>
        public static async Task<object> GetNewDocumentRequestAsync(UserSession userSession, long stamp, 
            DocumentsMonitorAdapter documentsMonitorAdapter, ISessionStorage sessionStorage, 
            CancellationToken cancellationToken = default)
        {
            var cache = await sessionStorage.GetAsync<CacheHolder>(userSession.ClientId, "monitor_documents");

            var settings = await UsersSettings
                .GetCachedSettings(userSession, userSession.GetAdapter<SettingsAdapter>(), 
                    "DOCUMENTS_MONITOR", "NASTR_REFRESH_PERIOD", 0, true, cancellationToken);
            int interval = Convert.ToInt32(settings);

            MonitorOutcome outcome;
            // A period outside 1..9998 seconds never expires the cache, so once an entry is stored
            // the same outcome is returned for as long as that entry exists. With 30 seconds and a
            // 45-second-old entry, the database is queried again. The stamp is used only on a
            // refresh, so a cached outcome can belong to an earlier stamp.
            if (cache == null || 
                ((interval > 0 && interval < 9999) && (DateTime.Now.Subtract(cache.ModifiedTime) > TimeSpan.FromSeconds(interval))))
            {
                outcome = await documentsMonitorAdapter.GetNewDocumentsAsync(new CommandArguments(userSession.DataSource) {
                    Arguments = new object[] {stamp}
                }, cancellationToken);
                
                var newCache = new CacheHolder
                {
                    Outcome = outcome,
                    ModifiedTime = DateTime.Now
                };
                await sessionStorage.PutAsync(userSession.ClientId, "monitor_documents", newCache);
            }
            else
            {
                outcome = cache.Outcome;
            }

            return outcome;
        }

        /// <summary>
        /// Список документов для мониторинга
        /// </summary>
        /// <param name="user">сессия пользователя</param>
        /// <returns>ссылки на документы для мониторинга</returns>
        public static async Task<ReferLinks> GetDocumentsAsync(UserSession user)
        {
            // Reads the USE_TYPE_DOC setting of the DOCUMENTS_MONITOR group as reference links.
            var args = new CommandArguments(user.DataSource)
            {
                Arguments = new object[] { "DOCUMENTS_MONITOR", "USE_TYPE_DOC", 0 }
            };

            return await user.GetAdapter<SettingsAdapter>()
                .GetLinksAsync(args);
        }
    }
}
