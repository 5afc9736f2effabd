/*
 * Runs SQL text against SQL Server and turns the results into the report service's own objects.
 * SqlService logs each query and its parameters, then opens a fresh connection per call, executes,
 * and returns a DataTable, a DataSet or a scalar as a string. When the call carries a ReportQuery
 * whose end period falls in a year other than the current one, that year's connection string is
 * used instead of the default. Utils parses and formats dates and converts a DataTable into the
 * report variant list or into ReportData rows keyed by cleaned column names.
 */
using System;
using Allabex.Core.Logging;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Allabex.MSS.Web.ReportService
{
    /// <summary>
    /// Every method creates and disposes its own connection, so no connection state is shared
    /// between calls.
    /// </summary>
    public static class SqlService
    {
        /// <summary>
        /// Writes each parameter as name:value into one debug line; callers invoke it before
        /// executing, so the values are logged as passed in.
        /// </summary>
        private static void ShowParameters(SqlParameter[] parameters)
        {
            string data = "";
            foreach (SqlParameter parameter in parameters)
                data += string.Format("{0}:{1}", parameter.ParameterName, parameter.Value);

            Loggers.Main.Debug("Параметры: " + data);
        }

        /// <summary>
        /// Выполнить запрос с возвратом первой таблицы
        /// </summary>
        public static DataTable ExecuteDataTable(string queryString, SqlParameter[] commandParameters, ReportQuery reportQuery = null)
        {
            Loggers.Main.Debug(queryString);
            ShowParameters(commandParameters);

            foreach (SqlParameter parameter in commandParameters)
            {
                // A parameter whose Value is null is not sent to the server at all, while
                // DBNull.Value sends SQL NULL.
                parameter.Value = (parameter.Value ?? DBNull.Value);
            }

            #region Подготовка строки подключения
            string connectionString = VarsClass.ConnectionString;
            // The end period picks the database year. With endPeriod "20230115" while the clock is
            // in 2024, GetDate gives a date in 2023 and ConnectionStringForYear(2023) is used; an
            // end date in the current year keeps the default string.
            if (reportQuery != null && string.IsNullOrEmpty(reportQuery.endPeriod) == false)
                {
                DateTime endDate = Utils.GetDate(reportQuery.endPeriod);
                if (endDate.Year != DateTime.Now.Year)
                {
                    connectionString = VarsClass.ConnectionStringForYear(endDate.Year);
                }
            }
            #endregion

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                SqlCommand cmdParm = new SqlCommand
                {
                    Connection = conn,
                    CommandType = CommandType.Text,
                    CommandText = queryString,
                    CommandTimeout = Base.Constants.commandTimeout
                };
                cmdParm.Connection.Open();
                // Parameters are attached after Open; the same SqlParameter objects are released
                // again by Clear below.
                cmdParm.Parameters.AddRange(commandParameters);
                SqlDataAdapter da = new SqlDataAdapter(cmdParm);
                DataSet ds = new DataSet();

                da.Fill(ds);
                // A SqlParameter can belong to only one parameter collection at a time, so
                // clearing lets the caller reuse the same array in another command.
                cmdParm.Parameters.Clear();

                cmdParm.Connection.Close();

                // A query that yields no result set leaves the DataSet empty, and the method then
                // falls through to return null; extra result sets beyond the first are dropped.
                if (ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Выполнить запрос с возвратом набора записей
        /// </summary>
        public static DataSet ExecuteDataSet(string queryString, SqlParameter[] parameters, ReportQuery reportQuery = null)
        {
            Loggers.Main.Debug(queryString);
            ShowParameters(parameters);

            try
            {
                #region Подготовка строки подключения
                // Same year selection as in ExecuteDataTable.
                string connectionString = VarsClass.ConnectionString;
                if (reportQuery != null && string.IsNullOrEmpty(reportQuery.endPeriod) == false)
                {
                    DateTime endDate = Utils.GetDate(reportQuery.endPeriod);
                    if (endDate.Year != DateTime.Now.Year)
                    {
                        connectionString = VarsClass.ConnectionStringForYear(endDate.Year);
                    }
                }
                #endregion

                // The connection is disposed on leaving the try, also when Open or Fill throws.
                using SqlConnection conn = new SqlConnection(connectionString);
                SqlCommand cmdParm = new SqlCommand()
                {
                    Connection = conn,
                    CommandType = CommandType.Text,
                    CommandText = queryString,
                    CommandTimeout = Base.Constants.commandTimeout
                };

                cmdParm.Connection.Open();
                cmdParm.Parameters.AddRange(parameters);
                SqlDataAdapter da = new SqlDataAdapter(cmdParm);
                DataSet ds = new DataSet();
                da.Fill(ds);
                cmdParm.Parameters.Clear();
                cmdParm.Connection.Close();
                return ds;
            }
            catch (SqlException e)
            {
                // Only SqlException is logged here, with the query text, procedure name and error
                // number, and then rethrown unchanged; other exception types pass through without
                // this log entry.
                Loggers.Main.Error(string.Format(
                    "Ошибка при выполнении запроса [{0} :: {1} :: {2}]", queryString, e.Procedure, e.Number
                ), e);
                throw;
            }

        }

        /// <summary>
        /// Выполнить запрос с возвратом набора записей
        /// </summary>
        public static DataSet ExecuteDataSet(string queryString)
        {
            // Runs unparameterised SQL on the default connection string only; there is no per-year
            // selection in this overload.
            using (SqlConnection conn = new SqlConnection(VarsClass.ConnectionString))
            {
                Loggers.Main.Debug(queryString);
                try
                {
                    SqlCommand cmdParm = new SqlCommand
                    {
                        Connection = conn,
                        CommandType = CommandType.Text,
                        CommandText = queryString,
                        CommandTimeout = Base.Constants.commandTimeout
                    };
                    cmdParm.Connection.Open();
                    SqlDataAdapter da = new SqlDataAdapter(cmdParm);
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    cmdParm.Connection.Close();
                    return ds;
                }
                catch (SqlException e)
                {
                    Loggers.Main.Error(string.Format(
                        "Ошибка при выполнении запроса [{0} :: {1} :: {2}]", queryString, e.Procedure, e.Number
                    ), e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Выполнение скалярной функции
        /// </summary>
        public static string ExecuteScalar(string queryString, SqlParameter[] parameters)
        {
            Loggers.Main.Debug(queryString);
            ShowParameters(parameters);

            try
            {
                using SqlConnection conn = new SqlConnection(VarsClass.ConnectionString);
                SqlCommand cmdParm = new SqlCommand()
                {
                    Connection = conn,
                    CommandType = CommandType.Text,
                    CommandText = queryString,
                    CommandTimeout = Base.Constants.commandTimeout
                };
                cmdParm.Connection.Open();
                cmdParm.Parameters.AddRange(parameters);
                object result = cmdParm.ExecuteScalar();
                cmdParm.Parameters.Clear();
                cmdParm.Connection.Close();
                // No rows gives null, while a database NULL arrives as DBNull, whose ToString is
                // an empty string, so the two cases reach the caller differently.
                return result == null ? null : result.ToString();
            }
            catch (SqlException e)
            {
                Loggers.Main.Error(string.Format(
                    "Ошибка при выполнении запроса [{0} :: {1} :: {2}]", queryString, e.Procedure, e.Number
                ), e);
                throw;
            }
        }
        /// <summary>
        /// Выполнение скалярной функции
        /// </summary>
        public static string ExecuteScalar(string queryString)
        {
            // Parameterless twin of the scalar call above, also bound to the default connection
            // string.
            using (SqlConnection conn = new SqlConnection(VarsClass.ConnectionString))
            {
                Loggers.Main.Debug(queryString);
                try
                {
                    SqlCommand cmdParm = new SqlCommand
                    {
                        Connection = conn,
                        CommandType = CommandType.Text,
                        CommandText = queryString,
                        CommandTimeout = Base.Constants.commandTimeout
                    };
                    cmdParm.Connection.Open();
                    object result = cmdParm.ExecuteScalar();
                    cmdParm.Connection.Close();
                    return result == null ? null : result.ToString();
                }
                catch (SqlException e)
                {
                    Loggers.Main.Error(string.Format(
                        "Ошибка при выполнении запроса [{0} :: {1} :: {2}]", queryString, e.Procedure, e.Number
                    ), e);
                    throw;
                }
            }
        }

        public static DateTime getWorkDate()
        {
            // The string comes back from ExecuteScalar and is parsed with the current culture; a
            // null result becomes DateTime.MinValue through Convert.ToDateTime.
            return Convert.ToDateTime(ExecuteScalar("select dbo.getWorkDate()"));
        }
    }

    /// <summary>
    /// Bundles a DataSet with two hashtables; the constructor fills all three, so none is null
    /// after construction.
    /// </summary>
    public class DataSetInfo
    {
        public DataSet Data;
        public Hashtable FieldTypes;
        public Hashtable FieldSizes;

        public DataSetInfo()
        {
            Data = new DataSet();
            FieldTypes = new Hashtable();
            FieldSizes = new Hashtable();
        }
    }

    public static class Utils
    {
        public static string DateToYMD(DateTime dt)
        {
            return dt.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Steps back from today to the previous weekday and returns it as yyyyMMdd; only weekends
        /// are skipped, not holidays.
        /// </summary>
        public static string GetPreviousWorkDate()
        {
            DateTime dt = DateTime.Now;
            // Saturday minus 1 is Friday, Sunday minus 2 is Friday, Monday minus 3 is Friday, and
            // any other day simply goes back one day.
            switch (DateTime.Now.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    dt = dt.AddDays(-2);
                    break;
                case DayOfWeek.Saturday:
                    dt = dt.AddDays(-1);
                    break;
                case DayOfWeek.Monday:
                    dt = dt.AddDays(-3);
                    break;
                default:
                    dt = dt.AddDays(-1);
                    break;
            }
            return DateToYMD(dt);
        }

        /// <summary>
        /// Является ли тип данных числом
        /// </summary>
        public static bool IsNumeric(this DataColumn col)
        {
            // A null column counts as not numeric instead of throwing.
            if (col == null)
                return false;

            var numericTypes = new[] { typeof(Byte), typeof(Decimal), typeof(Double),
                typeof(Int16), typeof(Int32), typeof(Int64), typeof(SByte),
                typeof(Single), typeof(UInt16), typeof(UInt32), typeof(UInt64)};

            // The check is an exact type match, so bool, char, string and DateTime columns all
            // count as non-numeric.
            return numericTypes.Contains(col.DataType);
        }

        public static string ParseDate(string _date)
        {
            // An input such as "p_31.12.2023" keeps only the part after the first underscore,
            // "31.12.2023"; text after a second underscore is dropped.
            if (_date.Split('_').Length > 1)
                _date = _date.Split('_')[1];

            CultureInfo provider = CultureInfo.InvariantCulture;

            // Exactly one of the two patterns must match, else FormatException is thrown.
            // "31.12.2023" and "20231231" both come out as "20231231".
            DateTime date = DateTime.ParseExact(_date, new string[] { "dd.MM.yyyy", "yyyyMMdd" }, provider, DateTimeStyles.None);
            return DateToYMD(date);
        }

        /// <summary>
        /// Same parsing as ParseDate but returns the DateTime itself; the connection-year choice in
        /// SqlService relies on it.
        /// </summary>
        public static DateTime GetDate(string _date)
        {
            if (_date.Split('_').Length > 1)
                _date = _date.Split('_')[1];

            CultureInfo provider = CultureInfo.InvariantCulture;

            DateTime date = DateTime.ParseExact(_date, new string[] { "dd.MM.yyyy", "yyyyMMdd" }, provider, DateTimeStyles.None);
            return date;
        }

        /// <summary>
        /// Missing columns and database NULLs both become an empty string, so callers cannot tell
        /// the two apart.
        /// </summary>
        public static string CastDbItemToString(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column))
                return "";

            var obj = row[column];
            if (obj == DBNull.Value)
                return "";
            switch (obj)
            {
                case double d:
                    // The pattern shows at least two and at most three decimals with the current
                    // culture's separator: 5 gives "5.00" and 3.14159 gives "3.142".
                    return d.ToString("#0.00#");
                case decimal dec:
                    return dec.ToString("#0.00#");
                case DateTime dt:
                    // Time is shown only when the hour is not zero, so a value of 00:30 is printed
                    // as the date alone.
                    return dt.ToString(dt.Hour == 0 ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm");
                default:
                    return obj.ToString();
            }
        }

        public static ReportGroupsList GetReportsListFromDataTable(DataTable dt, List<string> filterTypes)
        {
            var reportsList = new ReportGroupsList();

            #region Из таблицы вариантов
            // All variants go into one fixed group whose period is marked "empty" and dated today.
            var group = new ReportGroup
            {
                name = "Варианты отчётов",
                period = new Period { periodType = "empty", date = DateTime.Now.ToString("yyyyMMdd") }
            };
            var exist = new Dictionary<string, bool>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                string type = dt.Rows[i]["var_code"].ToString();
                string name = dt.Rows[i]["var_n"].ToString();
                // Rows with an empty code or name are skipped, and for a repeated var_code only
                // the first row's name is kept.
                if (!string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(name) && !exist.ContainsKey(type))
                {
                    group.reports.Add(type, new ReportGroupItem
                    {
                        name = name,
                        type = type
                    });
                    exist.Add(type, true);
                }
            }
            reportsList.Add(group);
            #endregion
            return reportsList;
        }

        /// <summary>
        /// Builds column descriptors first and then one dictionary per row; both rely on the names
        /// list holding exactly one key per column in column order.
        /// </summary>
        public static ReportData GetReportDataFromDataTable(DataTable dt, string actualDate)
        {
            var reportData = new ReportData
            {
                Columns = new Column[dt.Columns.Count]
            };
            var names = new List<string>();
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                DataColumn col = dt.Columns[i];

                // The positional fallback name, e.g. COL3 for the fourth column, is used whenever
                // the cleaned caption is blank or already taken.
                string name = $"COL{i}";
                // Keeps only letters in the ranges А-Я, а-я, A-Z, a-z, digits, space, underscore
                // and slash, so "Sum, %" becomes "Sum " and a column named "%" becomes empty.
                var caption = Regex.Replace(col.ColumnName, @"[^А-Яа-яA-Za-z0-9 _/]", "");
                // Two columns that clean to the same text keep their order: the first gets the
                // text and the second gets its COL index name, which keeps the row dictionaries
                // free of key clashes.
                if (!string.IsNullOrWhiteSpace(caption) && !names.Contains(caption))
                    name = caption;
                names.Add(name);

                reportData.Columns[i] = new Column
                {
                    Caption = col.Caption ?? col.ColumnName,
                     Name = name,
                     Type = IsNumeric(col) ? "0" : "1"
                };
            }
            reportData.Data = new Dictionary<string, object>[dt.Rows.Count];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow row = dt.Rows[i];
                reportData.Data[i] = new Dictionary<string, object>();
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    DataColumn col = dt.Columns[j];

                    // Values are stored already formatted as strings by CastDbItemToString, under
                    // the same key the column descriptor carries in Name.
                    reportData.Data[i][names[j]] = Utils.CastDbItemToString(row, col.ColumnName);
                }
            }
            reportData.Period = new Period(actualDate);

            return reportData;
        }
    }

    /// <summary>
    /// Members get implicit values 0 to 6 in declaration order, so inserting or reordering members
    /// changes the numbers of any stored or serialized values.
    /// </summary>
    [Serializable]
    public enum ReportGenerateMode
    {
        Constructor, // Конструктор отчётов

        CostructorSP, // конструктор через storedProc

        Modify,

        Execute,

        NoModify,

        StoredProcedure, // Хранимая процедура

        MaketStoredProcedure
    }
}
