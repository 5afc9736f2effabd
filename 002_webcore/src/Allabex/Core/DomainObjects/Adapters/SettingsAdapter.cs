using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.Settings;
using Allabex.Core.Exceptions;

namespace Allabex.Core.DomainObjects.Adapters
{
    /// <summary>
    /// Адаптер настроек объектов (таблица USER_NASTR: OBJ_CODE, SNAME, значение по пользователю;
    /// uid 0 — системное значение).
    /// </summary>
    public class SettingsAdapter : IAdapter
    {
        /// <summary>
        /// Значение пользователя, иначе системное (uid 0); коды сравниваются без учёта регистра,
        /// как в SQL Server. uid 0 или null — пользователь подключения.
        /// </summary>
        private const string GetValueSql =
            "SELECT value FROM dbo.user_nastr " +
            "WHERE upper(obj_code) = upper($1) AND upper(sname) = upper($2) " +
            "AND uid IN (0, COALESCE(NULLIF($3, 0), dbo.user_id(current_user::text))) " +
            "ORDER BY uid DESC LIMIT 1";

        /// <summary>
        /// Значение настройки для пользователя подключения.
        /// </summary>
        public Task<string> GetValueAsync(CommandArguments args, string objCode, string propCode, CancellationToken cancellationToken = default)
        {
            return GetValueAsync(args, null, objCode, propCode, null, cancellationToken);
        }

        /// <summary>
        /// Значение настройки: пользователя uid (0 или null — пользователь подключения), иначе
        /// системное; null, если настройки нет. С транзакцией — на её подключении.
        /// </summary>
        public async Task<string> GetValueAsync(CommandArguments args, DbTransaction transaction, string objCode, string propCode, int? uid = null,
            CancellationToken cancellationToken = default)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            var parameters = new object[] { objCode, propCode, uid ?? 0 };
            object value;
            if (transaction != null)
            {
                await using (var command = DataProvider.ResolveDataAccess(args).CreateCommand(transaction.Connection, transaction, CommandType.Text, GetValueSql, parameters))
                {
                    value = await command.ExecuteScalarAsync(cancellationToken);
                }
            }
            else
            {
                var valueArgs = new CommandArguments(args.ConnectionSettings, args.LicensingMode) { Arguments = parameters };
                value = await DataProvider.ExecuteScalarAsync(valueArgs, CommandType.Text, GetValueSql, cancellationToken);
            }

            return value == null || value is DBNull ? null : Convert.ToString(value);
        }

        /// <summary>
        /// Уровни значений пользователя: 0 — сам пользователь, 1 — его группы (роли, членом которых он является),
        /// 2 — система (uid 0). Пользователь — параметр <paramref name="uidParameter"/> (0 или null — пользователь подключения).
        /// </summary>
        internal static string UserLevels(string uidParameter)
        {
            return "WITH target AS (SELECT COALESCE(NULLIF(" + uidParameter + "::integer, 0), dbo.user_id(current_user::text)) AS uid), " +
                   "levels AS (SELECT t.uid, 0 AS level FROM target t " +
                   "UNION ALL SELECT m.roleid::integer, 1 FROM pg_catalog.pg_auth_members m JOIN target t ON m.member::integer = t.uid " +
                   "UNION ALL SELECT 0, 2) ";
        }

        private static readonly string GetValue1Sql =
            UserLevels("$3") +
            "SELECT v.value, COALESCE(v.data_type, p.data_type) AS data_type, (v.obj_code IS NOT NULL OR p.obj_code IS NOT NULL) AS known FROM " +
            "(SELECT 1) one " +
            "LEFT JOIN LATERAL (SELECT n.obj_code, n.value, n.data_type FROM dbo.user_nastr n JOIN levels l ON l.uid = n.uid " +
            "WHERE upper(n.obj_code) = upper($1) AND upper(n.sname) = upper($2) ORDER BY l.level LIMIT 1) v ON true " +
            "LEFT JOIN dbo.obj_property p ON upper(p.obj_code) = upper($1) AND upper(p.sname) = upper($2)";

        /// <summary>
        /// Значение настройки с её типом данных: пользователя uid (0 или null — пользователь подключения),
        /// иначе его группы, иначе системное. Настройка известна, если у неё есть описание (dbo.obj_property)
        /// или значение.
        /// </summary>
        /// <exception cref="SoftException">Настройка неизвестна.</exception>
        public async Task<SettingValue> GetValue1Async(CommandArguments args, DbTransaction transaction, string objCode, string propCode, int? uid,
            CancellationToken cancellationToken = default)
        {
            var rows = await AdapterSql.TableAsync(args, GetValue1Sql, cancellationToken, objCode, propCode, uid ?? 0);
            var row = rows.Rows[0];
            if (!(bool)row["known"])
            {
                throw new SoftException($"Настройка {objCode}.{propCode} не найдена.");
            }

            return new SettingValue
            {
                Value = row["value"] as string,
                DataType = row["data_type"] as string
            };
        }

