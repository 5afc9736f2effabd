/*
 * Loads and ends database server sessions through DbProcessListAdapter. Two data sources are held:
 * the master source, whose database name the load query runs against, and the managed database
 * source, which supplies the server id and database name. Killing processes uses the managed
 * source unchanged.
 */
using System.Data;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters.SQLAdmin;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.DomainObjects.OutcomeIdentifiers.SqlAdmin;
using Allabex.Core.Tree;
using web_core.Models;

namespace web_core.DbList
{
    public class DbProcessListManager
    {
        private readonly DbProcessListAdapter m_adapter;
        private readonly DataSource m_masterDataSource;
        private readonly DataSource m_dbDataSource;

        public DbProcessListManager(DataSource masterDataSource, DataSource dataSource, DbProcessListAdapter dbProcessListAdapter)
        {
            m_masterDataSource = masterDataSource;
            m_dbDataSource = dataSource;
            m_adapter = dbProcessListAdapter;
        }

        public RelationalOutcome LoadOutcome(INode<INavigationItem> node)
        {
            var sqlAdminNavigationItem = node?.Data as SqlAdminNavigationItem;
            // A node of type DBServer gives an empty database name; a null node, or a node of any
            // other type, uses the managed source's database.
            string dbName = sqlAdminNavigationItem != null && sqlAdminNavigationItem.SqlAdminNodeType == SqlAdminNodeType.DBServer ? "" : m_dbDataSource.Connection.DataBase;
            // The sessions are queried through a copy switched to the master database, so the shared
            // data source instance keeps its own database.
            var masterDbDataSource = new DataSource(m_dbDataSource)
            {
                Id = m_dbDataSource.Id,
                Connection = { DataBase = m_masterDataSource.Connection.DataBase }
            };

            // The identifier carries the server id, the database name, PROCESS_TREE mode and the
            // master source, while the command itself runs on the master-database copy.
            var identifier = new SqlAdminDatabaseIdentifier(m_dbDataSource.Id, dbName, SqlAdminMode.PROCESS_TREE)
            {
                MasterDataSource = m_masterDataSource
            };

            var commandParams = new CommandArguments(masterDbDataSource);

            return m_adapter.LoadOutcome(commandParams, identifier);
        }

        public SaveResult KillProcesses(DataTable processes)
        {
            var commandParams = new CommandArguments(m_dbDataSource)
            {
                Arguments = new object[] { processes }
            };

            // The kill command runs on the managed source as it is, with the DataTable of chosen
            // processes as its only argument.
            return m_adapter.KillProcess(commandParams, default); // Token
        }
    }
}
