/*
 * Saves, loads and deletes database mail profiles through DbMailProfileAdapter on a data source
 * fixed at construction. Each call builds new command arguments. Saving passes the profile as the
 * only argument, and loading sends no arguments but names the profile through a
 * SqlAdminDatabaseIdentifier. Deleting passes the profile name and then the account name, and
 * every adapter result is returned as an untyped object.
 */
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters.SQLAdmin;
using Allabex.Core.DomainObjects.OutcomeIdentifiers.SqlAdmin;
using Allabex.Core.DomainObjects.SqlAdmin;
using web_core.Models;

namespace web_core.DbList
{
    public class DbMailProfileManager
    {
		private readonly DbMailProfileAdapter m_adapter;
		private readonly DataSource m_dataSource;

		public DbMailProfileManager(DataSource dataSource, DbMailProfileAdapter dbMailProfileAdapter)
        {
            m_dataSource = dataSource;
            m_adapter = dbMailProfileAdapter;
        }

        public object SaveMailProfile(DbMailProfileOutcome profile)
        {
            var commandParams = new CommandArguments(m_dataSource)
            {
                Arguments = new object[] { profile }
            };

            return m_adapter.SaveChanges(commandParams, default);
        }
        public object GetMailProfileData(string profileName)
        {
            var commandParams = new CommandArguments(m_dataSource);

            var identifier = new SqlAdminDatabaseIdentifier
            {
                Profile = profileName
            };

            return m_adapter.LoadOutcome(commandParams, identifier);
        }
        /// <summary>
        /// Argument order matters to the adapter: the profile name comes first and the account name
        /// second.
        /// </summary>
        public object DeleteMailProfile(string profileName, string accountName)
        {
            var commandParams = new CommandArguments(m_dataSource)
            {
                Arguments = new object[] { profileName, accountName }
            };

            return m_adapter.DeleteMailProfile(commandParams, default);
        }


    }
}
