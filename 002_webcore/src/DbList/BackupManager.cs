/*
 * Lists the backups of a database, reads the header and the logical file list of a backup file,
 * checks disk space for a restore and runs the restore, all through one RestoreDatabaseAdapter.
 * Each BackupManager method builds a new CommandArguments from the shared DataSource, puts its
 * inputs in Arguments and makes one adapter call. Table results come back as the first table of
 * the outcome's DataSet. BackupDataBaseParams carries the database name, backup file name and
 * folder, and joins the folder and file into one path.
 */
using Allabex.Core.Data;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.Adapters.SQLAdmin;
using Allabex.Core.DomainObjects.OutcomeIdentifiers.SqlAdmin;
using System.Data;

namespace web_core.DbList
{
    public class BackupDataBaseParams
    {
        //имя БД
        public string dbName;
        //имя файла бэкепа
        public string backupFilename;
        //путь для сохранения бэкапа
        public string backupPath;
        
        public bool saveOnServer = false;

        public int peaceSize = 128;
        /// <summary>
        /// Возвращает полный путь сохранения файла
        /// </summary>
        /// <returns></returns>
        public string GetFullBackupPath()
        {
            // A null backupPath throws at IndexOf below, and an empty one becomes a lone
            // separator, so the result starts with it.
            string normalBackupPath = backupPath;
            string normalBackupFilename = backupFilename;
            // A path that holds any '/' keeps '/', otherwise the platform separator is used; e.g.
            // "D:/bak/" and "db.bak" trim to "D:/bak", gain '/', and combine to "D:/bak/db.bak".
            char separator = normalBackupPath.IndexOf(System.IO.Path.AltDirectorySeparatorChar) >= 0 ? System.IO.Path.AltDirectorySeparatorChar: System.IO.Path.DirectorySeparatorChar;
            normalBackupPath = normalBackupPath.TrimEnd(new char[] { System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar });
            normalBackupPath += separator;
            // Path.Combine returns the file name alone when backupFilename is itself a rooted
            // path.
            return System.IO.Path.Combine(normalBackupPath, normalBackupFilename);
        }
    }


    public class BackupManager
    {
        /// <summary>
        /// Both fields are set once in the constructor and shared by every call.
        /// </summary>
        private readonly RestoreDatabaseAdapter m_adapter;
        private readonly DataSource m_dataSource;

        public BackupManager(Allabex.Core.Data.DataSource dataSource, RestoreDatabaseAdapter restoreDatabaseAdapter)
        {
            m_dataSource = dataSource;
            m_adapter = restoreDatabaseAdapter;
        }


        public DataTable GetDbBackupsList(string dbName)
        {
            SqlAdminDatabaseIdentifier identifier = new SqlAdminDatabaseIdentifier
            {
                DataBase = dbName
            };
            var outcome = m_adapter.LoadOutcome(new CommandArguments(m_dataSource), identifier);
            // A null outcome or null Data gives null, while a DataSet with no tables throws on
            // Tables[0].
            return outcome?.Data?.Tables[0];
        }
        /// <summary>
        /// Получает информацию из файла об используемых файлах 
        /// </summary>
        /// <param name="backupFilePath"></param>
        /// <returns></returns>
        public DataTable GetBackupInfo(string backupFilePath)
        {
            var commandArguments = new CommandArguments(m_dataSource) { Arguments = new object[] { backupFilePath } };
            RelationalOutcome dataResult = m_adapter.GetBackUpInfo(commandArguments);
            // The outcome itself is not null-checked here; only a null Data yields null.
            return dataResult.Data?.Tables[0];
        }
        /// <summary>
        /// Получает список имен логических файлов из бэкапа
        /// </summary>
        /// <param name="backupFilePath"></param>
        /// <returns></returns>
        public DataTable GetBackupFileInfo(string backupFilePath)
        {
            var commandArguments = new CommandArguments(m_dataSource) { Arguments = new object[] { backupFilePath } };
            RelationalOutcome dataResult = m_adapter.GetBackUpFileInfo(commandArguments);
            // Data is read without a null check, so a null Data throws instead of returning null.
            return dataResult.Data.Tables[0];
        }
        /// <summary>
        /// Проверяем, что для восстановления БД из бэкапа достаточно дискового пространства
        /// </summary>
        /// <param name="dbName"></param>
        /// <param name="backupFileInfo"></param>
        /// <returns></returns>
        public SaveResult CheckNewDbSpace(string dbName, DataTable backupFileInfo)
        {
            CommandArguments commandArguments = new CommandArguments(m_dataSource) { Arguments = new object[] { dbName, backupFileInfo } };
                      
            // Licensing is turned off on these arguments, and on no other arguments built in this
            // class, before the space check.
            commandArguments.DisableLicensing();
            return m_adapter.CheckNewDbSpace(commandArguments);
        }

        /// <summary>
        /// Восстанавливает БД из файла бэкапа
        /// </summary>
        /// <param name="restoreDbParams"></param>
        /// <returns></returns>
        public object RestoreDatabase(RestoreDataBaseParams restoreDbParams)
        {
            // The arguments come from the params object, not from this class, and the adapter's
            // result is passed back untyped.
            return m_adapter.RestoreDataBase(restoreDbParams.CreateRestoreDbCommandArguments(m_dataSource));
        }
    }
}
