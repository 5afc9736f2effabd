/*
 * Loads document schemas, settings, toolbars and the main menu for a user session. When a schema
 * service URL is configured it asks that service first; otherwise it calls the supplied adapters
 * against the session's data source. The private service helpers post the session's user name,
 * data source type, server and database, plus any object codes, as form fields, and deserialize
 * the JSON reply. GetFromService returns null when no URL is set, and that null is what makes the
 * list, edit and settings methods fall back to their adapters. Settings are also kept in a
 * process-wide dictionary keyed by database, session id and object code, and are reloaded once an
 * entry is more than five minutes old. The column helpers derive id and link column names from
 * those settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Abstract;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
using Allabex.Core.Tree;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeFilters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.DomainObjects.TreeModels;
using Allabex.Webservice.Client;
using Newtonsoft.Json;
using Page = Allabex.Core.DomainObjects.Presentations.Page;
using web_core.Models.Core;

namespace web_core.Models
{
    public static class SchemaInner
    {
        /// <summary>
        /// Age in minutes after which GetSettingsAsync treats a cached settings entry as stale and
        /// reloads it.
        /// </summary>
        private const int SCHEMA_MEMORY_EXPIRED_MIN = 5;

        /// <summary>
        /// Shared by all requests and sessions. Keys have the form "database_sessionId_objCode",
        /// and values are settings outcomes stamped with the time they were stored. Entries are
        /// overwritten here but never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DocumentSettingsOutcome> m_propertyDictionary = new ConcurrentDictionary<string, DocumentSettingsOutcome>();

        /// <summary>
        /// Read from configuration on each access. An empty or whitespace value sends every lookup
        /// in this class to the local adapters instead of the service.
        /// </summary>
        private static string BaseServiceSchemaUrl => CustomSettings<SystemSettings, PlatformConfigSection>.Config.Settings["ServiceSchemaURL"];

        /// <summary>
        /// Tries the service first. When it gives null, which happens when no service URL is set,
        /// the adapter loads the list schema. A failed HTTP call throws rather than falling back.
        /// Both service and adapter results get the current local time as ModificationTime before
        /// they are returned.
        /// </summary>
        public static async Task<DocumentListSchemaOutcome> GetListSchemaAsync(string ObjCode, string DocCode, string Link, DocumentListSchemaAdapter documentListSchemaAdapter, UserSession userSession, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(ObjCode)) throw new ArgumentException("параметр ObjCode обязателен");
            var key = $"{userSession.DataBase}{$"{userSession.Id}{ObjCode}{DocCode}{Link}".GetHashCode()}";

            //Получаем из веб-сервиса
            var answer = (DocumentListSchemaOutcome)await GetFromService<DocumentListSchemaOutcome>(ObjCode, DocCode, Link, "GetListSchema", userSession, cancellationToken);
            //Проверяем пришел ли ответ из веб-сервиса - Если не пришел получаем напрямую
            if (answer == null)
            {
                // Verification is switched off here. The edit and settings paths instead turn it
                // on whenever the caller passes a modificationTime.
                var args = new CommandArguments(userSession.DataSource) {NeedVerification = false};
                //получение схемы объекта документа
                var identifier = new DocumentSchemaIdentifier(ObjCode) {FilterData = new DocumentListFilterData {DocCode = DocCode}, Link = Link};
                answer = await documentListSchemaAdapter.LoadOutcomeAsync(args, identifier, cancellationToken);
            }
            
            answer.ModificationTime = DateTime.Now;
            return answer;
        }


        /// <summary>
        /// Follows the same service-then-adapter order as the list schema. When a modificationTime
        /// is given, the adapter is called with verification on, and a null or IsNotModified
        /// outcome yields null. Callers of this object-typed result must therefore handle both null
        /// and a DocumentEditSchemaOutcome.
        /// </summary>
        public static async Task<object> GetEditSchemaAsync(DocumentSchemaIdentifier identifier, DocumentEditSchemaAdapter documentEditSchemaAdapter, UserSession userSession, CancellationToken cancellationToken, DateTime? modificationTime = null)
        {
            var ObjCode = identifier.ObjectCode;
            if (string.IsNullOrWhiteSpace(ObjCode)) throw new ArgumentException("параметр ObjCode обязателен");
            var key = $"{userSession.DataBase}{$"{userSession.Id}{ObjCode}{identifier.FilterData.DocCode}{identifier.Link}".GetHashCode()}";
            
            //Получаем из веб-сервиса
            var answer = (DocumentEditSchemaOutcome)await GetFromService<DocumentEditSchemaOutcome>(ObjCode, identifier.FilterData.DocCode, identifier.Link, "GetEditSchema", userSession, cancellationToken);
            
            //проверяем пришел ли ответ из веб-сервиса - если не пришел получаем напрямую
            if (answer == null)
            {
                var args = new CommandArguments(userSession.DataSource);
                // Verification is requested only when the caller has a time to compare against;
                // otherwise the arguments keep their defaults.
                if (modificationTime != null)
                {
                    args.NeedVerification = true;
                    args.ModificationTime = modificationTime.Value;
                }
                //Получение схемы отчета по документу
                var outcome =await documentEditSchemaAdapter.LoadOutcomeAsync(args, identifier, cancellationToken);
                //Срабатывает, когда время объекта совпало с временем, переданным параметром (для перезагрузки формы)
                if (outcome == null || outcome.IsNotModified)
                    return null;
                // Only an outcome freshly loaded by the adapter is stamped. A service answer is
                // returned with whatever ModificationTime it carried.
                outcome.ModificationTime = DateTime.Now;
                answer = outcome;
            }

            return answer;
        }

        /// <summary>
        /// Serves a cached entry when one exists, is at most five minutes old and is not older than
        /// the passed modificationTime. Otherwise it asks the service, then the adapter. An empty
        /// or whitespace objCode returns a new empty outcome with no lookup. Example: an entry
        /// cached at 10:00 is reloaded for modificationTime 10:02, and also reloaded at 10:06
        /// without a modificationTime, because 6 &gt; 5 minutes.
        /// </summary>
        public static async Task<DocumentSettingsOutcome> GetSettingsAsync(string objCode, DocumentSettingsAdapter documentSettingsAdapter, UserSession userSession, CancellationToken cancellationToken, DateTime? modificationTime = null)
        {
            var outcome = new DocumentSettingsOutcome();
            if (string.IsNullOrWhiteSpace(objCode)) return outcome;
            string key = $"{userSession.DataBase}_{userSession.Id}_{objCode}";
            bool needLoad = false;
            // needLoad here means that a usable cached entry was found. On a miss, TryGetValue
            // sets outcome to null, and the next line treats that as stale.
            needLoad = m_propertyDictionary.TryGetValue(key, out outcome);
            // A miss, an entry older than the caller's modificationTime, or one older than
            // SCHEMA_MEMORY_EXPIRED_MIN minutes forces a reload. The null test comes first, so the
            // other two never read a missing entry.
            bool needMemoryExpired = outcome == null || (modificationTime != null && outcome.ModificationTime < modificationTime) || DateTime.Now.Subtract(outcome.ModificationTime).TotalMinutes > SCHEMA_MEMORY_EXPIRED_MIN;

            if (needMemoryExpired)
                needLoad = false;

            //Получаем из веб-сервиса
            if (!needLoad)
                outcome = (DocumentSettingsOutcome) await GetFromService<DocumentSettingsOutcome>(objCode, null, null, "GetSettings", userSession, cancellationToken);
            //Проверяем, пришли ли настройки из веб-сервиса
            if (outcome == null)
            {
                //Получение списка настроек в БД
                var identifier = new DocumentSchemaIdentifier(objCode);
                // This point is reached only when the service gave null, which means no service
                // URL is configured; a failed request has already thrown.
                var args = new CommandArguments(userSession.DataSource) {NeedVerification = false};
                if (modificationTime != null)
                {
                    args.NeedVerification = true;
                    args.ModificationTime = modificationTime.Value;
                }
                // Whatever the adapter returns, including null, goes back to the caller. The block
                // below decides whether it is cached.
                outcome = await documentSettingsAdapter.LoadOutcomeAsync(args, identifier, cancellationToken);
            }

            // Only full loads without a modificationTime and with Properties are cached, so
            // verification replies never replace a cached entry, and an entry served from the
            // cache is not stamped again.
            if (!needLoad && outcome != null && modificationTime == null && outcome.Properties != null)
            {
                outcome.ModificationTime = DateTime.Now;
                // An existing key is overwritten first, and TryAdd then covers the missing-key
                // case. When the key was just overwritten, TryAdd does nothing.
                if (m_propertyDictionary.ContainsKey(key))
                    m_propertyDictionary[key] = outcome;
                m_propertyDictionary.TryAdd(key, outcome);
            }

            return outcome;
        }

        /// <summary>
        /// Takes the adapter from the session and never passes a modificationTime, so its results
        /// can be served from the cache and stored in it.
        /// </summary>
        public static async Task<DocumentSettingsOutcome> GetSettingsAsync(UserSession userSession, string ObjCode, CancellationToken cancellationToken = new CancellationToken())
        {
            return await GetSettingsAsync(ObjCode, userSession.GetAdapter<DocumentSettingsAdapter>(), userSession, cancellationToken);
        }

        
        /// <summary>
        /// Получить Toolbar
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="modificationTime"></param>
        /// <param name="toolbarAdapter"></param>
        /// <returns></returns>
        public static async Task<ToolbarOutcome> GetToolbar(ToolbarIdentifier identifier, DateTime? modificationTime, ToolbarAdapter toolbarAdapter, UserSession userSession, CancellationToken cancellationToken)
        {
            // With a service URL set, the service is the only source and a null reply is an error.
            // Without one, the adapter is called with verification on, using DateTime.MinValue
            // when no modificationTime is given.
            ToolbarOutcome answer;
            if (!string.IsNullOrWhiteSpace(BaseServiceSchemaUrl))
            {
                answer = await GetToolbarFromService(identifier, userSession, cancellationToken);
                if (answer == null)
                {
                    throw new Exception("Service Error Answer for " + identifier.ObjectCode);
                }
            }
            else
            {
                var args = new CommandArguments(userSession.DataSource) {NeedVerification = true, ModificationTime = modificationTime ?? DateTime.MinValue};
                //Получение схемы объекта документа
                answer = await toolbarAdapter.LoadOutcomeAsync(args, identifier, cancellationToken);
            }
            
            // A null adapter outcome becomes an empty outcome flagged IsNotModified, so this
            // method never returns null.
            if (answer == null)
            {
                answer = new ToolbarOutcome();
                answer.IsNotModified = true;
            }
            return answer;
        }

        /// <summary>
        /// Получить меню
        /// </summary>
        /// <param name="modificationTime"></param>
        /// <param name="mainMenuAdapter"></param>
        /// <returns></returns>
        public static async Task<MainMenuDto> GetMainMenu(DateTime? modificationTime, MainMenuAdapter mainMenuAdapter, UserSession userSession, CancellationToken cancellationToken)
        {
            // The menu identifier is fixed. Only the adapter branch uses modificationTime and can
            // report IsNotModified.
            var identifier = new MainMenuIdentifier("smart");
            
            if (string.IsNullOrWhiteSpace(BaseServiceSchemaUrl))
            {
                var args = new CommandArguments(userSession.DataSource) { NeedVerification = true, ModificationTime = modificationTime ?? DateTime.MinValue };
                var outcome = await mainMenuAdapter.LoadOutcomeAsync(args, identifier, cancellationToken);

                // When the menu is not modified, Tree stays null and the outcome's tree is never
                // read. Otherwise its direct children are converted by TreeNavigation.GetTree, and
                // the outcome's ModificationTime is passed along.
                bool isNotModified = outcome.IsNotModified;
                return new MainMenuDto()
                {
                    Tree = isNotModified ? null : TreeNavigation.GetTree(outcome.Tree.DirectChildren.Nodes, null),
                    IsNotModified = isNotModified, ModificationTime = outcome.ModificationTime
                };                
            }
            else
            {
                // The service reply carries only the tree, so the DTO is always marked as modified
                // and its ModificationTime keeps its default value.
                var tree = await GetMenuFromService(userSession, cancellationToken);

                if (tree == null)
                    throw new Exception("Service Error Answer for MainMenu");

                return new MainMenuDto()
                {
                    Tree = tree,
                    IsNotModified = false
                };
            }
        }
        /// <summary>
        /// Posts only the four connection fields, with no object codes, to the GetMainMenu path and
        /// reads the body as a list of menu nodes. A non-success status throws; null is returned
        /// without a request only when no URL is configured.
        /// </summary>
        private static async Task<List<TreeNavigation.WebAccessNode>> GetMenuFromService(UserSession userSession, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(BaseServiceSchemaUrl)) return null;
            //Отправляем запрос в веб-сервис
            using (var httpClient = new WebHttpClient(BaseServiceSchemaUrl))
            {
                // The same four connection fields start every request in this class, so the
                // service receives the user's data source type, server and database on each call.
                var content = new FormUrlEncodedContent2(new Dictionary<string, string>
                {
                    {"userName", userSession.Name},
                    {"dataSourceType", userSession.ConnectionSettings.DataSourceType.ToString()},
                    {"server", userSession.ConnectionSettings.Server},
                    {"database", userSession.ConnectionSettings.DataBase}
                });

                var result = await httpClient.PostAsync("/GetMainMenu", content, cancellationToken);

                if (!result.IsSuccessStatusCode) throw new Exception($"Service {BaseServiceSchemaUrl} not success. {result.StatusCode}");

                var outcomeString = await result.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<List<TreeNavigation.WebAccessNode>>(outcomeString);
            }
        }

        /// <summary>
        /// Получить схему (list или edit)
        /// </summary>
        /// <param name="ObjCode"></param>
        /// <param name="DocCode"></param>
        /// <param name="Link"></param>
        /// <param name="method"></param>
        /// <returns></returns>
        private static async Task<IOutcome> GetFromService<TOutcome>(string ObjCode, string DocCode, string Link, string method, UserSession userSession, CancellationToken cancellationToken) where TOutcome : IOutcome
        {
            // Returning null before any request is the signal that callers use to switch to their
            // adapters.
            if (string.IsNullOrWhiteSpace(BaseServiceSchemaUrl)) return null;
            //Отправляем запрос в веб-сервиса
            using (var httpClient = new WebHttpClient(BaseServiceSchemaUrl))
            {
                // GetSettingsAsync passes null for both docCode and link.
                var content = new FormUrlEncodedContent2(new Dictionary<string, string>
                {
                    {"userName", userSession.Name},
                    {"dataSourceType", userSession.ConnectionSettings.DataSourceType.ToString()},
                    {"server", userSession.ConnectionSettings.Server},
                    {"database", userSession.ConnectionSettings.DataBase},
                    {"objCode", ObjCode},
                    {"docCode", DocCode},
                    {"link", Link}
                });

                // method is the endpoint name. For example, "GetListSchema" posts to the path
                // /GetListSchema.
                var result = await httpClient.PostAsync("/" + method, content, cancellationToken);

                if (!result.IsSuccessStatusCode) throw new Exception($"Service {BaseServiceSchemaUrl} not success. {result.StatusCode}");

                var outcomeString = await result.Content.ReadAsStringAsync();
                // The JSON is read as the outcome type the caller expects.
                return JsonConvert.DeserializeObject<TOutcome>(outcomeString);
            }
        }
        
        /// <summary>
        /// Получить Toolbar
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="userSession"></param>
        /// <returns></returns>
        private static async Task<ToolbarOutcome> GetToolbarFromService(ToolbarIdentifier identifier, UserSession userSession, CancellationToken cancellationToken)
        {
            //Отправляем запрос в веб-сервиса
            using (var httpClient = new WebHttpClient(BaseServiceSchemaUrl))
            {
                // Unlike GetFromService, this has no URL check, because GetToolbar calls it only
                // when BaseServiceSchemaUrl is set. It adds LinkVar, Visible and BVisible to the
                // form as strings.
                var content = new FormUrlEncodedContent2(new Dictionary<string, string>
                {
                    {"userName", userSession.Name},
                    {"dataSourceType", userSession.ConnectionSettings.DataSourceType.ToString()},
                    {"server", userSession.ConnectionSettings.Server},
                    {"database", userSession.ConnectionSettings.DataBase},
                    {"objCode", identifier.ObjectCode},
                    {"docCode", identifier.DocCode},
                    {"link", identifier.LinkVar.ToString()},
                    {"visible", identifier.Visible.ToString()},
                    {"bvisible", identifier.BVisible.ToString()}
                });

                var result = await httpClient.PostAsync("/GetToolbar", content, cancellationToken);

                if (!result.IsSuccessStatusCode)
                    throw new Exception($"Service {BaseServiceSchemaUrl} not success. {result.StatusCode}");

                var outcomeString = await result.Content.ReadAsStringAsync();
                // A JSON body of null deserializes to null, which GetToolbar turns into an
                // exception.
                return JsonConvert.DeserializeObject<ToolbarOutcome>(outcomeString);
            }
        }

        /// <summary>
        /// Добавление в outcome 
        /// </summary>
        /// <param name="userSession"></param>
        /// <param name="objCode"></param>
        /// <param name="outcome"></param>
        /// <param name="cancellationToken"></param>
        public static async Task PrepareOutcomeDataSetAsync(UserSession userSession, string objCode, SchemableRelationalOutcome outcome, DocumentSettingsAdapter documentSettingsAdapter, CancellationToken cancellationToken)
        {
            // A null objCode leaves outcome untouched. An empty string goes on and receives an
            // empty settings outcome from GetSettingsAsync.
            if (objCode == null)
                return;
            // No modificationTime is passed, so these settings may come from the cache.
            var settings = await GetSettingsAsync(objCode, documentSettingsAdapter, userSession, cancellationToken);
            DocumentEditExtender.PrepareDocument(outcome, objCode, settings.ObjectAliases, true);
        }

        /// <summary>
        /// Uses the session's adapter when none is given, then applies GetIdColumn to the resolved
        /// settings.
        /// </summary>
        public static async Task<string> GetIdColumnAsync(string ObjCode, UserSession userSession, DocumentSettingsAdapter documentSettingsAdapter = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var settings = await GetSettingsAsync(ObjCode, documentSettingsAdapter ?? userSession.GetAdapter<DocumentSettingsAdapter>(), userSession, cancellationToken);
            return GetIdColumn(settings);
        }

        /// <summary>
        /// Uses the session's adapter when none is given, then applies GetLinkColumn to the
        /// resolved settings.
        /// </summary>
        public static async Task<string> GetLinkColumnAsync(string ObjCode, UserSession userSession, DocumentSettingsAdapter documentSettingsAdapter = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var settings = await GetSettingsAsync(ObjCode, documentSettingsAdapter ?? userSession.GetAdapter<DocumentSettingsAdapter>(), userSession, cancellationToken);
            return GetLinkColumn(settings);
        }
        
        /// <summary>
        /// Uses CloseCode, falling back to "link" when it is null or empty, and lower-cases the
        /// name when Utils.IsPostgresCache() is true. Example: CloseCode "DocId" gives "docid" with
        /// that flag set and "DocId" without it.
        /// </summary>
        public static string GetLinkColumn(DocumentSettingsOutcome settings)
        {
            var column = settings.CloseCode;
            if (string.IsNullOrEmpty(column))
                column = "link";
            return Utils.IsPostgresCache() ? column.ToLower() : column;
        }

        /// <summary>
        /// Prefers CloseCodeUnique unless it is null or whitespace, then CloseCode, then "link",
        /// with the same lower-casing. Example: CloseCodeUnique " " and CloseCode "Code" give
        /// "Code", and both empty give "link".
        /// </summary>
        public static string GetIdColumn(DocumentSettingsOutcome settings)
        {
            var column = string.IsNullOrWhiteSpace(settings.CloseCodeUnique) ? settings.CloseCode : settings.CloseCodeUnique;
            if (string.IsNullOrEmpty(column))
                column = "link";
            return Utils.IsPostgresCache() ? column.ToLower() : column;
        }
    }
}
