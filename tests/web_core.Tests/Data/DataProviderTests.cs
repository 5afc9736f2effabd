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
        public async Task CallReturnsRowsFromShippedSchema()
        {
            var code = "TEST_" + Guid.NewGuid().ToString("N");
            try
            {
                await DataProvider.ExecuteNonQueryAsync(TestDatabase.CreateArguments(code, "tab", "7"), CommandType.Text,
                    "INSERT INTO USER_NASTR (uid, obj_code, sname, value) VALUES (0, $1, $2, $3)");

                var table = await DataProvider.GetDataTableAsync(TestDatabase.CreateArguments(code), CommandType.Text,
                    "SELECT sname, value FROM dbo.user_nastr WHERE obj_code = $1");

                Assert.Equal(1, table.Rows.Count);
                Assert.Equal("tab", table.Rows[0]["sname"]);
                Assert.Equal("7", table.Rows[0]["value"]);
            }
            finally
            {
                await DataProvider.ExecuteNonQueryAsync(TestDatabase.CreateArguments(code), CommandType.Text,
                    "DELETE FROM dbo.user_nastr WHERE obj_code = $1");
            }
        }

        [Fact]
        public async Task NullArgumentIsSentAsNull()
        {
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

            Assert.Equal(new[] { "Table", "Table1" }, new[] { dataSet.Tables[0].TableName, dataSet.Tables[1].TableName });
            Assert.Equal(new[] { "a", "a1" }, new[] { dataSet.Tables[0].Columns[0].ColumnName, dataSet.Tables[0].Columns[1].ColumnName });
        }

        [Fact]
        public void UserIdFunctionFindsTheConnectedUser()
        {
            var args = TestDatabase.CreateArguments();
            var dataAccess = DataProvider.ResolveDataAccess(args);
            using (var connection = dataAccess.GetOpenConnection(args))
            {
                Assert.IsType<int>(dataAccess.ExecuteScalarFunction(args, connection, "dbo.user_id(current_user)"));
                Assert.Null(dataAccess.ExecuteScalarFunction(args, connection, "dbo.user_id('no such user')"));
            }
        }

        [Fact]
        public async Task SqlErrorSurfacesAsPostgresException()
        {
            var ex = await Assert.ThrowsAsync<PostgresException>(() =>
                DataProvider.GetDataSetAsync(TestDatabase.CreateArguments(), CommandType.Text, "SELECT * FROM dbo.no_such_table"));

            Assert.Equal(PostgresErrorCodes.UndefinedTable, ex.SqlState);
        }

        [Fact]
        public async Task CancelledCallThrowsCancelDbCommandException()
        {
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
            settings.DataSourceType = DataSourceTypes.MsSql;

            Assert.Throws<Allabex.Core.Exceptions.SoftException>(() =>
                DataProvider.ResolveDataAccess(new CommandArguments(settings, LicensingMode.None)));
        }

        [Fact]
        public void ExtractValuesTakesTheServerTypeOutOfTheConnectionString()
        {
            var values = DataProvider.ExtractValues("DataSourceType=PostgresSql;Host=127.0.0.1;Database=cache");

            Assert.Equal(DataSourceTypes.PostgreSQL, values.DataSourceType);
            Assert.Equal("host=127.0.0.1;database=cache", values.ConnectionString);
            Assert.Null(DataProvider.ExtractValues(""));
        }

        [Fact]
        public void CopiedDataSourceHasItsOwnConnection()
        {
            var source = new DataSource(TestDatabase.CreateConnectionSettings());
            var copy = new DataSource(source) { Connection = { DataBase = "branch" } };

            Assert.NotEqual("branch", source.Connection.DataBase);
            Assert.NotEqual(source.Id, copy.Id);
        }
    }
}
