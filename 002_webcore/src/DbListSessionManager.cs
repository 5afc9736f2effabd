/*
 * Keeps per-client values in a session storage, always under the client id fixed at construction.
 * Data sources are stored under generated keys, and database access masks are stored as enum names
 * under keys ending in "-DbAccess". The save methods return or derive the key that later Get and
 * Remove calls must pass back.
 */
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Nodes;
using System.Collections.Generic;
using web_core.Models;

namespace web_core
{
    public class DbListSessionManager
    {
        private string m_clientId;
        private readonly ISessionStorage m_sessionStorage;
        public DbListSessionManager(string clientId, ISessionStorage sessionStorage)
        {
            m_clientId = clientId;
            m_sessionStorage = sessionStorage;
        }

        public void RemoveAllKeys(List<string> keys)
        {
            // A null list is ignored; each key is removed in turn and the result of each Remove is
            // discarded.
            if (keys == null) return;
            foreach (var key in keys)
            {
                m_sessionStorage.Remove(m_clientId, key);
            }
        }

        public DataSource GetDataSourceFromStorage(string dataSourceSessionStorageKey)
        {
            return m_sessionStorage.Get<DataSource>(m_clientId, dataSourceSessionStorageKey);
        }

        public bool RemoveDataSourceFromStorage(string dataSourceSessionStorageKey)
        {
            return m_sessionStorage.Remove(m_clientId, dataSourceSessionStorageKey);
        }

        /// <summary>
        /// The caller's key is only a seed for a freshly generated storage key, so the returned
        /// value is the only way to fetch or remove this data source again.
        /// </summary>
        public string SaveDataSourceToStorage(DataSource dataSource, string key)
        {
            string storageKey = CreateDataBaseStorageKey(key);
            m_sessionStorage.Put(m_clientId, storageKey, dataSource);
            return storageKey;
        }

        public string SaveDbBranchDataSource(DataSource dataSource, string dbName)
        {
            // The nested initializer sets DataBase on the Connection of the new copy rather than
            // creating a new connection, so the other connection settings come from the copied
            // source.
            DataSource dbBranchDS = new DataSource(dataSource)
            {
                Connection = { DataBase = dbName }
            };

            return SaveDataSourceToStorage(dbBranchDS, dbName);
        }

        public string CreateDataBaseStorageKey(string dbName)
        {
            // Example: "host:1.db" is under 18 characters and becomes "host_1_db", giving a key of
            // "db_host_1_db_" followed by 13 digits.
            if (dbName.Length > 18)
            {
                dbName = dbName.Substring(0, 18);
            }
            dbName = dbName.Replace(":", "_");
            dbName = dbName.Replace(".", "_");

            // The time of day down to the tick (the date's digits cut off) keeps keys of the same database name apart.
            string timeDigits = System.DateTime.Now.ToString("yyMMddHHmmssfffffff");
            // The format yields 19 characters, so dropping the first six removes year, month and
            // day and leaves hours, minutes, seconds and seven fractional digits.
            if (timeDigits.Length > 6)
            {
                timeDigits = timeDigits.Substring(6);
            }
            return string.Format("db_{0}_{1}", dbName, timeDigits);
        }

        public DbAccessMask GetDbAccess(string key)
        {
            string storageKey = CreateDbAccessSessionStorageKey(key);
            string value = m_sessionStorage.Get<string>(m_clientId, storageKey);
            if (string.IsNullOrEmpty(value)) return DbAccessMask.NONE;

            // A stored string that is not a valid mask name leaves result at
            // default(DbAccessMask), which is returned as is.
            System.Enum.TryParse(value, out DbAccessMask result);
            return result;
        }

        public void SaveDbAccess(string key, DbAccessMask dbAccess)
        {
            string storageKey = CreateDbAccessSessionStorageKey(key);
            m_sessionStorage.Put(m_clientId, storageKey, dbAccess.ToString());
        }

        private string CreateDbAccessSessionStorageKey(string key)
        {
            return string.Format("{0}-DbAccess", key);
        }
    }
}
