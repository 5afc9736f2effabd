/*
 * Static helpers that fetch DataSource objects from per-client session storage and build
 * CommandArguments from a user session.
 */
using System;
using System.Threading.Tasks;
using Allabex.Core.Data;
using web_core.Models;

namespace web_core
{
    public static class CoreManager
    {
        public static async Task<DataSource> GetDataSource(string key, string clientId, ISessionStorage sessionStorage)
        {
            // Returns null when the key is empty or nothing is stored under it for this client.
            return !string.IsNullOrEmpty(key) && sessionStorage.ContainsKey(clientId, key) ? await sessionStorage.GetAsync<DataSource>(clientId, key) : null;
        }

        public static async Task<DataSource> GetFileArchiveDataSource(UserSession user, string clientId, ISessionStorage sessionStorage)
        {
            // The user's own source is used when its ComplexMask equals this fixed value;
            // otherwise the source stored under that value's decimal text is read.
            return user.DataSource.Connection.ComplexMask == 137438953472L ? user.DataSource : await sessionStorage.GetAsync<DataSource>(clientId, Convert.ToString(137438953472L));
        }
        public static CommandArguments CreateCommandArguments(this UserSession userSession, params object[] args)
        {
            return new CommandArguments(userSession.DataSource.Connection, userSession.CurrentLicensingMode) { Arguments = args };
        }
    }
}
