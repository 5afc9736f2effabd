using System;
using System.Data;
using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.Core.Data;

namespace Allabex.Meta.DomainObjects.Items
{
    /// <summary>
    /// Другая база данных, из которой можно печатать отчёты.
    /// </summary>
    public class VariousDbItem
    {
        public VariousDbItem()
        {
        }

        /// <summary>
        /// Из строки dbo.various_db (link, name, server, database_name, data_source_type, report_code).
        /// </summary>
        public VariousDbItem(DataRow row)
        {
            Link = Convert.ToInt32(row["link"]);
            Name = Convert.ToString(row["name"]);
            Server = Convert.ToString(row["server"]);
            DataBase = Convert.ToString(row["database_name"]);
            DataSourceType = System.Enum.TryParse<DataSourceTypes>(Convert.ToString(row["data_source_type"]), true, out var type) ? type : DataSourceTypes.PostgreSQL;
            ReportCode = row["report_code"] as string;
        }

        public int Link { get; set; }

        public string Name { get; set; }

        public string Server { get; set; }

        public string DataBase { get; set; }

        public DataSourceTypes DataSourceType { get; set; }

        /// <summary>Отчёт, который печатается из этой базы.</summary>
        public string ReportCode { get; set; }

        /// <summary>
        /// Подключение к этой базе от имени пользователя подключения <paramref name="userConnection"/>
        /// (его логин и пароль) для приложения <paramref name="applicationType"/>.
        /// </summary>
        public ConnectionSettings GetConnectionSettings(ConnectionSettings userConnection, ApplicationType applicationType)
        {
            var connection = userConnection.Clone();
            connection.Server = Server;
            connection.DataBase = DataBase;
            connection.DataSourceType = DataSourceType;
            connection.ClientAppId = string.IsNullOrEmpty(userConnection.ClientAppId)
                ? applicationType.ToString()
                : userConnection.ClientAppId + "/" + applicationType;
            return connection;
        }
    }
}
