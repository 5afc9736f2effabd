using System.Threading.Tasks;
using Allabex.Core;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Meta.Service;
using Allabex.Core.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using DA = Allabex.Core.DomainObjects.Adapters;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using Allabex.Meta.DomainObjects;
using System.Threading;
using Allabex.Meta.DomainObjects.Settings.UserSettings;
using Allabex.Core.Settings;
using Allabex.Core.DomainObjects.Settings;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Newtonsoft.Json.Linq;
using Allabex.Core.Data;
using Allabex.Errors;

namespace web_core.Controllers
{
    /// <summary>
    /// Reads and writes per-user settings, the working period, and access flags used by client
    /// forms.
    /// </summary>
    public class SettingsController : BaseController<SettingsController, SettingsAdapter>
    {
        public SettingsController(SettingsAdapter outcomeAdapter, ILogger<BaseController<SettingsController, SettingsAdapter>> logger, IUserSessionStorage userSessionStorage) : base(outcomeAdapter, logger, userSessionStorage)
        {
        }

        /// <summary>
        /// Получить настройку из настроек пользователя
        /// </summary>
        /// <param name="nastr">OBJ_CODE из таблицы USER_NASTR</param>
        /// <param name="prop">SNAME из таблицы USER_NASTR</param>
        /// <param name="uid">id пользователя, если не указан йдет рекурсия по объекту над выбранным пользователем</param>
        /// <returns>значение ключа из словаря при успешной инициализации</returns>
        /// <exception cref="Exception">ошибка при отсутствии нужной настройки</exception>
        public async Task<string> GetNastrValue(CancellationToken cancellationToken, string nastr, string prop, int uid = 0)
        {
            // The user id is normalized before the permission check, so a zero or omitted id is
            // settled first and the check sees the real target user.
            uid = UsersSettings.CheckUserId(UserSession, uid);
            UsersSettings.CheckPermission(UserSession, uid);
            return await UsersSettings.GetObjPropValueAsync(UserSession, OutcomeAdapter, nastr, prop, uid, cancellationToken);
        }

        /// <summary>
        /// Получает ссылки заимствований из БД
        /// </summary>
        /// <param name="objCode">ObjCode объекта пользователя</param>
        /// <param name="code">SName свойства</param>
        /// <param name="uid">id пользователя, если не указано, берет текущего</param> 
        /// <returns></returns>
        public async Task<ReferLinks> GetLinks(CancellationToken cancellationToken, string ObjCode, string Code, int uid)
        {
            // Same as GetReferLinks; both go through one private method, so permission checks stay
            // the same.
            return await GetUserReferLinks(cancellationToken, ObjCode, Code, uid);
        }

        /// <summary>
        /// Получает ссылки заимствований из БД
        /// </summary>
        /// <param name="objCode">ObjCode объекта пользователя</param>
        /// <param name="propCode">Code свойства</param>
        /// <param name="userId">id пользователя, если не указано, берет текущего</param> 
        /// <returns></returns>
        public async Task<object> GetReferLinks(CancellationToken cancellationToken, string objCode, string propCode, int userId)
        {
            return await GetUserReferLinks(cancellationToken, objCode, propCode, userId);
        }


        /// <summary>
        /// Получает ссылки заимствований из БД
        /// </summary>
        /// <param name="objCode">ObjCode объекта пользователя</param>
        /// <param name="propertyCode">Code свойства</param>
        /// <param name="uid">id пользователя, если не указано, берет текущего</param> 
        /// <returns></returns>
        private async Task<ReferLinks> GetUserReferLinks(CancellationToken cancellationToken, string objCode, string propertyCode, int uid)
        {
            uid = UsersSettings.CheckUserId(UserSession, uid);
            UsersSettings.CheckPermission(UserSession, uid);
            // The arguments go in the order object code, property code, user id.
            var args = CreateCommandArguments(objCode, propertyCode, uid);
            return await OutcomeAdapter.GetLinksAsync(args, cancellationToken);
        }

