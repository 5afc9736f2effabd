/*
 * Serves per-user and per-group settings of an object. It reads the settings tree and the property
 * list, lists users and groups, saves, clears and resets property values, assigns a setting to
 * users, exports, and encrypts or decrypts passwords. Each action packs its inputs into command
 * arguments, hands them to the injected ObjSettingsAdapter and returns that adapter's result.
 * Methods that take a user id first pass it through CheckUserId, so 0 means the session user, and
 * most then call CheckPermission, which limits a user to their own settings unless they are a
 * general administrator. Everything else comes from the current UserSession, and the class
 * declares no fields of its own.
 */
using Allabex.Core;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
using Allabex.Core.DomainObjects.Settings;
using Allabex.Core.Security;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace web_core.Controllers
{
    /// <summary>
    /// Контроллер настроек пользователей
    /// </summary>
    public class UserSettingsController : BaseController<UserSettingsController, ObjSettingsAdapter>
    {
        public UserSettingsController(ObjSettingsAdapter outcomeAdapter, ILogger<BaseController<UserSettingsController, ObjSettingsAdapter>> logger, IUserSessionStorage userSessionStorage)
            : base(outcomeAdapter, logger, userSessionStorage)
        {
        }

        /// <summary>
        /// Получение данных для настроек
        /// </summary>
        /// <param name="ObjCode"></param>
        /// <returns></returns>
        public async Task<object> GetData(string ObjCode, int uid)
        {
            // A uid of 0 stands for the caller, so it is replaced before the permission check;
            // with session Id 42, GetData(code, 0) loads the settings of user 42.
            uid = CheckUserId(uid);
            CheckPermission(uid);
            // Full together with UserSettings mode asks for the complete user-level settings of
            // ObjCode for the resolved user.
            var identifier = new ObjSettingsIdentifier
                             {
                                 ObjCode = ObjCode,
                                 Mode = SettingMode.UserSettings,
                                 Full = true,
                                 User = uid
                             };

            var arguments = CreateCommandArguments();
            var result = await OutcomeAdapter.LoadOutcomeAsync(arguments, identifier);
            var tree = result.Tree;
            // Only the root's direct children are handed to TreeNavigation.GetTree, so the root
            // node itself is not part of the returned tree.
            return TreeNavigation.GetTree(tree.DirectChildren.Nodes);
        }

        /// <summary>
        /// Получение списка групп и пользователей
        /// </summary>
        /// <returns></returns>
        public async Task<object> GetUsers(CancellationToken cancellationToken)
        {
            var user = UserSession;
            // Advanced users get the AdvancedNodes listing and others get SimpleNodes; the list is
            // always built for the session user, never for an id from the request.
            var mode = user.ConnectionSettings.UserIsAdvanced ? UsersGroupsMode.AdvancedNodes : UsersGroupsMode.SimpleNodes;
            var ugi = new UsersGroupsIdentifier { Mode = mode, UserId = user.Id };
            // The arguments are built straight from the session's data source and carry no extra
            // values.
            var userList = await OutcomeAdapter.GetUsersListAsync(new CommandArguments(user.DataSource), ugi, cancellationToken);

            // Each entry's key becomes id, and its value pair supplies type and name; if Items is
            // null the method returns null rather than an empty array.
            var result = userList.Items?.Select(item => new { id = item.Key, type = item.Value.Item1, name = item.Value.Item2 });
            return result?.ToArray();
        }

        /// <summary>
        /// Получение настроек объекта для текущего пользователя
        /// </summary>
        /// <param name="objCode"></param>
        /// <returns></returns>
        public async Task<object> GetSettings(string objCode, CancellationToken cancellationToken = default(CancellationToken))
        {
            var user = UserSession;
            
            var uid = user.Id;

            // The arguments are positional: the object code, then the session user's id. No uid
            // comes from the request, so no permission check is made here.
            var args = new CommandArguments(user.DataSource) { Arguments = new object[] { objCode, uid } };
            var setts = await OutcomeAdapter.GetPropertiesAsync(args, cancellationToken);
            // Properties whose DataType is DIRPATH are dropped from the list sent back.
            return setts.Items
                .Select(pair => pair.Value)
                .Where(objProperty => objProperty.DataType != "DIRPATH")
                .ToList();
        }

        /// <summary>
        /// Выгрузка данных в excel
        /// </summary>
        /// <param name="ObjCode"></param>
        /// <returns></returns>
        public async Task<object> Export(string objCode, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The code is upper-cased before use, so a null objCode fails here with a
            // NullReferenceException; the session's WBVersion goes in as the second argument.
            var args = CreateCommandArguments(objCode.ToUpper(), UserSession.WBVersion);
            var result = await OutcomeAdapter.ExportAsync(args, cancellationToken);
            // Only the Message of the adapter's result is returned to the caller.
            return result.Message;
        }

        public async Task<SaveResult> ClearProperty(CancellationToken cancellationToken, string objCode, string propCode, string dictCode, int userId, string dataType)
        {
            userId = CheckUserId(userId);
            CheckPermission(userId);
            // The five values go in as positional arguments in this order, with the user id
            // already resolved and checked.
            var arguments = CreateCommandArguments(objCode, propCode, dictCode, userId, dataType);
            return await OutcomeAdapter.ClearPropertyAsync(arguments, cancellationToken);
        }

        /// <summary>
        /// Reset is a second entry point with the same checks, because it only forwards to
        /// ResetProperty.
        /// </summary>
        public Task<SaveResult> Reset(CancellationToken cancellationToken, string objCode, string propCode, int uid)
        {
            return ResetProperty(cancellationToken, objCode, propCode, uid);
        }

        public async Task<SaveResult> ResetProperty(CancellationToken cancellationToken, string objCode, string propCode, int userId)
        {
            userId = CheckUserId(userId);
            CheckPermission(userId);
            var arguments = CreateCommandArguments(objCode, propCode, userId);
            return await OutcomeAdapter.ResetPropertyAsync(arguments, cancellationToken);
        }

        public async Task<SaveResult> ResetPropertyAll(CancellationToken cancellationToken, string objCode, string propCode)
        {
            // Callers without IsAdmin get a default SaveResult; the adapter is not called and no
            // exception is thrown.
            if (!UserSession.IsAdmin)
            {
                return new SaveResult();
            }

            // No user id is passed, unlike ResetProperty, so CheckUserId and CheckPermission do
            // not apply.
            var commandArguments = CreateCommandArguments(objCode, propCode);

            return await OutcomeAdapter.ResetPropertyAllAsync(commandArguments, cancellationToken);
        }

        /// <summary>
        /// Назначить пользователю (группе) настройку 
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="objCode"></param>
        /// <param name="propCode"></param>
        /// <param name="uid"></param>
        /// <param name="uids"></param>
        /// <returns></returns>
        public async Task<SaveResult> SetPropertyUsers(CancellationToken cancellationToken, string objCode, string propCode, int uid, List<int> uids)
        {
            uid = CheckUserId(uid);
            CheckPermission(uid);
            // Only uid goes through CheckPermission; the uids list is passed to the adapter as
            // received.
            var arguments = CreateCommandArguments(objCode, propCode, uid, uids);
            return await OutcomeAdapter.SetPropertyUsersAsync(arguments, cancellationToken);
        }

        /// <summary>
        /// Сохранение настроек для списков и справочников
        /// Метод получает строки со связями, производить конвертацию необходимо на стороне API
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="objCode">Код объекта настройки</param>
        /// <param name="propCode">Код свойства параметра</param>
        /// <param name="uid">Идентификатор пользователя</param>
        /// <param name="addedLinksStr">Список добавленных связей</param>
        /// <param name="removedLinksStr">Список удалённых связей</param>
        /// <param name="dictCode">Код справочника ссылки</param>
        /// <returns></returns>
        public async Task<SaveResult> SaveSettingsRefer(CancellationToken cancellationToken,
                                                   string objCode, string propCode, int uid,
                                                   string addedLinksStr, string removedLinksStr,
                                                   string dictCode)
        {
            // Each ",0," is collapsed to ",", which removes zero entries between commas: "5,0,7"
            // becomes "5,7".
            addedLinksStr = addedLinksStr.Replace(",0,", ",");
            removedLinksStr = removedLinksStr.Replace(",0,", ",");
            // Splitting drops empty pieces, so ",5,,7," gives ["5", "7"] and an empty string gives
            // an empty list. A null string throws earlier, at Replace.
            var addLinks = addedLinksStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var removedLinks = removedLinksStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // The uid moves to the last position here, and SavePropertyRefer does the user id
            // resolution and permission check.
            return await SavePropertyRefer(cancellationToken, objCode, propCode, addLinks, removedLinks, dictCode, uid);
        }
        /// <summary>
        /// Сохранение настроек для списков и справочников
        /// Метод получает строки со связями, производить конвертацию необходимо на стороне API
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="objCode">Код объекта настройки</param>
        /// <param name="propCode">Код свойства параметра</param>
        /// <param name="addedLinks">Список добавленных связей</param>
        /// <param name="removedLinks">Список удалённых связей</param>
        /// <param name="dictCode">Код справочника ссылки</param>
        /// <param name="userId">Идентификатор пользователя</param>
        /// <returns></returns>
        public async Task<SaveResult> SavePropertyRefer(CancellationToken cancellationToken, string objCode, string propCode, List<string> addedLinks, List<string> removedLinks, string dictCode, int userId)
        {
            userId = CheckUserId(userId);
            CheckPermission(userId);
            // The argument order differs from the parameter order: both link lists come first,
            // then the object, property and dictionary codes, then the user id.
            var arguments = CreateCommandArguments(addedLinks, removedLinks, objCode, propCode, dictCode, userId);
            return await OutcomeAdapter.SaveReferAsync(arguments, cancellationToken);
        }


        /// <summary>
        /// Сохранение  для списков и справочников
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="objCode"></param>
        /// <param name="uid"></param>
        /// <param name="propsList"></param>
        /// <returns></returns>
        public async Task<object> Save(CancellationToken cancellationToken, string objCode, int uid, ObjProperty[] propsList)
        {
            // A null list is rejected before the user id is resolved or checked; an empty array
            // still goes to the adapter.
            if (propsList == null)
                throw new Exception("Нет настроек для сохранения");
            uid = CheckUserId(uid);
            CheckPermission(uid);
            var args = CreateCommandArguments(objCode, uid, propsList);
            return await OutcomeAdapter.SavePropertiesAsync(args, cancellationToken);
        }

        /// <summary>
        /// Проверить настройку
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="objCode"></param>
        /// <param name="propCode"></param>
        /// <param name="value"></param>
        /// <param name="uid"></param>
        /// <returns></returns>
        public async Task<object> CheckSetting(CancellationToken cancellationToken, string objCode, string propCode, string value, int uid)
        {
            // The uid is resolved as in the other methods, but CheckPermission is not called here.
            uid = CheckUserId(uid);
            var args = CreateCommandArguments(objCode, propCode, value, uid);
            return await OutcomeAdapter.CheckSettingAsync(args, cancellationToken);
        }

        /// <summary>
        /// Шифрование пароля
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public string EncryptPassword(string text)
        {
            // Sessions that are not authorized get null rather than an error.
            if (!UserSession.IsAuthorized) return null;
            return CryptoManager.Encrypt(text);
        }

        /// <summary>
        /// Дешифрование пароля
        /// </summary>
        /// <param name="pass"></param>
        /// <returns></returns>
        public string DecryptPassword(string pass)
        {
            // Decryption needs both an authorized session and IsAdmin; otherwise the method
            // returns null.
            if (!UserSession.IsAuthorized || !UserSession.IsAdmin) return null;
            return CryptoManager.Decrypt(pass);
        }

        /// <summary>
        /// Throws unless the target id is 0, the caller is a general administrator, or the id is
        /// the caller's own. It checks IsGeneralAdmin, not IsAdmin. Callers run CheckUserId first,
        /// so a 0 arrives here only if the session Id itself is 0.
        /// </summary>
        private void CheckPermission(int propertyUserId)
        {
            var user = UserSession;
            var isGeneralAdmin = user.IsGeneralAdmin;
            if (propertyUserId != 0 && !isGeneralAdmin && user.Id != propertyUserId)
            {
                throw new Exception("Ошибка доступа");
            }
        }

        /// <summary>
        /// Maps 0 to the session user's id and returns any other value, negatives included,
        /// unchanged.
        /// </summary>
        private int CheckUserId(int userId)
        {
            return userId == 0 ? UserSession.Id : userId;
        }
    }
}
