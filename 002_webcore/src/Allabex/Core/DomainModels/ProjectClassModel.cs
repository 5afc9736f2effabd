using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.Exceptions;

namespace Allabex.Core.DomainModels
{
    /// <summary>
    /// Комплекс (класс проекта) базы данных и права в нём пользователя, от имени которого подключается источник.
    /// </summary>
    public class ProjectClassModel : BaseModel
    {
        /// <summary>
        /// Комплекс базы (dbo.project_class) и пользователь подключения: его идентификатор в базе
        /// (dbo.user_id), права администратора комплекса (dbo.complex_user) и системного администратора
        /// сервера (суперпользователь).
        /// </summary>
        private const string LOAD_USER_SQL =
            "SELECT pc.complex_id, pc.name, pc.db_version, dbo.user_id(current_user::text) AS user_id, " +
            "coalesce(cu.is_admin, false) AS is_admin, coalesce(cu.is_general_admin, false) AS is_general_admin, r.rolsuper AS is_sysadmin " +
            "FROM dbo.project_class pc " +
            "JOIN pg_catalog.pg_roles r ON r.rolname = current_user " +
            "LEFT JOIN dbo.complex_user cu ON cu.login = current_user::text " +
            "ORDER BY pc.complex_id LIMIT 1";

        /// <summary>
        /// Загружает комплекс базы и права пользователя подключения источника.
        /// </summary>
        /// <exception cref="SoftException">В базе данных нет комплекса.</exception>
        public async Task<ProjectClassUser> LoadUserAsync(CancellationToken cancellationToken)
        {
            var table = await DataProvider.GetDataTableAsync(CreateArguments(), CommandType.Text, LOAD_USER_SQL, cancellationToken);
            if (table.Rows.Count == 0)
            {
                throw new SoftException($"В базе данных {DataSource.Connection.DataBase} не найден комплекс.");
            }

            var row = table.Rows[0];
            return new ProjectClassUser
            {
                ComplexId = Convert.ToInt32(row["complex_id"]),
                ComplexName = row["name"] as string,
                DBVersion = row["db_version"] as string,
                UserId = row["user_id"] is DBNull ? 0 : Convert.ToInt32(row["user_id"]),
                IsAdmin = (bool)row["is_admin"],
                IsGeneralAdmin = (bool)row["is_general_admin"],
                IsSysAdmin = (bool)row["is_sysadmin"]
            };
        }

        /// <summary>
        /// Комплекс и права в нём пользователя подключения.
        /// </summary>
        public class ProjectClassUser
        {
            public int ComplexId { get; set; }

            public string ComplexName { get; set; }

            /// <summary>
            /// Версия базы данных комплекса.
            /// </summary>
            public string DBVersion { get; set; }

            /// <summary>
            /// Идентификатор пользователя в базе данных.
            /// </summary>
            public int UserId { get; set; }

            /// <summary>
            /// Администратор комплекса.
            /// </summary>
            public bool IsAdmin { get; set; }

            /// <summary>
            /// Главный администратор комплекса.
            /// </summary>
            public bool IsGeneralAdmin { get; set; }

            /// <summary>
            /// Системный администратор сервера базы данных.
            /// </summary>
            public bool IsSysAdmin { get; set; }
        }
    }
}
