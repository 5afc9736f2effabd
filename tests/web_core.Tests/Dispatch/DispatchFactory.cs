using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using web_core.Tests.Data;

namespace web_core.Tests.Dispatch
{
    /// <summary>
    /// The program's own host with the probe controller registered, and helpers for sessions and
    /// dispatcher calls.
    /// </summary>
    public class DispatchFactory : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureTestServices(services => services.AddTransient<DispatchProbeController>());
        }

        /// <summary>
        /// Opens and saves an authorized session for user web_core on the test database, as sign-in does.
        /// </summary>
        public async Task<string> OpenSessionAsync()
        {
            var clientId = Guid.NewGuid().ToString("N");
            var storage = Services.GetRequiredService<IUserSessionStorage>();
            var settings = TestDatabase.CreateConnectionSettings();
            var session = new UserSession(storage);
            await session.InitConnectionSetting(null, clientId, settings.UserName, settings.Password, DataSourceTypes.PostgreSQL, settings.Server,
                settings.DataBase, "http://127.0.0.1/", AuthorizationType.OpenIdConnect, AuthorizationType.OpenIdConnect, null, null, false, null);
            session.Authorized = true;
            await session.Save();
            return clientId;
        }

        /// <summary>
        /// POST /Core/Load with the url, its parameters as JSON text and the request id.
        /// </summary>
        public static Task<HttpResponseMessage> LoadAsync(HttpClient client, string clientId, string url, object loadParams, string rid = null)
        {
            var body = new { url, loadParams = loadParams == null ? null : JsonConvert.SerializeObject(loadParams), rid };
            return PostAsync(client, clientId, "/Core/Load", body);
        }

        public static Task<HttpResponseMessage> PostAsync(HttpClient client, string clientId, string path, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            if (clientId != null)
            {
                request.Headers.Add("clientId", clientId);
            }

            return client.SendAsync(request);
        }
    }
}
