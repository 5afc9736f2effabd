using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using web_core.Tests.Data;

namespace web_core.Tests.Desktops
{
    /// <summary>
    /// The program's own host, signed-in sessions for user web_core on the test database, and plain requests with the
    /// session's clientId header.
    /// </summary>
    public class DeskHost : WebApplicationFactory<Program>
    {
        /// <summary>
        /// The scanning module registers the adapters of the entry assembly, which under the test runner is not
        /// web_core: they are registered here as the running program has them.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureTestServices(services =>
            {
                foreach (var type in typeof(Program).Assembly.GetTypes().Where(type => typeof(IAdapter).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface))
                {
                    services.AddTransient(type);
                }
            });
        }

        /// <summary>
        /// Opens and saves an authorized session as sign-in does; the user id is the database user's id (dbo.user_id).
        /// </summary>
        public async Task<string> OpenSessionAsync(Action<UserSession> configure = null)
        {
            var clientId = Guid.NewGuid().ToString("N");
            var settings = TestDatabase.CreateConnectionSettings();
            var session = new UserSession(Services.GetRequiredService<IUserSessionStorage>());
            await session.InitConnectionSetting(null, clientId, settings.UserName, settings.Password, DataSourceTypes.PostgreSQL, settings.Server,
                settings.DataBase, "http://127.0.0.1/", AuthorizationType.OpenIdConnect, AuthorizationType.UserPassword, null, null, false, null);
            session.Authorized = true;
            session.Id = Convert.ToInt32(await ScalarAsync("SELECT dbo.user_id(current_user)"));
            configure?.Invoke(session);
            await session.Save();
            return clientId;
        }

        /// <summary>
        /// Sends a request with the session's clientId header.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(string clientId, HttpMethod method, string path, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = content };
            request.Headers.Add("clientId", clientId);
            return CreateClient().SendAsync(request);
        }

        /// <summary>
        /// POSTs form fields with the session's clientId header.
        /// </summary>
        public Task<HttpResponseMessage> PostFormAsync(string clientId, string path, IEnumerable<KeyValuePair<string, string>> fields)
        {
            return SendAsync(clientId, HttpMethod.Post, path, new FormUrlEncodedContent(fields));
        }

        /// <summary>
        /// Runs SQL on the test database as its user and returns the first value.
        /// </summary>
        public static async Task<object> ScalarAsync(string sql, params object[] parameters)
        {
            var settings = TestDatabase.CreateConnectionSettings();
            var builder = new NpgsqlConnectionStringBuilder { Host = settings.Server, Database = settings.DataBase, Username = settings.UserName, Password = settings.Password };
            await using (var connection = new NpgsqlConnection(builder.ConnectionString))
            {
                await connection.OpenAsync();
                await using (var command = new NpgsqlCommand(sql, connection))
                {
                    foreach (var parameter in parameters)
                    {
                        command.Parameters.Add(new NpgsqlParameter { Value = parameter ?? DBNull.Value });
                    }

                    var result = await command.ExecuteScalarAsync();
                    return result is DBNull ? null : result;
                }
            }
        }
    }
}
