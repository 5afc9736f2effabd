using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Allabex.Core.Data
{
    /// <summary>
    /// Действия над строками таблиц.
    /// </summary>
    public static class DataRowExtensions
    {
        /// <summary>
        /// Значения строки по именам столбцов (null вместо DBNull).
        /// </summary>
        public static Dictionary<string, object> ToDictionary(this DataRow row)
        {
            return row.Table.Columns.Cast<DataColumn>().ToDictionary(column => column.ColumnName, column => row[column] == DBNull.Value ? null : row[column]);
        }
    }
}
