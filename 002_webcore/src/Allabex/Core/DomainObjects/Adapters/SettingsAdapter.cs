using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;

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
    }
}
