using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using web_core.Tests.Data;

namespace web_core.Tests.Admin
{
    /// <summary>
    /// The program's own host for the administration tests. It starts in 002_webcore as its working
    /// folder, as the README starts it, so that its daily log lands in the logs folder the error
    /// lookup reads.
    /// </summary>
    public class AdminFactory : WebApplicationFactory<Program>
    {
        private HttpClient m_client;

        /// <summary>
        /// The address requests come from (the test server gives none of its own).
        /// </summary>
        public IPAddress RemoteAddress { get; set; } = IPAddress.Loopback;

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseContentRoot(ContentRoot);
            builder.ConfigureTestServices(services => services.AddSingleton<IStartupFilter>(new RemoteAddressFilter(this)));
        }

        private sealed class RemoteAddressFilter : IStartupFilter
        {
            private readonly AdminFactory m_factory;

            public RemoteAddressFilter(AdminFactory factory)
            {
                m_factory = factory;
            }

            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
            {
                return app =>
                {
                    app.Use((context, nextMiddleware) =>
                    {
                        context.Connection.RemoteIpAddress = m_factory.RemoteAddress;
                        return nextMiddleware(context);
                    });
                    next(app);
                };
            }
        }

        /// <summary>
        /// A client of the started host (the host starts on the first call).
        /// </summary>
        public HttpClient Client
        {
            get
            {
                if (m_client == null)
                {
                    // Each session's connections have a pool of their own: idle ones of the hosts before this one go.
                    NpgsqlConnection.ClearAllPools();
                    var previous = Environment.CurrentDirectory;
                    // The content root is named outright: the factory would otherwise look for it from the working folder.
                    Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_WEB_CORE", ContentRoot);
                    Environment.CurrentDirectory = ContentRoot;
                    try
                    {
                        m_client = CreateClient();
                    }
                    finally
                    {
                        Environment.CurrentDirectory = previous;
                    }
                }

                return m_client;
            }
        }

        /// <summary>
        /// The program's folder (002_webcore).
        /// </summary>
        public static string ContentRoot
        {
            get
            {
                var directory = new DirectoryInfo(AppContext.BaseDirectory);
                while (directory != null && !Directory.Exists(Path.Combine(directory.FullName, "002_webcore")))
                {
                    directory = directory.Parent;
                }

                return Path.Combine(directory?.FullName ?? throw new InvalidOperationException("002_webcore not found"), "002_webcore");
            }
        }

        /// <summary>
        /// The settings the started program works with (SystemSettings).
        /// </summary>
        public SystemSettings Settings
        {
            get
            {
                _ = Client;
                return CustomSettings.Config;
            }
        }

        private readonly System.Collections.Concurrent.ConcurrentDictionary<(bool, bool), string> m_sessions = new System.Collections.Concurrent.ConcurrentDictionary<(bool, bool), string>();

        /// <summary>
        /// A signed-in session of the test database's user, as sign-in opens it; one per kind of user
        /// for the factory (each session's connections have a pool of their own).
        /// </summary>
        public async Task<string> OpenSessionAsync(bool isAdmin = true, bool isSysAdmin = false)
        {
            if (m_sessions.TryGetValue((isAdmin, isSysAdmin), out var opened))
            {
                return opened;
            }

            _ = Client;
            var clientId = Guid.NewGuid().ToString("N");
            var settings = TestDatabase.CreateConnectionSettings();
            var session = new UserSession(Services.GetRequiredService<IUserSessionStorage>());
            await session.InitConnectionSetting(null, clientId, settings.UserName, settings.Password, DataSourceTypes.PostgreSQL, settings.Server,
                settings.DataBase, "http://127.0.0.1/", AuthorizationType.OpenIdConnect, AuthorizationType.UserPassword, null, null, false, null);
            session.IsAdmin = isAdmin;
            session.DataSource.Connection.UserIsSysAdmin = isSysAdmin;
            session.Authorized = true;
            await session.Save();
            return m_sessions.GetOrAdd((isAdmin, isSysAdmin), clientId);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The sessions' idle connections go with the host.
            NpgsqlConnection.ClearAllPools();
        }

        /// <summary>
        /// POST /Core/Load: the action by its url, its parameters as JSON.
        /// </summary>
        public Task<HttpResponseMessage> LoadAsync(string clientId, string url, object loadParams)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/Core/Load")
            {
                Content = new StringContent(JsonConvert.SerializeObject(new { url, loadParams = JsonConvert.SerializeObject(loadParams) }), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("clientId", clientId);
            return Client.SendAsync(request);
        }

        /// <summary>
        /// POST of form fields to /Controller/Action with the clientId header.
        /// </summary>
        public Task<HttpResponseMessage> PostFormAsync(string clientId, string path, params (string Name, string Value)[] fields)
        {
            var form = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            foreach (var (name, value) in fields)
            {
                form.Add(new System.Collections.Generic.KeyValuePair<string, string>(name, value));
            }

            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(form) };
            if (clientId != null)
            {
                request.Headers.Add("clientId", clientId);
            }

            return Client.SendAsync(request);
        }

        public static async Task<JToken> ReadJsonAsync(HttpResponseMessage response)
        {
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Runs SQL on the test database (to prepare or remove test rows).
        /// </summary>
        public static async Task<object> SqlAsync(string sql, params object[] parameters)
        {
            await using var connection = new NpgsqlConnection(TestDatabase.ConnectionString);
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand(sql, connection);
            foreach (var parameter in parameters)
            {
                command.Parameters.Add(new NpgsqlParameter { Value = parameter ?? DBNull.Value });
            }

            return await command.ExecuteScalarAsync();
        }
    }
}
