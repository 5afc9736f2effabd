/*
 * Turns restore request data into adapter command arguments. A database restore passes the name,
 * the backup path, a map from logical to physical file names built from the backup file table, and
 * the restore-users flag. A user restore passes only the name, and both argument sets call
 * DisableLicensing before being returned.
 */
using System.Collections;
using System.Data;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters.SQLAdmin;
using Allabex.Core.DomainObjects.SqlAdmin;

namespace web_core.DbList
{
    /// <summary>
    /// Параметры для восстановления базы данных
    /// </summary>
    public class RestoreDataBaseParams
    {
        public string DbName;
        public string BackupFilePath;
        public DataTable BackupFileInfo;
        public bool RestoreUsers;

        /// <summary>
        /// Создает аргументы для адаптера <see cref="RestoreDatabaseAdapter"/>
        /// </summary>
        public CommandArguments CreateRestoreDbCommandArguments(DataSource dataSource)
        {
            // Each row maps its LogicalName to its PhysicalName, so rows (Data, a.mdf) and (Log,
            // a.ldf) give two entries, and a repeated logical name keeps the last row's path.
            // BackupFileInfo must be non-null and contain both columns.
            var fileNames = new Hashtable();

            foreach (DataRow restoreFileProperty in BackupFileInfo.Rows)
            {
                fileNames[restoreFileProperty["LogicalName"]] = restoreFileProperty["PhysicalName"];
            }

            var commandArguments = new CommandArguments(dataSource)
            {
                Arguments = new object[] { DbName, BackupFilePath, fileNames, RestoreUsers }
            };

            commandArguments.DisableLicensing();

            return commandArguments;
        }

        /// <summary>
        /// Создает аргументы для адаптера <see cref="RestoreDatabaseAdapter"/>
        /// </summary>
        public CommandArguments CreateRestoreUsersCommandArguments(DataSource dataSource)
        {
            var commandArguments = new CommandArguments(dataSource)
            {
                Arguments = new object[] { DbName }
            };
            commandArguments.DisableLicensing();

            return commandArguments;
        }
	}
}
