/*
 * Tests the report-data service's steps that run without SQL Server. Private static methods of
 * RDService are called through reflection, and tables reshaped by ModifyData are rendered as
 * strings for comparison. The per-year connection string is checked after a setting is written
 * into the test process's configuration file.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Allabex.MSS.Web.ReportService;
using Xunit;

namespace web_core.Tests.Reports
{
    /// <summary>
    /// The report-data library (Allabex.MSS.Web.ReportService) as far as it goes without SQL Server: the
    /// connection strings, the procedure's parameters, and the reshaping of a procedure's result.
    /// </summary>
    public class ReportLibraryTests
    {
        /// <summary>
        /// One of RDService's steps, as GetReportData runs them around its queries.
        /// </summary>
        private static object Invoke(string method, params object[] arguments)
        {
            // DoNotWrapExceptions lets an exception from the invoked method reach the test as
            // itself rather than wrapped in TargetInvocationException.
            return typeof(RDService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, BindingFlags.DoNotWrapExceptions, null, arguments, null);
        }

        /// <summary>
        /// RDService.ModifyData, which the constructor modes apply to the table the procedure returns.
        /// </summary>
        private static string[] Modify(DataTable source, IncomingParameters parameters)
        {
            var sourceDS = new DataSet();
            sourceDS.Tables.Add(source);
            var result = ((DataSet)Invoke("ModifyData", sourceDS, parameters)).Tables[0];
            // Each row becomes its values joined by |, with decimals printed without fractional
            // digits, so 15.00 appears as 15.
            return result.Rows.Cast<DataRow>()
                .Select(row => string.Join("|", row.ItemArray.Select(item => item is decimal d ? d.ToString("0") : item.ToString())))
                .ToArray();
        }

        [Fact]
        public void TreeReportOpensNodesForNumericTreeColumns()
        {
            var source = new DataTable();
            source.Columns.Add("region", typeof(int));
            source.Columns.Add("district", typeof(string));
            source.Columns.Add("sum", typeof(decimal));
            source.Rows.Add(1, "A", 10m);
            source.Rows.Add(1, "B", 5m);
            source.Rows.Add(2, "C", 7m);

            var rows = Modify(source, new IncomingParameters
            {
                ModifyType = 1, TreeColumns = new[] { "region", "district" }, ValuesColumns = new[] { "sum" }
            });

            // Each tree level takes four digits of the key. Region 1 becomes 00010000 with the sum
            // 10 + 5 = 15 of its children 00010001 and 00010002, and region 2 holds 7.
            Assert.Equal(new[] { "00010000|1|15", "00010001|A|10", "00010002|B|5", "00020000|2|7", "00020001|C|7" }, rows);
        }

        [Fact]
        public void TreeReportSkipsRowsWithAnEmptyValueType()
        {
            var source = new DataTable();
            source.Columns.Add("name", typeof(string));
            source.Columns.Add("kind", typeof(string));
            source.Columns.Add("sum", typeof(decimal));
            source.Rows.Add("A", "plan", 10m);
            source.Rows.Add("A", "", 3m);
            source.Rows.Add("B", "fact", 4m);

            var rows = Modify(source, new IncomingParameters
            {
                ModifyType = 1, TreeColumns = new[] { "name" }, ValuesTypeColumn = "kind", ValuesColumns = new[] { "sum" }
            });

            // The kind column turns into one value column per kind, plan then fact. A's row with
            // an empty kind (3) is dropped, so A has plan 10 and fact 0, and B has plan 0 and fact
            // 4.
            Assert.Equal(new[] { "0001|A|10|0", "0002|B|0|4" }, rows);
        }

        [Fact]
        public void YearWithItsOwnDatabaseSettingConnectsToThatDatabase()
        {
            new ReportService().ApplyConnectionSettings("sqlserver", "budget", "user", "password");
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // A database_<year> key in appSettings overrides the database for that year only,
            // while 2020 has no key and keeps the database passed above.
            config.AppSettings.Settings.Add("database_2019", "budget_2019");
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            try
            {
                Assert.Equal("budget_2019", new SqlConnectionStringBuilder(VarsClass.ConnectionStringForYear(2019)).InitialCatalog);
                Assert.Equal("budget", new SqlConnectionStringBuilder(VarsClass.ConnectionStringForYear(2020)).InitialCatalog);
            }
            finally
            {
                // The key is removed in finally so it does not outlive this test even when an
                // assertion fails.
                config.AppSettings.Settings.Remove("database_2019");
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        [Fact]
        public void ReportWithoutParametersOrPeriodHasNoProcedureParameters()
        {
            // The first argument is null, so the report has no parameters, and with no period
            // either the method gives null instead of an empty set.
            Assert.Null(Invoke("GenerateProcedureParameters", null, new ReportQuery { reportCode = "VAR_CODE" }));
        }
    }
}
