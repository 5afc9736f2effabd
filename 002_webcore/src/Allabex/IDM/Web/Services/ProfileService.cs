/*
 * Answers two questions about the current request's user by reading the session from the injected
 * accessor on each call: its profile UID, looked up by login in dbo.user_profile, and whether any
 * admin flag is set.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.WebNext.Models.Core;

namespace Allabex.IDM.Web.Services
{
    /// <summary>
    /// Профиль пользователя текущей сессии.
    /// </summary>
    public class ProfileService
    {
        private readonly IUserSessionAccessor m_userSessionAccessor;

        public ProfileService(IUserSessionAccessor userSessionAccessor)
        {
            m_userSessionAccessor = userSessionAccessor;
        }

        /// <summary>
        /// UID профиля пользователя сессии или null, если профиля нет (технический или административный вход).
        /// </summary>
        public async Task<Guid?> TryGetUserUidAsync(CancellationToken cancellationToken)
        {
            var session = m_userSessionAccessor.UserSession;
            // Without a session or its data source there is nothing to query, so the UID is
            // reported as absent.
            if (session?.DataSource == null)
            {
                return null;
            }

            var args = new CommandArguments(session.DataSource) { Arguments = new object[] { session.Name } };
            // The session name fills $1. The `as Guid?` cast gives null when no row matches or the
            // value is not a Guid.
            return await DataProvider.ExecuteScalarAsync(args, CommandType.Text, "SELECT uid FROM dbo.user_profile WHERE login = $1", cancellationToken) as Guid?;
        }

        /// <summary>
        /// Есть ли у пользователя сессии права администратора.
        /// </summary>
        public Task<bool> TryCheckAdminAccessAsync(CancellationToken cancellationToken)
        {
            var session = m_userSessionAccessor.UserSession;
            // No database work is needed, so the result is wrapped in a completed task. Any one of
            // the three flags grants admin access, and a missing session gives false.
            return Task.FromResult(session != null && (session.IsAdmin || session.IsGeneralAdmin || session.IsSysAdmin));
        }
    }
}
