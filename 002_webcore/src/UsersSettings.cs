namespace web_core
{
    using Allabex.Core.Data;
    using Allabex.Core.DomainObjects.Adapters;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Reads and writes settings. Overloads taking an int uid resolve 0 to the session user and
    /// allow a foreign uid only for a general administrator.
    /// </summary>
    public static class UsersSettings
    {
        /// <summary>
        /// Shared by all sessions. Keys are "objCode.propCode.uid": a setting, system ones included, is
        /// read for a user (his own value first), so each user's value has its own entry.
        /// </summary>
        public static readonly ConcurrentDictionary<string, string> SettingsCache = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Получить свойство объекта из настроек пользователя без необходимости приводить типы.
        /// Обертка без нюансов с типами.
        /// </summary>
        /// <param name="user">сессия пользователя</param>
        /// <param name="objCode">код объекта, в котором находится свойство</param>
        /// <param name="propCode">код свойства</param>
        /// <param name="cancellationToken">асинхроный токен</param>
        /// <returns>строковое значение свойства</returns>
        public static async Task<string> GetValueAsync(this UserSession user, string objCode, string propCode, CancellationToken cancellationToken = default) =>
            await GetObjPropValueAsync(user, objCode, propCode, 0, true, cancellationToken);

        /// <summary>
        /// Возвращает значение свойства объекта из настроек, строковое
        /// Вызывает процедуру setting.GetValueAsync
        /// </summary>
        /// <param name="userSession">Тикет сессии</param>
        /// <param name="codeObj">Код объекта</param>
        /// <param name="prop">Код свойства</param>
        /// <param name="uid">Id пользователя - владелеца насторйками. По идее должен быть текущий пользователь или 0/null чтоб узнать системное</param>
        /// <param name="cancellationToken">Токен для асинхронного запуска</param>
        /// <returns>Значение свойства - строка</returns>
        public static async Task<string> GetObjPropValueAsync(this UserSession userSession, string codeObj, string prop, int uid, CancellationToken cancellationToken = default) =>
            await GetObjPropValueAsync(userSession, userSession.GetAdapter<SettingsAdapter>(), codeObj, prop, uid, cancellationToken);

        /// <summary>
        /// Возвращает значение свойства объекта из настроек, строковое с принудительной проверкой прав чужих доменов - запрещены
        /// Вызывает процедуру setting.GetValueAsync
        /// </summary>
        /// <param name="userSession">Тикет сессии</param>
        /// <param name="settingsAdapter">Адаптер</param>
        /// <param name="codeObj">Код объекта</param>
        /// <param name="prop">Код свойства</param>
        /// <param name="uid">Id пользователя - владелеца насторйками. По идее должен быть текущий пользователь или 0/null чтоб узнать системное</param>
        /// <param name="cancellationToken">Токен для асинхронного запуска</param>
        /// <returns>Значение свойства - строка</returns>
        public static async Task<string> GetObjPropValueAsync(this UserSession userSession, SettingsAdapter settingsAdapter, string codeObj, string prop, int uid = 0,
            CancellationToken cancellationToken = default)
        {
            // 0 is replaced by the session user id, so the adapter gets a concrete user rather
            // than 0.
            uid = CheckUserId(userSession, uid);
            CheckPermission(userSession, uid);

            var args = CoreManager.CreateCommandArguments(userSession);
            return await GetObjPropValueAsync(settingsAdapter, args, codeObj, prop, uid, true, cancellationToken);
        }

        /// <summary>
        /// Получить настройку из кэша или с сервера, если в кэше её нет.
        /// </summary>
        /// <param name="userSession">UserSession</param>
        /// <param name="settingsAdapter">Настройки</param>
        /// <param name="objCode">Код объекта у настроек</param>
        /// <param name="propCode">Код свойства у настроек</param>
        /// <param name="uid">ИД пользователя</param>
        /// <param name="isSystem">Это системная настройка (читается и кэшируется, как и другие, для пользователя uid)</param>
        /// <param name="cancellationToken">Токен для остановки операции.</param>
        /// <returns>Значение настройки</returns>
        public static async Task<string> GetCachedSettings(UserSession userSession, SettingsAdapter settingsAdapter, string objCode, string propCode, int uid, bool isSystem, CancellationToken cancellationToken = default)
        {
            uid = CheckUserId(userSession, uid);
            CheckPermission(userSession, uid);

            // Example: objCode "grid", propCode "pageSize" and uid 15 give "grid.pageSize.15", for a
            // system setting too, since the value read is the user's when he has one.
            var cacheKey = objCode + "." + propCode + "." + uid;

            if (SettingsCache.ContainsKey(cacheKey) && SettingsCache.TryGetValue(cacheKey, out var value))
            {
                return value;
            }

            var serverValue = await GetObjPropValueAsync(userSession, settingsAdapter, objCode, propCode, uid, cancellationToken);
            // TryAdd keeps the first stored value. If two callers miss at once, both query the
            // server, and the later caller gets its own value without storing it. Entries are not
            // refreshed here; SetValueAsync removes the entries of the setting it writes.
            SettingsCache.TryAdd(cacheKey, serverValue);
            return serverValue;
        }

        /// <summary>
        /// Возвращает значение свойства объекта из настроек, строковое
        /// Вызывает процедуру setting.GetValueAsync. Версия без явной передачи параметров подключения
        /// </summary>
        /// <param name="userSession">Тикет сессии</param>
        /// <param name="codeObj">Код объекта</param>
        /// <param name="prop">Код свойства</param>
        /// <param name="uid">Id пользователя - владелеца насторйками. По идее должен быть текущий пользователь или 0/null чтоб узнать системное</param>
        /// <param name="disableLicensing">Если истинно, то лицензирование запросов выключается.</param>
        /// <param name="cancellationToken">Токен для асинхронного запуска</param>
        /// <returns>Значение свойства - строка</returns>
        public static async Task<string> GetObjPropValueAsync(UserSession userSession, string codeObj, string prop, int? uid, bool disableLicensing, CancellationToken cancellationToken = default)
        {
            // This overload neither resolves nor checks uid, so null and 0 reach the adapter as
            // given.
            var args = CoreManager.CreateCommandArguments(userSession);
            var adapter = userSession.GetAdapter<SettingsAdapter>();

            return await GetObjPropValueAsync(adapter, args, codeObj, prop, uid, disableLicensing, cancellationToken);
        }

        /// <summary>
        /// Возвращает значение свойства объекта из настроек, строковое (полная версия)
        /// Вызывает процедуру setting.GetValueAsync
        /// </summary>
        /// <param name="settingsAdapter">Адаптер настроек</param>
        /// <param name="arguments">Аргументы вызова функции</param>
        /// <param name="codeObj">Код объекта</param>
        /// <param name="prop">Код свойства</param>
        /// <param name="uid">Id пользователя - владелеца насторйками. По идее должен быть текущий пользователь или 0/null чтоб узнать системное</param>
        /// <param name="disableLicensing">Если истинно, то лицензирование запросов выключается.</param>
        /// <param name="cancellationToken">Токен для асинхронного запуска</param>
        /// <returns>Значение свойства - строка</returns>
        public static async Task<string> GetObjPropValueAsync(SettingsAdapter settingsAdapter, CommandArguments arguments, string codeObj, string prop, int? uid = null, bool disableLicensing = true, CancellationToken cancellationToken = default)
        {

            // Licensing is switched off on the arguments object the caller passed in, before the
            // adapter call.
            if (disableLicensing)
            {
                arguments.DisableLicensing();
            }

            var res = await settingsAdapter.GetValue1Async(arguments, null, codeObj, prop, uid, cancellationToken);

            if (res.DataType == "DATETIME")
            {
                // A DATETIME value of exactly 8 characters with no dot is read as year-month-day
                // digits and converted. A value that already contains a dot, or none, is returned as stored.
                if (res.Value != null && !res.Value.Contains(".") && res.Value.Length == 8)
                    res.Value = CustomDateTime.ConvertToDMYP(res.Value, CustomDateTime.DF.YMD);
            }

            return res.Value;
        }

        /// <summary>
        /// Установка значения настройки для юзера или нет
        /// </summary>
        /// <param name="userSession">Пользователь</param>
        /// <param name="settingsAdapter">Адаптер</param>
        /// <param name="codeObj">Код объекта</param>
        /// <param name="prop">Код параметра</param>
        /// <param name="value">Значение</param>
        /// <param name="uid">ИД пользователя или null/0</param>
        public static async Task SetValueAsync(this UserSession userSession, SettingsAdapter settingsAdapter, string codeObj, string prop, string value, int uid = 0)
        {
            uid = CheckUserId(userSession, uid);
            CheckPermission(userSession, uid);

            var args = CoreManager.CreateCommandArguments(userSession, codeObj, prop, value, uid);
            await settingsAdapter.SetValueAsync(args);
            // The setting's cached values (its user's, and his group members' if uid is a group) are read again.
            foreach (var cacheKey in SettingsCache.Keys.Where(key => key.StartsWith(codeObj + "." + prop + ".")))
            {
                SettingsCache.TryRemove(cacheKey, out _);
            }
        }

        /// <summary>
        /// Проверка на сет идентификатора пользователя.
        /// </summary>
        /// <param name="userSession">UserSession</param>
        /// <param name="idUser">ИД пользователя</param>
        /// <returns>ИД пользователя.</returns>
        public static int CheckUserId(UserSession userSession, int idUser)
        {
            // Only 0 is mapped; every other id, negative ones included, passes through unchanged.
            return idUser == 0 ? userSession.Id : idUser;
        }

        /// <summary>
        /// Проверка доступа к параметрам другого пользователя
        /// </summary>
        /// <param name="userSession">UserSession</param>
        /// <param name="idUser">ИД пользователя.</param>
        public static void CheckPermission(UserSession userSession, int idUser)
        {
            var isGeneralAdmin = userSession.IsGeneralAdmin;
            // uid 0 always passes. Any other uid passes only when it equals the session id or the
            // session is a general administrator.
            if (idUser != 0 && !isGeneralAdmin && userSession.Id != idUser)
            {
                // Thrown without a message whenever a foreign uid is denied.
                throw new InvalidOperationException();
            }
        }
    }
}
