/*
 * Calls DataProvider directly against the test database, with no web host. It checks that
 * positional parameters reach the server and that each result set becomes a DataTable. It also
 * checks how PostgreSQL errors and cancellation come back to the caller, and that non-PostgreSQL
 * connection settings are refused.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.Data.Client.Cancellable;
using Npgsql;
using Xunit;

namespace web_core.Tests.Data
{
    public class DataProviderTests
    {
        [Fact]
        public async Task NullArgumentIsSentAsNull()
        {
            // CreateArguments(null, 5) fills $1 and $2 in order; the null must reach the server as
            // NULL, and 5 + 1 gives 6.
            var row = (await DataProvider.GetDataTableAsync(TestDatabase.CreateArguments(null, 5), CommandType.Text,
                "SELECT $1::text IS NULL AS is_null, $2::int + 1 AS next")).Rows[0];

            Assert.Equal(true, row["is_null"]);
            Assert.Equal(6, row["next"]);
        }

        [Fact]
        public async Task EachResultSetBecomesATable()
        {
            var dataSet = await DataProvider.GetDataSetAsync(TestDatabase.CreateArguments(), CommandType.Text,
                "SELECT 1 AS a, 2 AS a; SELECT 'x' AS b");

            // Unnamed result sets are named Table and Table1, and the second column also called a
            // becomes a1.
            Assert.Equal(new[] { "Table", "Table1" }, new[] { dataSet.Tables[0].TableName, dataSet.Tables[1].TableName });
            Assert.Equal(new[] { "a", "a1" }, new[] { dataSet.Tables[0].Columns[0].ColumnName, dataSet.Tables[0].Columns[1].ColumnName });
        }

        [Fact]
        public async Task SqlErrorSurfacesAsPostgresException()
        {
            var ex = await Assert.ThrowsAsync<PostgresException>(() =>
                DataProvider.GetDataSetAsync(TestDatabase.CreateArguments(), CommandType.Text, "SELECT * FROM dbo.no_such_table"));

            // The test checks the SQLSTATE code rather than the message text.
            Assert.Equal(PostgresErrorCodes.UndefinedTable, ex.SqlState);
        }

        [Fact]
        public async Task CancelledCallThrowsCancelDbCommandException()
        {
            // The token fires after 300 ms while pg_sleep(30) is still running, so the call can
            // only end by cancellation.
            using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300)))
            {
                await Assert.ThrowsAsync<CancelDbCommandException>(() =>
                    DataProvider.ExecuteScalarAsync(TestDatabase.CreateArguments(), CommandType.Text, "SELECT pg_sleep(30)", cts.Token));
            }
        }

        [Fact]
        public void OtherServerTypesAreRefused()
        {
            var settings = TestDatabase.CreateConnectionSettings();
            // Same settings but with DataSourceType switched to MsSql; ResolveDataAccess must
            // throw SoftException for them.
            settings.DataSourceType = DataSourceTypes.MsSql;

            Assert.Throws<Allabex.Core.Exceptions.SoftException>(() =>
                DataProvider.ResolveDataAccess(new CommandArguments(settings, LicensingMode.None)));
        }
    }
}