        /// <summary>
        /// Записать настройку в базу данных
        /// </summary>
        /// <param name="objCode">ObjCode объекта пользователя</param>
        /// <param name="propCode">Code настройки</param>
        /// <param name="value">Считанное из транспортного слоя текстовое значение</param>
        /// <param name="uid">id пользователя, если не указано, берет текущего</param>
        /// <returns></returns>
        public async Task<object> SetSettingValue(string objCode, string propCode, string value, int uid = 0)
        {

            // Here the uid goes unchanged to SetValueAsync, with no CheckUserId or CheckPermission
            // step in this controller.
            await UsersSettings.SetValueAsync(UserSession, OutcomeAdapter, objCode, propCode, value, uid);
            return 0;
        }
        /// <summary>
        /// получает данные для формы 
        /// список периодов сформированных на основе периода текущего пользователя
        /// обьект с описанием рабочего периода для текущего пользователя
        /// </summary>
        /// <returns></returns>
        public async Task<object> UserSettingsPeriodData()
        {
            var dates = new UserSqlDates(UserSession, OutcomeAdapter, GetAdapter<BusinessPeriodAdapter>());
            var selectedList = await dates.GetSelectedList();
            var periodVariants = new List<UserDatePeriodVariantDto>();
            // Each (value, name) pair becomes a DTO, and the numeric value is cast to the
            // SelectListPeriod enum.
            foreach (var (value, name) in selectedList)
            {
                periodVariants.Add(new UserDatePeriodVariantDto
                {
                    name = name,
                    value = (SelectListPeriod)value
                });
            }
            return new UserSettingsPeriodDataDto
            {
                dates = await UserSqlDatesPeriodData.CreateByUserSqlDatesAsync(dates),
                periodVariants = periodVariants
            };
        }

        /// <summary>
        /// Сохраняет данные рабочего периода пользователя
        /// </summary>
        /// <param name="current">Текущая дата, выбранная при открытии формы (в виде строки: dd.mm.yyyy)</param>
        /// <param name="begin">Дата начала периода (в виде строки: dd.mm.yyyy)</param>
        /// <param name="end">Дата окончания периода (в виде строки: dd.mm.yyyy)</param>
        /// <param name="changeDateEveryDay">Обновлять документ на текущую дату каждое новое утро (в виде строки: 0 или 1)</param>
        /// <param name="selectedPeriod">Выбранный из варияций период</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<object> SaveUserSettingsPeriodData(DateTime current, DateTime begin, DateTime end, string changeDateEveryDay, int selectedPeriod, CancellationToken cancellationToken)
        {
            var dates = new UserSqlDates(UserSession, OutcomeAdapter, GetAdapter<BusinessPeriodAdapter>());
            // Only the exact string "1" enables the daily date change; any other value, null
            // included, disables it.
            await dates.SaveBuisnessPeriod(current, begin, end, changeDateEveryDay == "1", selectedPeriod, cancellationToken);

            // The period is rebuilt from the same UserSqlDates after saving, so the response shows
            // the stored state.
            return await UserSqlDatesPeriodData.CreateByUserSqlDatesAsync(dates, cancellationToken);
        }