        /// <summary>
        /// Записывает значение настройки пользователя. Аргументы: [string код объекта, string код настройки,
        /// string значение, int пользователь (0 — система)]. Тип данных берётся из описания настройки.
        /// </summary>
        /// <exception cref="SoftException">Настройка неизвестна.</exception>
        public async Task SetValueAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var objCode = Convert.ToString(args.Arguments[0]);
            var propCode = Convert.ToString(args.Arguments[1]);
            var value = args.Arguments[2] as string;
            var uid = Convert.ToInt32(args.Arguments[3]);

            var dataType = await AdapterSql.ScalarAsync(args,
                "SELECT COALESCE((SELECT data_type FROM dbo.obj_property WHERE upper(obj_code) = upper($1) AND upper(sname) = upper($2)), " +
                "(SELECT COALESCE(data_type, 'CHAR') FROM dbo.user_nastr WHERE uid = 0 AND upper(obj_code) = upper($1) AND upper(sname) = upper($2)))",
                cancellationToken, objCode, propCode);
            if (dataType == null)
            {
                throw new SoftException($"Настройка {objCode}.{propCode} не найдена.");
            }

            await AdapterSql.ExecuteAsync(args,
                "INSERT INTO dbo.user_nastr (uid, obj_code, sname, value, data_type) VALUES ($1, $2, $3, $4, $5) " +
                "ON CONFLICT (uid, obj_code, sname) DO UPDATE SET value = EXCLUDED.value, data_type = EXCLUDED.data_type",
                cancellationToken, uid, objCode, propCode, value, Convert.ToString(dataType));
        }

        /// <summary>
        /// Ссылки настройки-ссылки. Аргументы: [string код объекта, string код настройки, int пользователь
        /// (0 — пользователь подключения)]. Ссылки пользователя, а если их нет — его групп, иначе системные.
        /// </summary>
        public async Task<ReferLinks> GetLinksAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var objCode = Convert.ToString(args.Arguments[0]);
            var propCode = Convert.ToString(args.Arguments[1]);
            var uid = args.Arguments.Length > 2 && args.Arguments[2] != null ? Convert.ToInt32(args.Arguments[2]) : 0;

            var rows = await AdapterSql.TableAsync(args,
                UserLevels("$3") +
                ", found AS (SELECT r.uid, r.link, r.dict_code, l.level FROM dbo.user_nastr_refer r JOIN levels l ON l.uid = r.uid " +
                "WHERE upper(r.obj_code) = upper($1) AND upper(r.sname) = upper($2)) " +
                "SELECT uid, link, dict_code FROM found WHERE level = (SELECT min(level) FROM found) ORDER BY link",
                cancellationToken, objCode, propCode, uid);

            var result = new ReferLinks { ObjCode = objCode, PropCode = propCode, UserId = uid };
            foreach (DataRow row in rows.Rows)
            {
                result.UserId = Convert.ToInt32(row["uid"]);
                result.DictCode = row["dict_code"] as string;
                result.Links.Add(Convert.ToString(row["link"]));
            }

            return result;
        }

        /// <summary>
        /// Маска доступа пользователя подключения к объекту (1 чтение, 2 использование, 4 администрирование).
        /// Аргументы: [string код объекта, bool учитывать права администратора]. Маска пользователя, иначе его
        /// групп, иначе общая (uid 0), иначе 0; с учётом прав администратора суперпользователю доступно всё.
        /// </summary>
        public async Task<QueryResult> GetAccessAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var objCode = Convert.ToString(args.Arguments[0]);
            var withAdmin = args.Arguments.Length > 1 && args.Arguments[1] is bool admin && admin;

            var access = await AdapterSql.ScalarAsync(args,
                UserLevels("$2") +
                "SELECT CASE WHEN $3 AND (SELECT rolsuper FROM pg_catalog.pg_roles WHERE rolname = current_user) THEN 7 ELSE COALESCE((" +
                "SELECT a.access FROM dbo.object_access a JOIN levels l ON l.uid = a.uid WHERE upper(a.obj_code) = upper($1) " +
                "ORDER BY l.level LIMIT 1), 0) END",
                cancellationToken, objCode, 0, withAdmin);

            return new QueryResult(Convert.ToInt32(access));
        }
    }
}
