using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainModels.Abstract;

namespace Allabex.Core.DomainModels
{
    /// <summary>
    /// Регистрация входа пользователя в журнале входов.
    /// </summary>
    public class RegistrationModel : BaseModel
    {
        /// <summary>
        /// Записывает вход пользователя источника в журнал и возвращает время входа.
        /// </summary>
        public async Task<DateTime> RegisterLoginAsync(DataSource dataSource, CancellationToken cancellationToken)
        {
            var connection = dataSource.Connection;
            var args = new CommandArguments(dataSource) { Arguments = new object[] { connection.UserName, connection.UserHostAddress } };
            return (DateTime)await DataProvider.ExecuteScalarAsync(args, CommandType.Text, "INSERT INTO dbo.user_login_journal (login, host) VALUES ($1, $2) RETURNING login_time", cancellationToken);
        }
    }
}