        /// <summary>
        /// Получаем настройку автонумерации
        /// </summary>
        /// <param name="cObj">objCode</param>
        /// <param name="cProp">SNAME свойства</param>
        /// <param name="code">Имя настройки берем как объекта</param>
        /// <returns>значение настройки</returns>
        public async Task<object> AutoNumNastrGetNastr(string cObj, string cProp, string code, CancellationToken cancellationToken)
        {
            // When both the object and the property are empty, the setting is read from code under
            // the fixed NASTR_AUTO_NUMBER property. Otherwise cObj/cProp are used. Both paths read
            // with uid 0.
            if (Utils.IsStringEmpty(cObj) && Utils.IsStringEmpty(cProp))
                return await UsersSettings.GetObjPropValueAsync(UserSession, OutcomeAdapter, code, "NASTR_AUTO_NUMBER", 0, cancellationToken);
            return await UsersSettings.GetObjPropValueAsync(UserSession, OutcomeAdapter, cObj, cProp, 0, cancellationToken);

        }
        /// <summary>
        /// Есть ли доступ к функциям по лицевому счету МБТ
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>массив, 0й доступ к процедуре лицевого счета, 1й доступ к процедуре лицевого счета МБТ</returns>
        public async Task<bool[]> InitAccOthersGetAccess(CancellationToken cancellationToken)
        {
            //да, нет. 1 && 2 = 0, 2 && 3 = 2, 3 && 3 = 3
            var acc = ((await OutcomeAdapter.GetAccessAsync(new CommandArguments(DataSource) { Arguments = new object[] { "DICTIONARY_CALC_ACCOUNT", false } }, cancellationToken)).Result & 2) > 0;
            // Bit 2 of the access result means allowed. For example, 3 & 2 = 2 gives true and 1 &
            // 2 = 0 gives false.
            var accMbt = ((await OutcomeAdapter.GetAccessAsync(new CommandArguments(DataSource) { Arguments = new object[] { "DICTIONARY_PERSONAL_ACCOUNT", false } }, cancellationToken)).Result & 2) > 0;
            return new bool[] { acc, accMbt };
        }
        /// <summary>
        /// Установить дефолтный документ Росказны, если документ Росказны доступен
        /// </summary>
        /// <param name="code">обьект документа Росказны</param>
        /// <param name="cObjAccess">изначально был только доступ к объекту документа Росказны (cObjAccess), нужен для сокращения запросов? если пустой значит нет</param>

        /// <returns>дефолтный документ</returns>
        /// <returns>SName дефолтного документа</returns>
        public async Task<string[]> DOC_INCOME_INIT(string code, string cObjAccess)
        {
            // An empty cObjAccess skips the lookup and returns empty strings. The SNAME is looked
            // up only if a default document was found.
            string defDoc = string.IsNullOrEmpty(cObjAccess) ? "" : await UsersSettings.GetObjPropValueAsync(UserSession, OutcomeAdapter, code, "nastr_default_doc_eks");
            string defDocSName = string.IsNullOrEmpty(defDoc) ? "" : await UsersSettings.GetObjPropValueAsync(UserSession, OutcomeAdapter, defDoc, "SNAME");
            return new string[] { defDoc, defDocSName };
        }
        /// <summary>
        /// Получает настройку автоматического выбора справочников
        /// </summary>
        /// <param name="objCode"></param>
        /// <returns></returns>
        public async Task<object> GetAutomatDictionary(string objCode)
        {
            // Reads with the current session user id explicitly, not 0.
            return await UsersSettings.GetObjPropValueAsync(UserSession, OutcomeAdapter, objCode, "AUTOMAT_DICTIONARY", UserSession.Id);
        }

        /// <summary>
        /// Получить количество знаков сокращения наименования по кодам бк
        /// Результатом работы будет обновление справочника KBKObject.KBK_NAMES в памяти приложения
        /// </summary>
        /// <returns></returns>
        public async Task<object> GetKBKSNames(CancellationToken cancellationToken)
        {
            var arguments = CreateCommandArguments();
            // This fills the shared in-memory KBK_NAMES for every key of KBK_SP. A failing key is
            // logged and skipped, so the rest still load and the map may stay partly filled.
            foreach (var key in KBKObject.KBK_SP.Keys)
            {
                try
                {
                    KBKObject.KBK_NAMES[key] = await UsersSettings.GetObjPropValueAsync(OutcomeAdapter, arguments, KBKObject.KBK_SP[key], "SNAME", 0, true, cancellationToken);
                }
                catch (Exception exception)
                {
                    await ErrorManager.LogError(UserSession, exception, Logger, "Ошибка чтения наименования БК");
                }
            }

            return KBKObject.KBK_NAMES;
        }
    }
}
