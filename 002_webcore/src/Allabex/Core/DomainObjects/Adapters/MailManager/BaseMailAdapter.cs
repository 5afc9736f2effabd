using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.DomainObjects.MailManager;

namespace Allabex.Core.DomainObjects.Adapters.MailManager
{
    /// <summary>
    /// Общая часть адаптеров внутренней почты (таблицы dbo.mail_*). Участники переписки — пользователи
    /// базы данных, идентификатор участника — dbo.user_id(логин); текущий участник — пользователь
    /// подключения.
    /// </summary>
    public class BaseMailAdapter : IAdapter
    {
        /// <summary>
        /// Идентификатор пользователя подключения в тексте SQL.
        /// </summary>
        protected const string CURRENT_UID = "dbo.user_id(current_user::text)";

        private const string SendToFilterSql =
            "SELECT oid::integer AS id, rolname::text AS name, false AS is_group FROM pg_catalog.pg_roles " +
            "WHERE rolcanlogin AND ($1::integer IS NULL OR oid::integer = $1::integer) " +
            "UNION ALL " +
            "SELECT -id, name::text, true FROM dbo.mail_group WHERE $1::integer IS NULL " +
            "ORDER BY 3, 2";

        /// <summary>
        /// Получатели, которых можно выбрать: участники и группы (группы — с отрицательным
        /// идентификатором). Arguments[0] — идентификатор участника: тогда только он.
        /// </summary>
        public async Task<List<MailParticipant>> LoadSendToFilterAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var uid = args.Arguments != null && args.Arguments.Length > 0 ? args.Arguments[0] : null;
            var table = await DataProvider.GetDataTableAsync(AdapterSql.With(args, uid), CommandType.Text, SendToFilterSql, cancellationToken);
            var result = new List<MailParticipant>();
            foreach (DataRow row in table.Rows)
            {
                result.Add(new MailParticipant
                {
                    Id = Convert.ToInt32(row["id"]),
                    Name = row["name"] as string,
                    IsGroup = (bool)row["is_group"]
                });
            }

            return result;
        }
    }
}
