/*
 * Serves per-object settings to the client. Each action loads the settings for an object code
 * through Models.SchemaInner.GetSettingsAsync, with the injected DocumentSettingsAdapter and the
 * user session, and then reshapes the result. InitObject reads three optional properties from the
 * settings dictionary. Only when OBJECT_INIT_METHOD is non-empty does it build a function list
 * from that value. GetDocumentAccess does not use the settings; it asks the session's
 * SettingsAdapter for an access result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core;
using Allabex.Core.ObjectAttributes;
using Allabex.DXCellConvert;
using Allabex.Meta.DomainModels.SearchFilter;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers.DocList;
using Allabex.Meta.Images.Signing;
using Allabex.Meta.Service;
using Microsoft.AspNetCore.Http;
using DA = Allabex.Core.DomainObjects.Adapters;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Image = System.Drawing.Image;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Allabex.Meta.DomainObjects.Images;
using Newtonsoft.Json.Linq;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers.EditDoc;

namespace web_core.Controllers
{
    public class SchemaController : BaseController<SchemaController, DocumentSettingsAdapter>
    {
        public SchemaController(DocumentSettingsAdapter outcomeAdapter, ILogger<BaseController<SchemaController, DocumentSettingsAdapter>> logger, IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage)
        {
        }


        /// <summary>
        /// Returns the settings outcome unchanged; InitObject and InitEditObject load the same
        /// outcome and pick single fields from it.
        /// </summary>
        public async Task<DocumentSettingsOutcome> GetListSettings(string objCode, CancellationToken cancellationToken = default)
        {
            return await Models.SchemaInner.GetSettingsAsync(objCode, OutcomeAdapter, UserSession, cancellationToken);
        }

        #region Проверка доступа на объект (Разрешено/Запрещено)
        /// <summary>
        /// Проверка доступа К определенному объекту
        /// </summary>
        /// <param name="objCode">код процедуры</param>
        /// <param name="ia">признак проверки учитывая доступ администратора</param>
        /// <returns></returns>
        public async Task<QueryResult> GetDocumentAccess(string objCode, bool ia = false, CancellationToken cancellationToken = default)
        {
            // The object code and the admin flag become the command arguments in that order, and
            // the adapter's QueryResult is passed back without being read here.
            var args = CreateCommandArguments(objCode, ia);
            return await UserSession.GetAdapter<DA.SettingsAdapter>().GetAccessAsync(args, cancellationToken);
        }
        #endregion
        #region init
        /// <summary>
        /// Установка объекта
        /// </summary>
        /// <param name="objCode">код процедуры</param>
        /// <returns>
        /// UseOim - признак использования метода инициализации объекта
        /// FuncList - список функций на создание/копирование/просмотр
        /// FuncListContext - список функций в контекстном меню
        /// </returns>
        public async Task<object> InitObject(string objCode, CancellationToken cancellationToken)
        {
            // A null settings result is tolerated below: each property lookup tests for null first
            // and falls back to null. In that case the response has UseOim false, FuncList null
            // and null filter and layout.
            var settings = await Models.SchemaInner.GetSettingsAsync(objCode, OutcomeAdapter, UserSession, cancellationToken);

            // прочитать нстройку метод инициализации объекта
            string oimxml = settings != null && settings.Properties.ContainsKey("OBJECT_INIT_METHOD") ? settings.Properties["OBJECT_INIT_METHOD"] : null;

            // The init method is used when the object has one.
            var useOim = !string.IsNullOrEmpty(oimxml);

            // A missing key yields null instead of throwing, because ContainsKey is checked before
            // the indexer is used.
            var filter = settings != null && settings.Properties.ContainsKey("SEARCH_FILTER") ? settings.Properties["SEARCH_FILTER"] : null;

            var search = settings != null && settings.Properties.ContainsKey("SEARCH_MAKET") ? settings.Properties["SEARCH_MAKET"] : null;




            //будет устанавливаться только если используется метод инициализации. переключатель
            List<FunctionsFunction> funcList = null;
            // This repeats the useOim test, so funcList stays null whenever UseOim is false, and
            // FunctionList is only awaited for a real init method.
            if (!string.IsNullOrEmpty(oimxml))
                funcList = await UtilsFunction.FunctionList(oimxml, UserSession, cancellationToken);
           

            // The property names of this anonymous object (FuncList, UseOim, SearchFilter,
            // SearchMaket) are the JSON shape the client reads, so renaming one changes the
            // response.
            return new
            {
                FuncList = funcList,
                UseOim = useOim,
                SearchFilter = filter,
                SearchMaket = search
            };
        }
        /// <summary>
        /// Редактирование реквизитов объекта
        /// </summary>
        /// <param name="objCode">код процедуры</param>
        /// <returns></returns>
        /// <param name="cancellationToken">required</param>
        public async Task<object> InitEditObject(string objCode, CancellationToken cancellationToken)
        {
            var settings = await Models.SchemaInner.GetSettingsAsync(objCode, OutcomeAdapter, UserSession, cancellationToken);
            return new { FuncList = settings.ObjectInitEditMethod };
        }
        #endregion
    }
}
